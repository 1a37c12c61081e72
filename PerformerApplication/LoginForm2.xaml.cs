/*
 * Shows one log on agreement given by the caller and records acceptance through a web service
 * before closing with true. Decline closes with false, and closing the window gives null, which
 * the caller answers by showing the same agreement again. LogonInfo must be set before Accept is
 * clicked, because it supplies the model ID sent together with the key passed to the constructor.
 */
using System.Windows;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class LoginForm2 : Window
    {
        protected int modelID;
        protected string webServiceKey;
        /// <summary>
        /// Set only by Accept and Decline, so it stays null when the window is closed without
        /// either; WPF's own ShowDialog would then give false, as for Decline.
        /// </summary>
        private bool? answer;

        public Common.Chat.SysPerformer.LogOnAgreement LogonInfo
        {
            set
            {
                this.modelID = value.modelID;
                this.buttonAccept.Content = value.acceptButtonText;
                this.buttonDecline.Content = value.declineButtonText;
                this.labelAboveButtons.Text = value.aboveButtonsText;
                this.textBox1.Text = value.agreementText;
                this.labelStageName.Content = value.stageName;
            }
        }

        public LoginForm2(string webserviceKey)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            webServiceKey = webserviceKey;
        }

        /// <summary>
        /// index is 1-based, so the second of three agreements is headed "Log On Agreement 2 of 3".
        /// </summary>
        public bool? ShowDialog(int total, int index)
        {
            labelPanelHeader.Content = "Log On Agreement " + index + " of " + total;
            ShowDialog();
            return answer;
        }

        private void buttonDecline_Click(object sender, RoutedEventArgs e)
        {
            answer = false;
            DialogResult = false;
        }

        private void buttonAccept_Click(object sender, RoutedEventArgs e)
        {
            MessageForm messageForm = new MessageForm("Sending Data", "Please wait while we process your acceptance of the Log On Agreement");
            messageForm.Show();
            messageForm.Refresh();
            bool saved = Common.Chat.WebServices.SaveWebLogOnAgreement(this.modelID, this.webServiceKey);
            messageForm.Close(2500);
            if (saved)
            {
                answer = true;
                DialogResult = true;
            }
            else
            {
                // On failure the dialog stays open, so the performer can accept again or decline.
                StandardDialogs.ShowError("The system was unable to properly track your agreement to the log on terms.", "Acceptance Error", null);
            }
        }
    }
}
