/*
 * Asks for the text of an alert to the monitor. Send closes the dialog with true, and Cancel or
 * closing the window gives false. TextMessage is the trimmed text, so a blank message reads "".
 */
using System.Windows;

namespace Performer_Application_v5.x
{
    public partial class AlertForm : Window
    {
        public string TextMessage
        {
            get { return textMessage.Text.Trim(); }
        }

        public AlertForm()
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
        }

        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
