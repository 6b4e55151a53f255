using System.Collections.ObjectModel;
using System.ComponentModel;
using BasicAnalytics;
using EN13757SnifferWindows.Models;
using EN13757SnifferWindows.Services;
using EN13757SnifferWindows.ViewModels;
using LogicNP.CryptoLicensing;
using MeterBus.Encryption;
using MilaTix.Mioty;
using MilaTix.Mioty.Structs;
using MilaTix.PayloadPluginBase.DataTypes;

namespace EN13757SnifferWindows;

/// <summary>
/// The main window's state and its frame path: every telegram, typed in or received, enters the
/// lists through AddFrame.
/// </summary>
internal partial class MainWindow
{
    private readonly CryptoLicense _license;
    private readonly KeystoreController _keystore;
    private readonly TelegramsViewModel _viewModel;

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainWindow(CryptoLicense license, KeystoreController keystore)
    {
        _license = license;
        _keystore = keystore;
        _viewModel = new TelegramsViewModel(keystore, license);
        InitializeComponent();
        DataContext = _viewModel;
    }

    public ObservableCollection<DataFrame> Frames => _viewModel.Frames;

    public ObservableCollection<Meter> Meters => _viewModel.Meters;

    /// <summary>
    /// Shown in the status bar; the mioty server sets it.
    /// </summary>
    internal string MiotyState
    {
        get => _viewModel.MiotyState;
        set => _viewModel.MiotyState = value;
    }

    internal void ReloadMiotyKeys() => _viewModel.ReloadMiotyKeys();

    /// <summary>
    /// Works out the framing from the bytes: wired long frame, then the CRC of the first block of
    /// format A, then that of blocks 1 and 2 of format B, then a length byte without CRCs.
    /// </summary>
    internal Task AddFrame(DateTime timestamp, ReadOnlyMemory<byte> data, int? rssi, double? snr)
    {
        var d = data.Span;
        // CRCs are stored big-endian.
        static bool CrcAt(ReadOnlySpan<byte> d, int end)
            => end > 0 && d.Length >= end + 2 && MeterBus.CRC13757.Calculate(d[..end]) == ((d[end] << 8) | d[end + 1]);

        FrameFormat format = FrameFormat.Unknown;
        if (d.Length >= 6 && d[0] == 0x68 && d[3] == 0x68 && d[1] == d[2] && d[^1] == 0x16)
            format = FrameFormat.Wired;
        else if (CrcAt(d, 10))
            format = FrameFormat.FormatA;
        else if (d.Length > 0 && CrcAt(d, Math.Min(d[0] + 1, 128) - 2))
            format = FrameFormat.FormatB;
        else if (d.Length > 0 && d[0] == d.Length - 1)
            format = FrameFormat.NoCRC;

        return AddFrame(timestamp, data, rssi, snr, null, null, format, MbusMode.Unknown, format);
    }

    /// <summary>
    /// Parses, decrypts with the stored keys and analyses one telegram, links it to its meter and
    /// lists it. Runs on the UI thread, because the key store's cache is single-threaded; a frame
    /// that fails is listed with its exception.
    /// </summary>
    internal Task AddFrame(DateTime timestamp, ReadOnlyMemory<byte> data, int? rssi, double? snr, double? eqSnr,
        Subpackets? subpackets, FrameFormat frameFormat, MbusMode mbusMode, FrameFormat rawFormat)
    {
        var df = new DataFrame(timestamp, data, rssi, snr, eqSnr, subpackets, frameFormat, mbusMode, rawFormat);
        try
        {
            if (frameFormat == FrameFormat.MiotyFixedMac)
            {
                AddMiotyFrame(df, data.Span);
            }
            else
            {
                MeterBus.Frame frame = frameFormat switch
                {
                    FrameFormat.FormatA => MeterBus.Wireless.Parser.ParseFrameA(data.Span, timestamp),
                    FrameFormat.FormatB => MeterBus.Wireless.Parser.ParseFrameB(data.Span, timestamp),
                    FrameFormat.FormatC => MeterBus.Wireless.Parser.ParseFrameC(data.Span, timestamp),
                    FrameFormat.NoCRC => MeterBus.Wireless.Parser.ParseNoCRC(data.Span, timestamp),
                    FrameFormat.Wired => MeterBus.Wired.Parser.Parse(data.Span, timestamp),
                    _ => throw new NotSupportedException("Frame format " + frameFormat),
                };
                df.Frame = frame;
                Decrypt(frame);
                MainAnalyzer.FullAnalysis(frame);
            }
        }
        catch (Exception ex)
        {
            df.ParseExceptions.Add(ex);
        }

        // Heard meters that are not on the loaded list are added as not required.
        if (df.Frame is { Manufacturer: { } manufacturer, Serial: { } serial } f)
        {
            var meter = Meters.FirstOrDefault(m => m.Manufacturer == manufacturer && m.Serial == serial);
            if (meter is null)
            {
                meter = new Meter
                {
                    Manufacturer = manufacturer,
                    Serial = serial,
                    RadioManufacturer = f.Radio?.Manufacturer,
                    RadioSerial = f.Radio?.Serial
                };
                Meters.Add(meter);
            }
            meter.LatestFrame = df;
            df.Meter = meter;
        }

        Frames.Add(df);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tries the stored keys, meter keys before manufacturer keys, until one decrypts the frame,
    /// then checks the CMAC with that key. While the store is locked the frame stays encrypted.
    /// </summary>
    private void Decrypt(MeterBus.Frame frame)
    {
        if (!frame.IsDecryptable || string.IsNullOrWhiteSpace(frame.Manufacturer))
            return;

        try
        {
            foreach (var (_, key) in _keystore.GetWmbusMeterKeys(frame.Manufacturer, frame.Serial ?? 0).OrderBy(k => k.Item1))
            {
                if (Decryptor.Decrypt(frame, key))
                {
                    Decryptor.VerifyCMAC(frame, key);
                    break;
                }
            }
        }
        catch (KeystoreException)
        {
        }
    }

    /// <summary>
    /// Decrypts a fixed-MAC mioty frame with the network key of the first stored device of its
    /// short address that fits, then its OMS application layer. Frames addressed by EUI stay
    /// encrypted.
    /// </summary>
    private void AddMiotyFrame(DataFrame df, ReadOnlySpan<byte> data)
    {
        var mf = PLMLIHandling.ParseFixedMiotyMAC(df.Timestamp, data);
        if (mf.ShortAddress is { } shortAddress)
        {
            foreach (var d in _keystore.GetMiotyDevicesForShortAddress(shortAddress))
            {
                // A locked store gives empty keys.
                if (d is null || d.NetworkKey.IsEmpty || d.LongAddress is not { Length: 16 } || !d.LongAddress.All(char.IsAsciiHexDigit))
                    continue;

                if (PLMLIHandling.DecryptFixedMiotyMac(mf, d.NetworkKey.Span, Convert.FromHexString(d.LongAddress)))
                {
                    df.LongAddress = d.LongAddress;
                    if (!d.ApplicationKey.IsEmpty)
                        PLMLIHandling.DecryptApplicationLayer(mf, d.ApplicationKey.Span);
                    // The store returns new objects; the list shows its own.
                    if (_viewModel.MiotyDevices.FirstOrDefault(m => m.Id == d.Id) is { } shown)
                        shown.Decoded = true;
                    break;
                }
            }
        }

        if (mf.Frame is { } frame)
        {
            df.Frame = frame;
            MainAnalyzer.FullAnalysis(frame);
        }
    }
}
