/*
 * Shows a web page, such as a server alert, in an embedded browser under the given title. OK or
 * closing the window ends the dialog.
 */
using System.Windows;

namespace Performer_Application_v5.x
{
    public partial class WebPageDialogForm : Window
    {
        public WebPageDialogForm(string title, string url)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            Title = title;
            webBrowser.Navigate(url);
        }
    }
}
