/*
 * Dialog collecting a meter's serial, manufacturer and key through a form bound to the window; the
 * add button sets DialogResult true so the caller reads them.
 */
using System.Windows;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for NewKeyDialog.xaml
    /// </summary>
    public partial class NewKeyDialog : Window
    {
        public NewKeyDialog()
        {
            InitializeComponent();
            formGrid.DataContext = this;
        }

        public int? MeterSerial { get; set; }
        public string MeterManufacturer { get; set; }
        public string MeterKey { get; set; }

        private void OnAddKeyClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
