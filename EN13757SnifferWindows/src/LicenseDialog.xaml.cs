using LogicNP.CryptoLicensing;
using Microsoft.Win32;
using System.Windows;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for LicenseDialog.xaml
    /// </summary>
    public partial class LicenseDialog : Window
    {
        public CryptoLicense License { get; set; }

        public bool CanContinue => License.Status == LicenseStatus.Valid;

        public string MachineCode => License.GetLocalMachineCodeAsString();

        public LicenseDialog(CryptoLicense license)
        {
            InitializeComponent();
            License = license;
            this.DataContext = this;

            // this dialog may be shown when wpf has not completely initialized and therefore does no have a main window
            // just closing the dialog means that the program does not close
            // as such, point main windows to null so that the program will close
            if (System.Windows.Application.Current.MainWindow == this)
            {
                System.Windows.Application.Current.MainWindow = null;
            }
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // Only a valid license returns true to the caller; closing on any other status reports
            // false.
            if (License.Status == LicenseStatus.Valid) 
            {
                DialogResult = true;
            }
            else 
            {
                DialogResult = false;
            }
            Close();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ValidateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Assigning the code makes Status reflect it; a valid code is saved under the current
            // user's registry hive for later starts.
            License.LicenseCode = LicenseCodeBox.Text;
            if (License.Status == LicenseStatus.Valid)
            {
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\MilaTix\\CollectorApp", "LicenseCode", License.LicenseCode);
                // Setting DialogResult also closes the dialog.
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("Invalid license");
                // An invalid code leaves the dialog open for another attempt.
                e.Handled = true;
            }
        }
        private void CancelLicense_Click(object sender, RoutedEventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the panel's layout space, so switching panels does
            // not resize the dialog.
            EnterLicensePanel.Visibility = Visibility.Hidden;
            ButtonsPanel.Visibility = Visibility.Visible;
        }

        private void EnterLicense_Click(object sender, RoutedEventArgs e)
        {
            ButtonsPanel.Visibility = Visibility.Hidden;
            EnterLicensePanel.Visibility = Visibility.Visible;
        }
    }
}
