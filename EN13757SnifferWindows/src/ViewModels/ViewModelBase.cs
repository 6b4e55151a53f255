/*
 * Base for view models that raise INotifyPropertyChanged: derived setters call SetProperty, which
 * stores a new value and then raises PropertyChanged with the given property name.
 */
using System.ComponentModel;

namespace EN13757SnifferWindows.ViewModels;

internal abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Assigns and notifies only when the value changes.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, string propertyName)
    {
        // EqualityComparer<T>.Default honours Equals overrides; a false result tells the caller
        // nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        // Raised after the assignment, so handlers that read the property see the new value.
        NotifyPropertyChanged(propertyName);
        return true;
    }
}
