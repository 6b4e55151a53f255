using MilaTix.PayloadPluginBase.DataTypes;

namespace DataFiles;

/// <summary>
/// Kind of signal level a source gives with its telegrams
/// </summary>
public enum SignalType { RSSI, Percent }

/// <summary>
/// Raw telegram read from a data file. Manufacturer, address, version and device type are decoded
/// from the raw bytes on read, according to FrameFormat, and are null when the format carries none.
/// </summary>
public class Telegram : ITelegram
{
    private readonly byte[] _rawData;
    private readonly int _signal;
    private readonly SignalType _signalType;

    public Telegram(DateTime timestamp, byte[] rawData, int signal, SignalType signalType)
    {
        Timestamp = timestamp;
        _rawData = rawData;
        _signal = signal;
        _signalType = signalType;
    }

    public FrameFormat FrameFormat { get; set; }

    public FrameFormat WrittenFormat { get; set; }

    public Dictionary<string, string> ExtraData { get; } = new();

    public MbusMode MbusMode { get; set; }

    public DateTime Timestamp { get; }

    /// <summary>
    /// Only an RSSI signal is a radio level; a percentage is not passed on.
    /// </summary>
    public int? RSSI => _signalType == SignalType.RSSI ? _signal : null;

    public double? SNR => null;

    public double? EqSNR => null;

    public string Manufacturer => Header is { } h
        ? new string(new[] { Letter(h.M, 10), Letter(h.M, 5), Letter(h.M, 0) })
        : null!;

    /// <summary>
    /// Identification number as its 8 BCD digits, most significant first
    /// </summary>
    public string Address => Header is { } h
        ? $"{_rawData[h.Id + 3]:X2}{_rawData[h.Id + 2]:X2}{_rawData[h.Id + 1]:X2}{_rawData[h.Id]:X2}"
        : null!;

    public int? DeviceVersion => Header is { } h ? _rawData[h.Ver] : null;

    public int? DeviceType => Header is { } h ? _rawData[h.Ver + 1] : null;

    public byte[] GetRawData() => _rawData;

    /// <summary>
    /// Positions of manufacturer, identification number and version in the raw bytes: wireless
    /// link header L C M M A A A A V T, the same without L, or a wired long frame with CI 0x72
    /// (68 L L 68 C A 72 ID ID ID ID M M V T).
    /// </summary>
    private (int M, int Id, int Ver)? Header => FrameFormat switch
    {
        FrameFormat.FormatA or FrameFormat.FormatB or FrameFormat.NoCRC when _rawData.Length >= 10 => (2, 4, 8),
        FrameFormat.NoCRCNoLength when _rawData.Length >= 9 => (1, 3, 7),
        FrameFormat.Wired when _rawData.Length >= 15 && _rawData[6] == 0x72 => (11, 7, 13),
        _ => null
    };

    private char Letter(int index, int shift) => (char)((((_rawData[index] | _rawData[index + 1] << 8) >> shift) & 31) + 64);
}
