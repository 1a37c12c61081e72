/*
 * Shows a QR image that a web service builds from the given text, and closes with true only once
 * FeelApp.CheckUserStatus accepts the status path passed to the constructor; Cancel closes with
 * false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Common.Forms;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for FeelAppForm.xaml
    /// </summary>
    public partial class FeelAppForm : Window
    {
        private App app;

        private string path = "https://api.qrserver.com/v1/create-qr-code/?data=";
        private string pathToCheckStatus = "";

        public FeelAppForm(App app,string text, string pathToCheckStatus)
        {
            this.InitializeComponent();

            this.app = app;
            this.pathToCheckStatus = pathToCheckStatus;

            // The text is escaped after data=, so the service encodes exactly the string the
            // caller passes.
            path = path + Uri.EscapeDataString(text);
            Uri resourceUri = new Uri(path);
            QRCodeImageBox.Source = new BitmapImage(resourceUri);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (FeelApp.CheckUserStatus(pathToCheckStatus))
            {
                base.DialogResult = true;
            }
            else
            {
                // No DialogResult is set here, so the dialog stays open and the user can scan and
                // press OK again.
                StandardDialogs.ShowError("Please pair your device by scanning the QRCode and activating it using the Feel Me App.", "Pair Error");    
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            base.DialogResult = false;
        }
    }
}
