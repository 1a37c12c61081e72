/*
 * Shows an interactive-device agreement given by the caller and records acceptance through a web
 * service before closing with true. Agreement must be set before Accept is clicked, because it
 * supplies the model and device IDs. Those IDs are sent together with the key passed to the
 * constructor.
 */
using Performer_Application_v5.x;
using System.Windows;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class InteractiveDeviceTermsForm : Window
    {
        protected int modelID;
        protected int deviceID;
        protected string webServiceKey;

        public Common.Chat.SysPerformer.DeviceAgreement Agreement
        {
            set
            {
                this.modelID = value.modelID;
                this.deviceID = value.deviceID;
                this.buttonAccept.Content = value.acceptButtonText;
                this.buttonDecline.Content = value.declineButtonText;
                this.labelAboveButtons.Text = value.aboveButtonsText;
                this.textBox1.Text = value.agreementText;
                this.labelStageName.Content = value.legalName;
            }
        }

        public InteractiveDeviceTermsForm(string key)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            webServiceKey = key;
        }

        private void buttonDecline_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void buttonAccept_Click(object sender, RoutedEventArgs e)
        {
            MessageForm messageForm = new MessageForm("Sending Data", "Please wait while we process your acceptance of the Northwind Chat Log On Agreement");
            messageForm.Show();
            messageForm.Refresh();
            // The save runs synchronously on this thread while the wait message is on screen.
            bool saved = Common.Chat.WebServices.SaveWebInteractiveDeviceAgreement(this.modelID, this.deviceID, this.webServiceKey);
            messageForm.Close(2500);
            if (saved)
            {
                DialogResult = true;
            }
            else
            {
                // On failure the dialog stays open, so the performer can accept again or decline.
                StandardDialogs.ShowError("The system was unable to properly track your agreement to the interactive terms.", "Acceptance Error", null);
            }
        }
    }
}
