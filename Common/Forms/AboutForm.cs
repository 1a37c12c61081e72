using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Common.Util;

namespace Common.Forms
{
   /// <summary>
   /// About box: the program's name and version from the entry assembly's file version info,
   /// then the lines and links added with AddText and AddLink, one below the other, and OK last.
   /// A link opens in the outside browser.
   /// </summary>
   public class AboutForm : Form
   {
      private FlowLayoutPanel panel;
      private Button buttonOk;

      public AboutForm(Form owner)
      {
         FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

         this.Owner = owner;
         this.Text = "About " + info.ProductName;
         this.StartPosition = FormStartPosition.CenterParent;
         this.FormBorderStyle = FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.ShowInTaskbar = false;
         this.AutoSize = true;
         this.AutoSizeMode = AutoSizeMode.GrowAndShrink;

         this.panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
         this.Controls.Add(this.panel);

         this.buttonOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
         this.AcceptButton = this.buttonOk;
         this.CancelButton = this.buttonOk;

         AddText(info.ProductName + " " + info.FileVersion);
      }

      public void AddText(string text)
      {
         this.panel.Controls.Add(new Label { Text = text, AutoSize = true });
      }

      public void AddLink(string url)
      {
         LinkLabel link = new LinkLabel { Text = url, AutoSize = true };
         link.LinkClicked += (sender, e) => Internet.OpenURL(url, true);
         this.panel.Controls.Add(link);
      }

      protected override void OnLoad(EventArgs e)
      {
         // Added here rather than in the constructor, so the button comes after every added line.
         this.panel.Controls.Add(this.buttonOk);
         base.OnLoad(e);
      }
   }
}
