/*
 * Asks for the keystore passphrase, either to create a new store or to open an existing one. A
 * stored test key decides which mode applies: with none, the passphrase must be typed twice and a
 * test key is stored; with one, the passphrase is checked against it. Reset wipes the store and
 * switches to create mode.
 */
using System.Windows;

using EN13757SnifferWindows.Services;

namespace EN13757SnifferWindows;

internal partial class KeystorePassphraseDialog : Window
{
    private readonly KeystoreController _keystore;

    public static readonly DependencyProperty NewDatabaseProperty =
             DependencyProperty.Register(
                    nameof(NewDatabase),
                    typeof(bool),
                    typeof(KeystorePassphraseDialog),
                    new PropertyMetadata(false));

    /// <summary>
    /// Read straight from the password box on each access.
    /// </summary>
    public string Passphrase => masterPasswordBox.Password;

    public bool NewDatabase
    {
        get => (bool)GetValue(NewDatabaseProperty);
        set => SetValue(NewDatabaseProperty, value);
    }

    public KeystorePassphraseDialog(KeystoreController kc)
    {
        InitializeComponent();
        _keystore = kc;

        // No stored test key means no store exists yet, so the repeat box is needed.
        NewDatabase = !KeystoreController.IsTestKeyAvailable();

        DataContext = this;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The passphrase goes to the keystore before either branch, so it is set even when the
        // repeat doesn't match or the check fails.
        _keystore.SetPassphrase(Passphrase);
        if (NewDatabase)
        {
            if (masterPasswordBox.Password == masterPasswordBoxRepeat.Password)
            {
                _keystore.StoreTestKey();
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("Passwords do not match", "Error");
                // No DialogResult is set on failure, so the dialog stays open for another attempt.
                e.Handled = true;
            }
        }
        else
        {
            if (_keystore.IsTestKeyCorrect())
            {
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("Password is wrong, please try again", "Error");
                e.Handled = true;
            }
        }
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Are you absolutely sure, this will permanently delete all keys in the store", "Warning",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Once the store is restarted, the next OK creates a new store with a repeated
            // passphrase.
            KeystoreController.Restart();
            NewDatabase = true;
        }
    }
}
