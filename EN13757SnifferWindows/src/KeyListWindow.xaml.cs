/*
 * Lists the keystore's keys in a window and deletes the selected ones after the user confirms. The
 * constructor loads all keys from the controller into a view model bound as DataContext. Deletion
 * removes each key from both the controller and the view model's Keys collection, keeping the
 * store and the list in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Keystore.Model;
using EN13757SnifferWindows.Services;
using EN13757SnifferWindows.ViewModels;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for KeyListWindow.xaml
    /// </summary>
    internal partial class KeyListWindow : Window
    {
        private readonly KeysViewModel _viewModel;
        private readonly KeystoreController _keystoreController;
        public KeyListWindow(KeystoreController kc)
        {
            ArgumentNullException.ThrowIfNull(kc);
            InitializeComponent();

            _keystoreController = kc;
            _viewModel = new KeysViewModel(kc.GetAllKeys());


            this.DataContext = _viewModel;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Focus is set here, once the window has a native handle, so typing goes straight into
            // the search box.
            SearchBox.Focus();
        }

        private void DeleteKey_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The null check covers queries made before KeysList exists; null compares as false
            // and disables deletion.
            e.CanExecute = KeysList?.SelectedItems.Count > 0;
            
        }

        private void DeleteKey_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Selected items are copied first, since removing keys from the bound collection can
            // alter SelectedItems during enumeration.
            List<MeterKey> toBeDeleted = new List<MeterKey>();
            foreach (var obj in KeysList.SelectedItems)
            {
                if (obj is MeterKey mk)
                {
                    toBeDeleted.Add(mk);
                }
            }

            // Configure the message box to be displayed
            string messageBoxText = "Really delete keys with ids: "+ string.Join(", ", toBeDeleted.Select(mk => mk.Id));
            string caption = "Key deletion";
            MessageBoxButton button = MessageBoxButton.OKCancel;
            var messageBoxResult = MessageBox.Show(messageBoxText, caption, button);
            // Cancel leaves both the store and the list untouched.
            if (messageBoxResult == MessageBoxResult.OK) 
            {
                foreach (var k in toBeDeleted) 
                {
                    _keystoreController.DeleteKey(k);
                    _viewModel.Keys.Remove(k);
                }
            }
        }
    }
}
