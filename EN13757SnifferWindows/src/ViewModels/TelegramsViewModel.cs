/*
 * Backs the telegram list. Received frames, known meters and mioty devices each sit in an
 * observable collection, and all three default views share one filter predicate. That predicate is
 * driven by the search string, which UpdateSearchParams splits into marker tokens ("+" decoded
 * only, "*" required only, "-" show negative SNR), hex "d:" device and "v:" version terms,
 * eight-digit serials and free text. The OnlyDecoded, OnlyRequired and ShowNegativeSNR toggles
 * edit the search string by adding or removing their marker, so the text box and the check boxes
 * stay in step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using MilaTix.PayloadPluginBase.DataTypes;
using EN13757SnifferWindows.Models;
using EN13757SnifferWindows.Services;

using LogicNP.CryptoLicensing;

namespace EN13757SnifferWindows.ViewModels;

internal class TelegramsViewModel : ViewModelBase
{
    private static readonly char[] SEARCH_SEPERATORS = [' ', '\t', ','];

    private readonly ColumnVisibilities _columnVisibilities = new();
    private string currentFile;
    private bool changed;
    /// <summary>
    /// Read through MiotyService; it starts as Disconnected until a state is set.
    /// </summary>
    private string miotyState = "Disconnected";
    private string _searchString;
    private bool _search;
    private bool _onlyDecoded;
    private bool _onlyRequired;
    private bool _showNegativeSNR;
    private readonly List<string> _textSearch = [];
    /// <summary>
    /// Parsed search terms, rebuilt from _searchString by UpdateSearchParams. An item must satisfy
    /// each non-empty list, and one matching entry in a list is enough.
    /// </summary>
    private readonly List<int> _serialsSearch = [];
    private readonly List<int> _devicesSearch = [];
    private readonly List<int> _versionsSearch = [];

    private readonly KeystoreController _keystore;

    /// <summary>
    /// Gets the collection of all Frames.
    /// </summary>
    public ObservableCollection<DataFrame> Frames { get; }
    public ICollectionView FrameCollection { get; }
    public ObservableCollection<Meter> Meters { get; }
    public ICollectionView MeterCollection { get; }

    /// <summary>
    /// The "-" marker is not part of this, so showing negative SNR on its own does not switch
    /// filtering on. Negative-SNR frames are checked before this flag is consulted.
    /// </summary>
    private bool Filtering => _search || _onlyDecoded || _onlyRequired;

    /// <summary>
    /// Both counts are recomputed on each read. They reach the UI only when
    /// Meters_CollectionChanged raises their notifications.
    /// </summary>
    public int FoundMeters => Meters.Count(m => m.HasFrames && m.Required);
    public int MissingMeters => Meters.Count(m => !m.HasFrames && m.Required);

    public ObservableCollection<MiotyDeviceData> MiotyDevices { get; }
    public ICollectionView MiotyDeviceCollection { get; }

    public object ColumnVisibilities => _columnVisibilities;

    /// <summary>
    /// Getter and setter for the mioty state.
    /// </summary>
    public string MiotyState
    {
        get => miotyState;
        set
        {
            SetProperty(ref miotyState, value, nameof(MiotyState));
            // MiotyService is built from miotyState, so it needs its own notification.
            NotifyPropertyChanged(nameof(MiotyService));
        }
    }

    public bool MiotyEnabled { get; }

    public string CurrentFile
    {
        get => currentFile;
        set => SetProperty(ref currentFile, value, nameof(CurrentFile));
    }

    public string MiotyService => "Mioty: " + miotyState;

    public bool Changed
    {
        get => changed;
        set
        {
            changed = value;
            NotifyPropertyChanged(nameof(Changed));
            // FileChangedString is derived from Changed and needs its own notification.
            NotifyPropertyChanged(nameof(FileChangedString));
        }
    }

    public string FileChangedString
        => Changed ? "Unsaved changes" : "No changes";

    public string SearchString
    {
        get => _searchString;
        set
        {
            _searchString = value;
            // Parsing can set or clear the three toggle flags from marker tokens, so their
            // bindings are notified along with the text.
            UpdateSearchParams();
            NotifyPropertyChanged(nameof(SearchString));
            NotifyPropertyChanged(nameof(OnlyDecoded));
            NotifyPropertyChanged(nameof(OnlyRequired));
            NotifyPropertyChanged(nameof(ShowNegativeSNR));
            FrameCollection.Refresh();
            MeterCollection.Refresh();
        }
    }

    public bool OnlyDecoded
    {
        get => _onlyDecoded;
        set
        {
            _onlyDecoded = value;
            if (value)
                _searchString = "+ " + _searchString.Trim();
            else
                _searchString = _searchString.Replace("+", "", StringComparison.InvariantCulture).Trim();
            // The other terms are parsed again, so filtering stops when no term is left.
            UpdateSearchParams();

            NotifyPropertyChanged(nameof(OnlyDecoded));
            NotifyPropertyChanged(nameof(SearchString));

            FrameCollection.Refresh();
            MeterCollection.Refresh();
        }
    }

    public bool ShowNegativeSNR
    {
        get => _showNegativeSNR;
        set
        {
            _showNegativeSNR = value;
            // Uses the same marker scheme with "-", so "abc" becomes "- abc". Here the flag is set
            // directly rather than by reparsing.
            if (value)
                _searchString = "- " + _searchString.Trim();
            else
                _searchString = _searchString.Replace("-", "", StringComparison.InvariantCulture).Trim();

            NotifyPropertyChanged(nameof(ShowNegativeSNR));
            NotifyPropertyChanged(nameof(SearchString));

            FrameCollection.Refresh();
            MeterCollection.Refresh();
        }
    }

    public bool OnlyRequired
    {
        get => _onlyRequired;
        set
        {
            _onlyRequired = value;
            // Uses the same scheme with "*". For example, "- abc" becomes "* - abc", and the
            // reparse then sets both _onlyRequired and _showNegativeSNR.
            if (value)
                _searchString = "* " + _searchString.Trim();
            else
                _searchString = _searchString.Replace("*", "", StringComparison.InvariantCulture).Trim();
            UpdateSearchParams();

            NotifyPropertyChanged(nameof(OnlyRequired));
            NotifyPropertyChanged(nameof(SearchString));
            FrameCollection.Refresh();
            MeterCollection.Refresh();
        }
    }

    public TelegramsViewModel(
        KeystoreController keystore,
        CryptoLicense license)
    {
        ArgumentNullException.ThrowIfNull(keystore);
        ArgumentNullException.ThrowIfNull(license);

        Frames = new ObservableCollection<DataFrame>();
        // Changes to either Frames or Meters re-announce FoundMeters and MissingMeters, so the
        // counts are refreshed after changes to either collection.
        Frames.CollectionChanged += Meters_CollectionChanged;
        FrameCollection = CollectionViewSource.GetDefaultView(Frames);
        FrameCollection.Filter = CollectionViewSource_Filter;

        Meters = new ObservableCollection<Meter>();
        Meters.CollectionChanged += Meters_CollectionChanged;
        MeterCollection = CollectionViewSource.GetDefaultView(Meters);
        MeterCollection.Filter = CollectionViewSource_Filter;

        MiotyDevices = new ObservableCollection<MiotyDeviceData>();
        MiotyDeviceCollection = CollectionViewSource.GetDefaultView(MiotyDevices);
        // All three views use the same predicate, which branches on the item type.
        MiotyDeviceCollection.Filter = CollectionViewSource_Filter;

        // Starts as empty because the toggle setters and UpdateSearchParams call string methods on
        // it.
        _searchString = "";

        _keystore = keystore;
        // The license feature is read once here; MiotyEnabled does not change afterwards.
        MiotyEnabled = license.IsFeaturePresentEx(LicenseFeatures.MiotySupport);
    }

    private void Meters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        NotifyPropertyChanged(nameof(FoundMeters));
        NotifyPropertyChanged(nameof(MissingMeters));
    }

    private void UpdateSearchParams()
    {
        // Every flag and list is rebuilt from scratch, so the string alone decides the filter. An
        // empty or whitespace-only string leaves all filtering off.
        _onlyDecoded = false;
        _onlyRequired = false;
        _showNegativeSNR = false;
        _search = false;

        _serialsSearch.Clear();
        _textSearch.Clear();
        _versionsSearch.Clear();
        _devicesSearch.Clear();

        var tokens = _searchString.Split(SEARCH_SEPERATORS, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return;

        foreach (var token in tokens)
        {
            if (token == "+")
            {
                _onlyDecoded = true;
                _search = true;
                continue;
            }
            if (token == "*")
            {
                _onlyRequired = true;
                _search = true;
                continue;
            }
            // The "-" marker does not set _search, so on its own it only affects negative-SNR
            // frames.
            if (token == "-")
            {
                _showNegativeSNR = true;
                continue;
            }
            if (token.StartsWith("d:", StringComparison.InvariantCultureIgnoreCase))
            {
                // Values are hex bytes: "d:1A" adds 26. A value that fails to parse, such as
                // "d:1G" or "d:100" (256 does not fit in a byte), is dropped rather than treated
                // as text.
                if (byte.TryParse(token.Substring(2), NumberStyles.HexNumber, null, out var v))
                {
                    _devicesSearch.Add(v);
                    _search = true;
                }
                continue;
            }
            if (token.StartsWith("v:", StringComparison.InvariantCultureIgnoreCase))
            {
                if (byte.TryParse(token.Substring(2), NumberStyles.HexNumber, null, out var v))
                {
                    _versionsSearch.Add(v);
                    _search = true;
                }
                continue;
            }
            // A token of exactly eight digits is read as a serial and matched exactly, so
            // "00012345" becomes 12345. Shorter digit runs fall through to text search, where they
            // match serial substrings.
            if (token.Length == 8)
            {
                bool allDigits = true;
                foreach (var c in token)
                {
                    if (!char.IsDigit(c))
                    {
                        allDigits = false;
                        break;
                    }
                }

                if (allDigits)
                {
                    if (int.TryParse(token, NumberStyles.Integer, null, out var serial))
                    {
                        _serialsSearch.Add(serial);
                        _search = true;
                    }
                    continue;
                }
            }
            // Anything else is free text. It is matched as a substring against manufacturer,
            // serial or address fields, depending on the item type.
            _textSearch.Add(token);
            _search = true;
        }
    }

    private bool CollectionViewSource_Filter(object item)
    {
        // Frames with negative SNR are hidden even when no search is active, unless the "-" marker
        // is present.
        if (!_showNegativeSNR
            && item is DataFrame tdf
            && tdf.SNR is < 0)
        {
            return false;
        }

        if (!Filtering)
            return true;

        // Frames without a parsed Frame skip this branch. They match none of the later type tests,
        // so they are hidden while filtering.
        if (item is DataFrame df && df.Frame is { } frame)
        {
            if (_onlyDecoded && !frame.Decoded)
                return false;

            if (_onlyRequired &&
                df.Meter?.Required != true)
                return false;

            return CompareFrame(df);
        }

        if (item is Meter m)
        {
            if (_onlyDecoded && !m.Decoded)
                return false;

            if (_onlyRequired && !m.Required)
                return false;

            // A meter without a parsed latest frame is matched on its own serials and
            // manufacturers; device and version terms are ignored for it.
            if (m.LatestFrame?.Frame is null)
            {
                if (_serialsSearch.Count > 0 &&
                    !_serialsSearch.Any(q => q == m.Serial || q == m.RadioSerial))
                {
                    return false;
                }

                if (_textSearch.Count > 0 &&
                    !_textSearch.Any(q => FilterManufacturer(m.Manufacturer, q) ||
                                          FilterManufacturer(m.RadioManufacturer, q) ||
                                          FilterSerial(m.Serial, q) ||
                                          FilterSerial(m.RadioSerial, q)))
                {
                    return false;
                }
            }
            else
            {
                // Otherwise the meter is judged by its latest frame with the same rules as a
                // frame, after the decoded and required checks above.
                return CompareFrame(m.LatestFrame);
            }
        }
        else if (item is MiotyDeviceData miotyDevice)
        {
            if (_onlyDecoded && !miotyDevice.Decoded)
            {
                return false;
            }

            // Mioty devices are matched only by free-text terms against their addresses; serial,
            // device and version terms do not hide them.
            if (_textSearch.Count > 0 &&
                !_textSearch.Any(q => FilterAddress(miotyDevice.LongAddress, q) ||
                                      FilterAddress(miotyDevice.ShortAddress, q)))
            {
                return false;
            }
        }
        else
        {
            // Any other item type is hidden while filtering.
            return false;
        }

        return true;
    }

    private static bool FilterSerial(int? serial, string query)
    {
        if (serial is not { } s)
            return false;

        return s.ToString("D8", CultureInfo.InvariantCulture).Contains(query, StringComparison.InvariantCulture);
    }

    private static bool FilterManufacturer(string manufacturer, string query)
    {
        // Unlike the key list's filter, this comparison is case-sensitive, so a lowercase query
        // does not match an uppercase manufacturer name.
        return manufacturer?.Contains(query, StringComparison.InvariantCulture) ?? false;
    }

    private static bool FilterAddress(string address, string query)
    {
        return address?.Contains(query, StringComparison.InvariantCulture) ?? false;
    }

    private bool CompareFrame(DataFrame df)
    {
        // Term categories combine with AND, and entries within one category combine with OR. Each
        // entry is compared with both the frame and its Radio part; e.g. "v:07 12345678" requires
        // version 7 and serial 12345678.
        if (_versionsSearch.Count > 0 &&
            !_versionsSearch.Any(q => q == df.Frame!.Version || q == df.Frame.Radio?.Version))
        {
            return false;
        }

        if (_devicesSearch.Count > 0 &&
            !_devicesSearch.Any(q => q == df.Frame!.Device || q == df.Frame.Radio?.Device))
        {
            return false;
        }

        if (_serialsSearch.Count > 0 &&
            !_serialsSearch.Any(q => q == df.Frame!.Serial || q == df.Frame.Radio?.Serial))
        {
            return false;
        }

        // With no text terms the frame passes; otherwise one text term matching a manufacturer, a
        // serial or an address is enough.
        return _textSearch.Count <= 0 ||
               _textSearch.Any(q => CompareManufacturer(q, df.Frame) ||
                                    CompareSerial(q, df));
    }

    private static bool CompareSerial(string q, DataFrame df)
    {
        return FilterSerial(df.Frame!.Serial, q) ||
               FilterSerial(df.Frame.Radio?.Serial, q) ||
               FilterAddress(df.LongAddress, q) ||
               FilterAddress(df.Frame.Address, q);
    }

    private static bool CompareManufacturer(string q, IFrame f)
    {
        return FilterManufacturer(f.Manufacturer, q) ||
               FilterManufacturer(f.Radio?.Manufacturer, q);
    }

    internal void ReloadMiotyKeys()
    {
        // The list is emptied and refilled from the keystore, so devices removed there disappear
        // here too; each Add updates the filtered view.
        MiotyDevices.Clear();

        var devices = _keystore.GetAllMiotyDevices();

        foreach (var device in devices)
        {
            MiotyDevices.Add(device);
        }
    }
}
