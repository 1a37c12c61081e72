/*
 * Asks for the performer's user name and password. OK closes the dialog with true, and Cancel or
 * closing the window gives false. The caller may prefill both boxes before showing it.
 */
using System.Windows;

namespace Performer_Application_v5.x
{
    public partial class LoginForm1 : Window
    {
        public string Username
        {
            get { return UsernameText.Text; }
        }

        public string Password
        {
            get { return PasswordText.Password; }
        }

        public LoginForm1()
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
