using MeterBus;
using MeterBus.Exceptions;

namespace EN13757Sniffer.Tests;

public class LinkLayerTests
{
    static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

    // L C M(2) ID(4) V T: manufacturer KAM, ID 12345678, version 1, water meter
    internal static byte[] Telegram(params byte[] apl) => [(byte)(9 + apl.Length), 0x44, 0x2D, 0x2C, 0x78, 0x56, 0x34, 0x12, 0x01, 0x07, .. apl];

    internal static byte[] Crc(byte[] block) => [.. block, (byte)(CRC13757.Calculate(block) >> 8), (byte)CRC13757.Calculate(block)];

    internal static byte[] FormatA(byte[] t) => [.. Crc(t[..10]), .. t[10..].Chunk(16).SelectMany(Crc)];

    [Fact]
    public void FormatAErrors()
    {
        var a = FormatA(Telegram(0x7A, 1, 0, 0, 0, 0x04, 0x13, 0x10, 0x27, 0, 0));
        a[^1] ^= 1;
        var frame = MeterBus.Wireless.Parser.ParseFrameA(a, Now);
        Assert.IsType<BadCrcException>(Assert.Single(frame.Errors));
        Assert.Equal("KAM", frame.Manufacturer);
        Assert.Equal(12345678, frame.Serial);
        Assert.Null(frame.ControlInformation);

        Assert.Throws<UnfinishedFrameException>(() => MeterBus.Wireless.Parser.ParseFrameA(a[..^3], Now));
        Assert.Throws<UnfinishedFrameException>(() => MeterBus.Wireless.Parser.ParseNoCRC(a[..9], Now));
        var unknownCi = MeterBus.Wireless.Parser.ParseNoCRC(Telegram(0x55, 1, 2), Now);
        Assert.IsType<UnimplementedFeatureException>(Assert.Single(unknownCi.Errors));
    }

    [Fact]
    public void WiredErrors()
    {
        byte[] frame = [0x68, 3, 3, 0x68, 0x08, 0x01, 0x72, 0x7B, 0x16];
        frame[^2] ^= 1;
        Assert.IsType<BadCrcException>(Assert.Single(MeterBus.Wired.Parser.Parse(frame, Now).Errors));
        Assert.Throws<UnfinishedFrameException>(() => MeterBus.Wired.Parser.Parse(frame[..^2], Now));
        Assert.Equal(MilaTix.PayloadPluginBase.DataTypes.FrameType.Ack, MeterBus.Wired.Parser.Parse([0xE5], Now).Control);
    }
}
