/*
 * Shows version news with Update Now, Exit and Later buttons; the close flag decides whether
 * closing the window ends the process. A non-mandatory form sets close from the start, so closing
 * it does not end the program. A mandatory form hides Later and leaves close false, so Exit or
 * closing the window runs Environment.Exit(2) in Window_Closing. Only Update Now, which sets close
 * and DialogResult to true, lets the program go on.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Performer_Application_v5.x
{
	public partial class NewVersionForm : Window
	{
		private bool mandatory, close;

		public NewVersionForm( string header, string infoText, bool mandatory, bool showExit )
		{
			this.InitializeComponent();
			this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			this.Owner = Application.Current.MainWindow;

			this.Title = header;

			this.textBox.Text = infoText;

			this.mandatory = mandatory;
			this.buttonLater.IsEnabled = !this.mandatory;

			this.close = true;

			if ( this.mandatory )
			{
				this.close = false;
				this.buttonLater.Visibility = System.Windows.Visibility.Hidden;
				this.buttonExit.IsEnabled = showExit;
			}
		}

		private void buttonNow_Click( object sender, RoutedEventArgs e )
		{
			this.close = true;
			DialogResult = true;
		}

		private void buttonExit_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void buttonLater_Click( object sender, RoutedEventArgs e )
		{
			this.close = true;
			Close();
		}

		private void Window_Closing( object sender, CancelEventArgs e )
		{
			// If window closed explicitly, stop the application
			if ( !this.close ) System.Environment.Exit( 2 );
		}
	}
}
