/*
 * Shows modal error, warning, information, confirmation and yes/no message boxes on the thread
 * that owns the given form. Each owner-taking method first replaces a disposed owner with null,
 * then, when called off the owner's UI thread, re-invokes itself through Control.Invoke so it runs
 * again on that thread while the caller waits for the result. The overloads without an owner pass
 * the form stored by SetDefaultDialogOwner, which stays null until that is called, giving an
 * unowned box.
 */
using System.Windows.Forms;

namespace Common.Forms
{
   public static class StandardDialogs
   {
      /// <summary>
      /// These match the owner overloads so they can be wrapped for Control.Invoke; the bool return
      /// carries the user's answer back to the calling thread.
      /// </summary>
      private delegate bool ShowConfirmationDelegate(Form owner, string message, string caption);
      private delegate void ShowDialogDelegate(Form owner, string message, string caption, string link);

      /// <summary>
      /// A single static setting shared by every owner-less overload.
      /// </summary>
      private static Form defaultOwner;

      public static void SetDefaultDialogOwner(Form owner)
      {
         StandardDialogs.defaultOwner = owner;
      }

      public static void ShowError(Form owner,  string message, string caption, string link=null)
      {
         // A disposed form can no longer marshal calls or parent a window, so the box falls back
         // to having no owner.
         if (owner != null && owner.IsDisposed)
            owner = null;

         if (owner != null && owner.InvokeRequired) 
         {
            // Invoke blocks until the UI thread has shown and closed the box; the re-entered call
            // sees InvokeRequired as false and takes the else branch.
            owner.Invoke(
               new ShowDialogDelegate(ShowError),
               new object[] { owner, message, caption, link}
               );
         }
         else
         {
            // A link is passed as the help file path, which adds a Help button; the zero options
            // and null keyword keep the other defaults.
            if (link == null)
               MessageBox.Show(owner, message, caption, 
                  MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
               MessageBox.Show(owner, message, caption,
                  MessageBoxButtons.OK, MessageBoxIcon.Error,
                  MessageBoxDefaultButton.Button1, 0, link, null);
         }
      }

	  public static void ShowError(string message, string caption, string link=null)
      {
		  StandardDialogs.ShowError(StandardDialogs.defaultOwner, message, caption, link);
      }

      public static void ShowWarning(Form owner, string message, string caption, string link=null)
      {
         if (owner != null && owner.IsDisposed)
            owner = null;

		 if (owner != null && owner.InvokeRequired) 
         {
            owner.Invoke(
               new ShowDialogDelegate(ShowWarning),
               new object[] { owner, message, caption, null}
               );
         }
         else
         {
            MessageBox.Show(owner, message, caption,
                 MessageBoxButtons.OK, MessageBoxIcon.Warning);
         }
      }

      public static void ShowWarning(string message, string caption)
      {
		  StandardDialogs.ShowWarning(StandardDialogs.defaultOwner, message, caption);
      }

      public static void ShowInfo(Form owner, string message, string caption, string link=null)
      {
         if (owner != null && owner.IsDisposed)
            owner = null;

		 if (owner != null && owner.InvokeRequired) 
         {
            owner.Invoke(
               new ShowDialogDelegate(ShowInfo),
               new object[] { owner, message, caption, null}
               );
         }
         else
         {
            MessageBox.Show(owner, message, caption,
                 MessageBoxButtons.OK, MessageBoxIcon.Information);
         }
      }

      public static void ShowInfo(string message, string caption)
      {
		  StandardDialogs.ShowInfo(StandardDialogs.defaultOwner, message, caption);
      }

      public static bool ShowConfirmation(Form owner, string message, string caption)
      {
         if (owner != null && owner.IsDisposed)
            owner = null;

		 if (owner != null && owner.InvokeRequired) 
         {
            // Invoke returns object, so the bool from the re-entered call is unboxed here.
            return (bool)owner.Invoke(
               new ShowConfirmationDelegate(ShowConfirmation),
               new object[] { owner, message, caption}
               );
         }
         else
         {
            // Button2 is Cancel, so pressing Enter declines; only an explicit OK returns true,
            // while Cancel or closing the box returns false.
            return
               MessageBox.Show(owner, message, caption,
                   MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                   MessageBoxDefaultButton.Button2) == DialogResult.OK;
         }
      }

      public static bool ShowConfirmation(string message, string caption)
      {
		  return StandardDialogs.ShowConfirmation(StandardDialogs.defaultOwner, message, caption);
      }

      public static bool ShowYesNoDialog(Form owner, string message, string caption)
      {
         if (owner != null && owner.IsDisposed)
            owner = null;

		 if (owner != null && owner.InvokeRequired) 
         {
            return (bool)owner.Invoke(
               new ShowConfirmationDelegate(ShowYesNoDialog),
               new object[] { owner, message, caption}
               );
         }
         else
         {
            // No is the default button, and only Yes returns true.
            return
               MessageBox.Show(owner, message, caption,
                   MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                   MessageBoxDefaultButton.Button2) == DialogResult.Yes;
         }
      }

      public static bool ShowYesNoDialog(string message, string caption)
      {
		  return StandardDialogs.ShowYesNoDialog(StandardDialogs.defaultOwner, message, caption);
      }
   }
}
