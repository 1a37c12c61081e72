/*
 * Code-behind for a modal window that shows caller-supplied title, header and detail text and
 * returns typed text through PenaltyDescription, accepting only non-empty input.
 */
using System;
using System.Windows;
using Common.Forms;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for BootCustomerForm.xaml
    /// </summary>
    public partial class BootCustomerForm : Window
    {
        public string PenaltyDescription
        {
            get { return penaltyDescription.Text; }
        }

        public BootCustomerForm(string title, string header, string descPenalty)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The CenterOwner placement set above positions the window against this owner, the
            // application's main window.
            Owner = Application.Current.MainWindow;
            Title = title;
            headerLabel.Text = header;
            this.descPenalty.Text = descPenalty;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a fully empty box is rejected; spaces or line breaks alone pass.
            if (penaltyDescription.Text.CompareTo("") == 0)
            {
                StandardDialogs.ShowError("Please enter a description for the Penalty.", "Missing Description!", null);
                return;
            }

            // Setting DialogResult closes a window opened with ShowDialog, so no Close call
            // follows.
            DialogResult = true;
        }
    }
}
