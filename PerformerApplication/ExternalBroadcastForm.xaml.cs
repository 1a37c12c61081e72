/*
 * Dialog that shows the URL and stream passed in as read-only text and asks for width, height and
 * video bitrate. Every box selects all of its text when it gets focus or is double-clicked, so a
 * value can be copied or overwritten at once. Continue returns true only when all three entries
 * are present and parse as whole numbers; a failing check shows an error and leaves the dialog
 * open.
 */
namespace Performer_Application_v5.x
{
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using Common.Forms;

  /// <summary>
  /// Interaction logic for ExternalBroadcastForm.xaml
  /// </summary>
  public partial class ExternalBroadcastForm : Window
  {
    /// <summary>
    /// Initializes a new instance of the ExternalBroadcastForm class.
    /// </summary>
    /// <param name="url">The url.</param>
    /// <param name="stream">The stream.</param>
    public ExternalBroadcastForm(string url, string stream)
    {
      this.InitializeComponent();
      this.UrlTextBox.Text = url;
      this.StreamTextBox.Text = stream;
    }

    private void SelectedFocus(object sender, RoutedEventArgs e)
    {
      var textBox = sender as TextBox;
      if (textBox != null)
      {
        textBox.SelectAll();
      }
    }

    /// <summary>
    /// An unfocused box swallows the first click, which would otherwise place the caret and drop
    /// the selection, and takes focus instead so that GotKeyboardFocus selects all. Later clicks on
    /// a focused box act normally.
    /// </summary>
    private void SelectedFocusOnMouseLeftButton(object sender, MouseButtonEventArgs e)
    {
      var textBox = sender as TextBox;
      if (textBox != null && !textBox.IsKeyboardFocusWithin)
      {
        e.Handled = true;
        textBox.Focus();
      }
    }

    private void buttonContinue_Click(object sender, RoutedEventArgs e)
    {
      // Blank checks stop at the first empty field, so each click shows one message. A lone space
      // is not empty and is caught by the parse below.
      if (this.externalWidth.Text.CompareTo("") == 0)
      {
        StandardDialogs.ShowError("Please enter a numeric value for the Width.", "Missing Width!", null);
        return;
      }

      if (this.externalHeight.Text.CompareTo("") == 0)
      {
        StandardDialogs.ShowError("Please enter a numeric value for the Height.", "Missing Height!", null);
        return;
      }

      if (this.externalBitrate.Text.CompareTo("") == 0)
      {
        StandardDialogs.ShowError("Please enter a numeric value for the Video Bitrate.", "Missing Bitrate!", null);
        return;
      }

      try
      {
        // This only checks the text. int.Parse accepts surrounding spaces and a sign, as in ' -5
        // ', and throws FormatException for '12a' and OverflowException above 2147483647; that
        // message is appended to the error.
        int.Parse(this.externalWidth.Text);
      }
      catch (Exception ex)
      {
        StandardDialogs.ShowError(
          "The value entered for the Width needs to be a number. " + ex.Message, "Error", null);
        return;
      }

      try
      {
        int.Parse(this.externalHeight.Text);
      }
      catch (Exception ex)
      {
        StandardDialogs.ShowError(
          "The value entered for the Height needs to be a number. " + ex.Message, "Error", null);
        return;
      }

      try
      {
        int.Parse(this.externalBitrate.Text);
      }
      catch (Exception ex)
      {
        StandardDialogs.ShowError(
          "The value entered for the Bitrate needs to be a number. " + ex.Message, "Error", null);
        return;
      }

      // Reached only when all six checks pass.
      this.DialogResult = true;
    }

    private void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = false;
    }
  }
}
