/*
 * Lists meter keys in a view filtered by a free-text search string. Setting SearchString splits
 * the string into tokens and refreshes the view. The filter keeps a key only if every token
 * matches its manufacturer (case-insensitive) or its zero-padded eight-digit serial.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using Keystore.Model;

namespace EN13757SnifferWindows.ViewModels;

internal class KeysViewModel : ViewModelBase
{
    private readonly List<string> _searches = new();
    private string _searchString;
    private bool _doSearch;

    private static readonly char[] SEARCH_SEPERATORS = [' ', '\t', ','];

    public ObservableCollection<MeterKey> Keys { get; }
    public ICollectionView KeysCollection { get; }

    public string SearchString
    {
        get => _searchString;
        set
        {
            _searchString = value;
            UpdateSearchParams();
            NotifyPropertyChanged(nameof(SearchString));
            KeysCollection.Refresh();
        }
    }

    public KeysViewModel(IEnumerable<MeterKey> keys)
    {
        var col = new ObservableCollection<MeterKey>();
        foreach (var key in keys)
        {
            col.Add(key);
        }
        Keys = col;
        // The default view is shared by every control bound to Keys, so the filter applies
        // wherever the collection is shown.
        KeysCollection = CollectionViewSource.GetDefaultView(Keys);
        KeysCollection.Filter = CollectionViewSource_Filter;
    }

    private void UpdateSearchParams()
    {
        // An empty or null string turns filtering off. A whitespace-only string turns it on but
        // yields no tokens, so every key still passes.
        _doSearch = !string.IsNullOrEmpty(_searchString);
        _searches.Clear();

        var tokens = _searchString?.Split(SEARCH_SEPERATORS, StringSplitOptions.RemoveEmptyEntries) ?? [];
        _searches.AddRange(tokens);
    }

    private bool CollectionViewSource_Filter(object item)
    {
        if (_doSearch)
        {
            if (item is MeterKey mk)
            {
                // Tokens are combined with AND: a single token matching neither field hides the
                // key. Items that are not MeterKey always pass.
                foreach (var search in _searches)
                {
                    if (!FilterManufacturer(mk.Manufacturer, search) && !FilterSerial(mk.Serial, search))
                        return false;
                }
            }
        }
        return true;
    }

    private static bool FilterSerial(int? serial, string query)
    {
        if (serial is not { } s)
            return false;

        // Serial 1234 is formatted as "00001234", so query "0012" matches and leading zeros count.
        // A key without a serial never matches by serial.
        return s.ToString("D8", CultureInfo.InvariantCulture).Contains(query, StringComparison.InvariantCulture);
    }

    private static bool FilterManufacturer(string manufacturer, string query)
    {
        return manufacturer?.Contains(query, StringComparison.InvariantCultureIgnoreCase) ?? false;
    }
}
