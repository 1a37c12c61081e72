/*
 * Shows a small owned message window and keeps it up for a minimum time. startTime is reset when
 * the window is shown, and Wait or Close(ms) block the calling thread with Thread.Sleep for
 * whatever time remains. Example: shown 300 ms ago, Wait(1000) sleeps 700 ms; after 1000 ms it
 * returns at once.
 */
using System;
using System.Threading;
using System.Windows;

using Performer_Application_v5.x.Util;

namespace Performer_Application_v5.x
{
	public partial class MessageForm : Window
	{
		private DateTime startTime;

		public MessageForm( string title, string message )
		{
			this.InitializeComponent();
			this.Title = title;
			this.labelText.Text = message;
			this.startTime = DateTime.Now;

			this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			this.Owner = Application.Current.MainWindow;
		}

		protected override void OnSourceInitialized( EventArgs e )
		{
			IconHelper.RemoveIcon( this );
		}

		public void Show()
		{
			this.startTime = DateTime.Now;
			base.Show();
		}

		public void Wait( int ms )
		{
			var time = DateTime.Now - this.startTime;
			if ( time.TotalMilliseconds < ms ) Thread.Sleep( ms - (int)time.TotalMilliseconds );
		}

		public void Close( int ms )
		{
			this.Wait( ms );
			base.Close();
		}
	}
}
