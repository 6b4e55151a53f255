using MilaTix.Mioty.Structs;
using MilaTix.PayloadPluginBase.DataTypes;

namespace EN13757SnifferWindows.Models;

/// <summary>
/// One received telegram: the raw bytes as they came in, the radio values and, once parsed, the
/// decoded frame. It is complete before it enters the list, so it raises no change notification.
/// </summary>
public class DataFrame : IDataFrame
{
    private readonly byte[] _raw;

    public DataFrame(DateTime timestamp, ReadOnlyMemory<byte> raw, int? rssi, double? snr, double? eqSnr,
        Subpackets? subpackets, FrameFormat frameFormat, MbusMode mbusMode, FrameFormat rawFormat)
    {
        Timestamp = timestamp;
        _raw = raw.ToArray();
        RSSI = rssi;
        SNR = snr;
        EqSNR = eqSnr;
        Subpackets = subpackets;
        FrameFormat = frameFormat;
        MbusMode = mbusMode;
        RawFormat = rawFormat;
    }

    /// <summary>
    /// Null while the telegram could not be parsed or, for mioty, not decrypted.
    /// </summary>
    public IFrame? Frame { get; set; }

    IFrame IDataFrame.Frame { get => Frame!; set => Frame = value; }

    public DateTime Timestamp { get; }
    public int? RSSI { get; }
    public double? SNR { get; }
    public double? EqSNR { get; }
    public Subpackets? Subpackets { get; }

    /// <summary>
    /// EUI of the mioty device whose network key decrypted the frame.
    /// </summary>
    public string? LongAddress { get; set; }

    public Meter? Meter { get; set; }

    public FrameFormat FrameFormat { get; }
    public MbusMode MbusMode { get; }
    public FrameFormat RawFormat { get; }
    public string RawFormatDescription => RawFormat.ToString();
    public int Length => _raw.Length;
    public ICollection<LinkAddress> Links { get; } = [];
    public IList<Exception> ParseExceptions { get; } = [];

    /// <summary>
    /// A copy, so the caller cannot change the stored bytes.
    /// </summary>
    public byte[] GetRawFrame() => (byte[])_raw.Clone();
}
