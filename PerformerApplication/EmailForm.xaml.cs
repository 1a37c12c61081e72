/*
 * Asks for an e-mail address, checks its shape and saves it through WebServices.SaveEmail for the
 * performer and key given at construction. The window closes only after a save that reports no
 * error; otherwise the message is shown and the box is refocused for another try.
 */
namespace Performer_Application_v5.x
{
  using System;
  using System.Windows;
  using System.Windows.Controls;
  
  using Common.Chat;
  using Common.Forms;
  
  /// <summary>Interaction logic for EmailForm.xaml</summary>
  public partial class EmailForm : Window
  {
    private int performerId;

    protected string webServiceKey;

    /// <summary>Initializes a new instance of the EmailForm class</summary>
    public EmailForm(int performerId, string key)
    {
      this.InitializeComponent();
      this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      this.Owner = Application.Current.MainWindow;
      this.performerId = performerId;
      this.webServiceKey = key;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      var email = this.textEmail.Text.Trim();
      var errorMessage = "";

      // The checks run in order and the first one that matches wins. An address like '@x.com' has
      // '@' at index 0 and fails the second check.
      if (email.Length == 0)
      {
        errorMessage = "No e-mail address given!\nPlease supply an e-mail address.";
      }
      else if (email.IndexOf('@') <= 0)
      {
        errorMessage = "The given e-mail address appears to be invalid!.\nAn e-mail address needs to include @.";
      }
      else if (email.IndexOf(' ') > 0)
      {
        errorMessage = "The given e-mail address appears to be invalid!\nAn e-mail address can't contain spaces.";
      }

      if (errorMessage.Length == 0)
      {
        // An empty errorMessage after this call counts as a successful save.
        WebServices.SaveEmail(this.performerId, email, this.webServiceKey, out errorMessage);
      }

      if (errorMessage.Length > 0)
      {
        StandardDialogs.ShowError(errorMessage, "E-mail error", null);
        this.textEmail.Focus();
      }
      else
      {
        this.Close();
      }
    }
  }
}
