/*
 * Plain confirm dialog: OK or Enter closes it with DialogResult true, and Cancel or Escape closes
 * it with false, which ShowDialog returns to the caller.
 */
using System.Windows;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for FMLEForm.xaml
    /// </summary>
    public partial class FMLEForm : Window
    {
        public FMLEForm()
        {
            InitializeComponent();
        }

        private void Button_OKClick(object sender, RoutedEventArgs e)
        {
            base.DialogResult = true;
        }

        private void Button_CancelClick(object sender, RoutedEventArgs e)
        {
            base.DialogResult = false;
        }
    }
}
