/*
 * Keeps a window on one web page and turns the user's close into a hide. The constructor loads the
 * url, Navigating cancels any other address, and Closing hides the window until CloseWindow sets
 * shouldClose. After that, Close really ends it and Closed disposes the browser.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for PreviewForm.xaml
    /// </summary>
    public partial class PreviewForm : Window
    {
        private string url;
        /// <summary>
        /// Stays false until CloseWindow is called, and while it is false every close request only
        /// hides the window.
        /// </summary>
        private bool shouldClose = false;

        public PreviewForm(String url)
        {
            InitializeComponent();
            this.url = url;
            // new Uri throws on a relative or malformed string, so url must be an absolute
            // address.
            Uri uri = new Uri(url);
            Cam2CamWebBrowser.Source = uri;
        }

        private void Cam2CamWebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        private void Cam2CamWebBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // This is an exact text match, so only a navigation whose Uri prints exactly as the
            // constructor's url goes ahead.
            if (e.Uri.ToString() != url)
                e.Cancel = true;
        }

        private void Cam2CamWebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        private bool Cam2CamWebBrowser_ContextMenuOpening(mshtml.IHTMLEventObj pEvtObj) {
            return false;
        }

        private void Cam2CamWebBrowser_KeyDown(mshtml.IHTMLEventObj pEvtObj) {
            pEvtObj.returnValue = false;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if(!shouldClose)
            {
                e.Cancel = true;
                this.Visibility = Visibility.Hidden;
            }
            else
            {
                e.Cancel = false;
            }
        }

        /// <summary>
        /// This only sets the flag, so the caller must still call Close to shut the window.
        /// </summary>
        public void CloseWindow()
        {
            shouldClose = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Cam2CamWebBrowser.Dispose();
        }
    }
}
