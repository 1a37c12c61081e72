/*
 * Shows the party chat notice from a page on the web-service domain in an embedded browser. It
 * closes with true on OK or false on Cancel. Navigation is limited to that one address. The caller
 * reads CheckBoxChecked afterwards to learn whether to show the notice again.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using mshtml;
using Common.Chat;

namespace Performer_Application_v5.x
{
    public partial class PartyConfirmForm : Window
    {
        private HTMLDocumentEvents2_Event DocumentEvents;
        private IHTMLDocument2 PartyDocument;
        private string url;

        public bool CheckBoxChecked {
            // IsChecked is nullable; this two-state box starts false and holds only true or false.
            get { return checkBoxNeverShow.IsChecked.Value; }
        }

        public PartyConfirmForm()
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            url = ChatUtil.GetWebServiceHttpDomain(true) + "/external/party-chat-dialog.html";
            PartyWebBrowser.Navigate(url);
        }

        /// <summary>
        /// Only navigate to the dialog HTML page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WebPageDialogue_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Compares the full URI text with the stored address, so links or redirects elsewhere
            // are cancelled and the dialog page stays put.
            if (e.Uri.ToString() != url)
                e.Cancel = true;
        }

        /// <summary>
        /// Hooks the loaded page's events so its context menu and browser shortcuts are blocked.
        /// </summary>
        private void WebPageDialogue_LoadCompleted(object sender, NavigationEventArgs e)
        {
            PartyDocument = (IHTMLDocument2)PartyWebBrowser.Document;
            DocumentEvents = (HTMLDocumentEvents2_Event)PartyDocument;
            DocumentEvents.oncontextmenu += DocumentEvents_oncontextmenu;
            DocumentEvents.onkeydown += DocumentEvents_onkeydown;
        }

        /// <summary>
        /// Block context menu
        /// </summary>
        /// <param name="pEvtObj"></param>
        /// <returns></returns>
        private bool DocumentEvents_oncontextmenu(IHTMLEventObj pEvtObj)
        {
            return false;
        }

        /// <summary>
        /// Block key presses in the document to deny search, view source and other browser shortcuts.
        /// </summary>
        /// <param name="pEvtObj"></param>
        private void DocumentEvents_onkeydown(IHTMLEventObj pEvtObj)
        {
            // Setting returnValue to false cancels the browser's default handling of the key.
            pEvtObj.returnValue = false;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
