/*
 * Lets the user view and change a Mioty device's short and long addresses and its network and
 * application keys. The constructor copies the addresses into bindable properties and binds the
 * window to itself. It greys out the key boxes whose stored key is already 16 bytes. The add-key
 * handler writes the values back into the same MiotyDeviceData object, but only those with the
 * expected length, and then closes with a positive result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

using EN13757SnifferWindows.Models;

namespace EN13757SnifferWindows;

/// <summary>
/// Dialog to edit the addresses and keys of a Mioty device.
/// </summary>
public partial class EditMiotyDeviceDialog : Window, INotifyPropertyChanged
{
    readonly MiotyDeviceData md;
    private string shortAddress;
    private string longAddress;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ShortAddress
    {
        get
        {
            return shortAddress;
        }
        set
        {
            shortAddress = value;
            OnPropertyChanged(nameof(ShortAddress));
        }
    }
    public string LongAddress
    {
        get
        {
            return longAddress;
        }
        set
        {
            longAddress = value;
            OnPropertyChanged(nameof(LongAddress));
        }
    }
    /// <summary>
    /// Both keys start null and are not filled from the device, so a stored key is replaced only
    /// when a full new key is typed.
    /// </summary>
    public string? NetworkKey { get; set; }
    public string? ApplicationKey { get; set; }

    public EditMiotyDeviceDialog()
    {
        InitializeComponent();
    }


    public EditMiotyDeviceDialog(MiotyDeviceData md)
    {
        InitializeComponent();
        // A null argument is swapped for a fresh MiotyDeviceData, so the handler below always has
        // an object to write into.
        this.md = md ?? new MiotyDeviceData();
        ShortAddress = md?.ShortAddress;
        LongAddress = md?.LongAddress;
        DataContext = this;
        // A 16-byte key counts as already set, and its box turns light grey.
        if (this.md.NetworkKey.Length == 16)
        {
            NetworkKeyTestBox.Background = Brushes.LightGray;
        }

        if (this.md.ApplicationKey.Length == 16)
        {
            ApplicationKeyTestBox.Background = Brushes.LightGray;
        }
    }

    private void OnAddKeyClick(object sender, RoutedEventArgs e)
    {
        // The short address is copied with no length check, unlike the long address and the keys
        // below.
        md.ShortAddress = ShortAddress;
        if (LongAddress?.Length == 16)
        {
            md.LongAddress = LongAddress;
        }

        // A key must be exactly 32 characters (16 bytes as hex); anything else leaves the stored
        // key as it is. Convert.FromHexString throws FormatException on non-hex characters.
        if (ApplicationKey?.Length == 32)
        {
            md.ApplicationKey = Convert.FromHexString(ApplicationKey);
        }

        if (NetworkKey?.Length == 32)
        {
            md.NetworkKey = Convert.FromHexString(NetworkKey);
        }

        DialogResult = true;
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
