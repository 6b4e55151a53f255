namespace EN13757SnifferWindows;

/// <summary>
/// How a hand-entered frame is read. The entry dialog lists the values in this order, and
/// guessing is the default.
/// </summary>
public enum FrameDataType
{
    WirelessGuessFormat = 0,
    WirelessFormatA,
    WirelessFormatB,
    WirelessFormatC,
    WirelessNoCrc,
    Wired,
    MiotyPLMLI
}
