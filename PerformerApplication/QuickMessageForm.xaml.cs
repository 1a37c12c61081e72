/*
 * Edits ten quick messages, each a description paired with a text, shown as fixed rows of text
 * boxes. The constructor fills the rows from the given array. SaveButton_Click checks that each
 * row has both parts or neither before setting DialogResult. GetQuickMessages reads the trimmed
 * rows back, so it is meant to be read after the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using static Common.Chat.SysPerformer;
using Common.Forms;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for QuickMessageForm.xaml
    /// </summary>
    public partial class QuickMessageForm : Window
    {
        /// <summary>
        /// Index i in both arrays is the same row (QD1 with QM1, and so on), and the constructor
        /// replaces these empty arrays.
        /// </summary>
        TextBox[] textBoxDescs = new TextBox[10], textBoxMessages = new TextBox[10];

        public QuickMessageForm(QuickMessage[] qms)
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.Owner = System.Windows.Application.Current.MainWindow;
            textBoxDescs = new TextBox[] { this.QD1, this.QD2, this.QD3, this.QD4, this.QD5, this.QD6, this.QD7, this.QD8, this.QD9, this.QD10 };
            textBoxMessages = new TextBox[] { this.QM1, this.QM2, this.QM3, this.QM4, this.QM5, this.QM6, this.QM7, this.QM8, this.QM9, this.QM10 };
            // qms must hold at least ten entries, or the indexing throws.
            for (int i = 0; i < 10; i++)
            {
                textBoxDescs[i].Text = qms[i].desc;
                textBoxMessages[i].Text = qms[i].message;
            }
            this.ConfigQuickMessage.Focus();
        }

        public QuickMessage[] GetQuickMessages()
        {
            QuickMessage[] qms = new QuickMessage[10];
            for (int i = 0; i < 10; i++)
            {
                // Trimmed the same way Save validated, so a row of only spaces comes back as two
                // empty strings.
                qms[i].desc = textBoxDescs[i].Text.Trim();
                qms[i].message = textBoxMessages[i].Text.Trim();
            }
            return qms;
        }

        #region Event Handlers

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            String desc, message;
            for (int i = 0; i < 10; i++)
            {
                desc = textBoxDescs[i].Text.Trim();
                message = textBoxMessages[i].Text.Trim();
                // For example, desc "Hi" with message "  " trims to a filled desc and an empty
                // message, so it shows No message and focuses that box. Both blank passes, and
                // only the first bad row is reported while the dialog stays open.
                if ((desc == "") && (message != ""))
                {
                    StandardDialogs.ShowError("You must enter a description for Quick Message " + (i + 1) + ".", "No description", null);
                    textBoxDescs[i].Focus();
                    return;
                }
                else if ((message == "") && (desc != ""))
                {
                    StandardDialogs.ShowError("You must enter a message for Quick Message " + (i + 1) + ".", "No message", null);
                    textBoxMessages[i].Focus();
                    return;
                }
            }
            // Setting DialogResult closes the modally shown window and makes ShowDialog return
            // true.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

    }
}
