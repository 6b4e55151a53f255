/*
 * Password prompt; Password reads the box's text when asked rather than storing it, and OK sets
 * DialogResult true, closing the window.
 */
using System.Windows;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public string Password => this.passwordText.Password;
        public PasswordDialog()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
