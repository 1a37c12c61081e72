/*
 * Lets the performer answer a show offer with a counter offer. The price and minimum duration are
 * picked from the ranges in the performer's config, and Send passes them to the App. The dialog
 * closes with true once the request has been sent; otherwise an error is shown and it stays open.
 */
using System.Windows;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class ShowCounterOfferForm : Window
    {
        private App app;
        private string offerId;

        public ShowCounterOfferForm(App app, string offerId)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            this.app = app;
            this.offerId = offerId;
            comboCpm.ItemsSource = app.config.negotiatedCpms;
            comboDuration.ItemsSource = app.config.negotiatedDurations;
            comboCpm.SelectedIndex = 0;
            comboDuration.SelectedIndex = 0;
        }

        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            // Either list is empty when the config gave no range, and then nothing can be sent.
            if (comboCpm.SelectedItem == null || comboDuration.SelectedItem == null)
                return;

            if (app.HandleCounterAcceptRequest(this, offerId, (int)comboCpm.SelectedItem, (int)comboDuration.SelectedItem))
            {
                DialogResult = true;
            }
            else
            {
                StandardDialogs.ShowError("The counter offer could not be sent.", "Counter Offer Error", null);
            }
        }
    }
}
