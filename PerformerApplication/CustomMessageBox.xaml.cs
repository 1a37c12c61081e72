/*
 * Modal message window centred on the application's main window, showing a message, an optional
 * clickable link, an OK button and, on request, a Cancel button. The constructor fills the
 * controls, and DisplayError is a one-call shortcut that blocks until the box is closed. Both
 * buttons close the dialog by setting DialogResult.
 */
namespace Performer_Application_v5.x
{
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Navigation;
  
  using Common.Util;
  
  /// <summary>
  /// Interaction logic for CustomMessageBox.xaml
  /// </summary>
  public partial class CustomMessageBox : Window
  {
    private string linkLocation;

    public CustomMessageBox(
      string message, string caption, 
      string linkText = null, string linkLocation = null, 
      bool showButton = false)
    {
      this.InitializeComponent();
      this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      this.Owner = Application.Current.MainWindow;
      // Without a location the link text is blanked and the hyperlink disabled, so nothing
      // clickable is shown.
      if (linkLocation == "" || linkLocation == null)
      {
        linkText = "";
        this.linkUrl.IsEnabled = false;
      }

      this.messageText.Text = message;
      this.Title = caption;
      this.labelLink.Content = linkText;
      this.linkLocation = linkLocation;
      // Hidden rather than Collapsed, so the OK button keeps the same place whether or not Cancel
      // is shown.
      this.buttonCancel.Visibility = (showButton ? Visibility.Visible : Visibility.Hidden);
    }

    public static void DisplayError(
      string message, string caption, 
      string linkText = null, string linkLocation = null)
    {
      if (linkLocation == "" || linkLocation == null)
      {
        linkText = "";
      }

      // No showButton is passed, so only OK is visible.
      var customMessageBox = new CustomMessageBox(message, caption, linkText, linkLocation);
      customMessageBox.ShowDialog();
    }

    private void linkUrl_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      Console.WriteLine("REQUEST NAVIGATE EVENT");
      // Opens the stored linkLocation rather than the hyperlink's own NavigateUri from the markup.
      Internet.OpenURL(this.linkLocation, true);
    }

    private void buttonOk_Click(object sender, RoutedEventArgs e)
    {
      // On a window opened with ShowDialog, setting DialogResult closes it and makes ShowDialog
      // return this value.
      this.DialogResult = true;
    }

    private void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = false;
    }
  }
}
