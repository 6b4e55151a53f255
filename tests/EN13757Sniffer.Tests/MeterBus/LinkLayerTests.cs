/*
 * Checks the wired and wireless M-Bus link layers with telegrams built in the test. The class also
 * holds helpers the other test classes import: Now, Telegram and Volumes. FormatA, FormatB and
 * FormatC wrap one CRC-free telegram in three framings, so one test can confirm each parser yields
 * the same frame. Error cases flip a bit or cut bytes and expect either a recorded error or a
 * thrown exception. The last test decodes a compact frame against a separate format frame.
 */
using MeterBus;
using MeterBus.APL;
using MeterBus.Exceptions;
using MilaTix.PayloadPluginBase.DataTypes;

namespace EN13757Sniffer.Tests;

public class LinkLayerTests
{
    /// <summary>
    /// The fixed reception time passed to every parse, so results don't depend on the clock.
    /// </summary>
    internal static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

    // L C M(2) ID(4) V T: manufacturer KAM, ID 12345678, version 1, water meter
    internal static byte[] Telegram(params byte[] apl) => [(byte)(9 + apl.Length), 0x44, 0x2D, 0x2C, 0x78, 0x56, 0x34, 0x12, 0x01, 0x07, .. apl];

    // Volume records (DIF 04, VIF 13: litres) of 1, 2, ... litres
    internal static byte[] Volumes(int count) => [.. Enumerable.Range(1, count).SelectMany(i => new byte[] { 0x04, 0x13, (byte)i, 0, 0, 0 })];

    /// <summary>
    /// Appends the block's CRC with the high byte first; both FormatA and FormatB use it.
    /// </summary>
    internal static byte[] Crc(byte[] block) => [.. block, (byte)(CRC13757.Calculate(block) >> 8), (byte)CRC13757.Calculate(block)];

    /// <summary>
    /// Format A puts a CRC after the first 10 bytes (L to T) and after each 16-byte chunk of the
    /// rest. For a 146-byte telegram the 136 remaining bytes become 8 full chunks plus one of 8.
    /// </summary>
    static byte[] FormatA(byte[] t) => [.. Crc(t[..10]), .. t[10..].Chunk(16).SelectMany(Crc)];

    static byte[] FormatB(byte[] t)
    {
        // L must count the CRC bytes: 2 up to 126 bytes, 4 above. Since t's own L is t.Length − 1,
        // adding 1 or 3 gives the new total. For example, 146 bytes give L = 149, split into 126
        // bytes plus 20 bytes, each with its CRC.
        byte[] l = [(byte)(t.Length + (t.Length > 126 ? 3 : 1)), .. t[1..]];
        return t.Length > 126 ? [.. Crc(l[..126]), .. Crc(l[126..])] : Crc(l);
    }

    /// <summary>
    /// The mode C CRC over the whole telegram is appended with its BitConverter bytes reversed,
    /// which gives big-endian order on a little-endian machine.
    /// </summary>
    static byte[] FormatC(byte[] t) => [.. t, .. BitConverter.GetBytes(CRCModeC.Calculate(t)).Reverse()];

    [Fact]
    public void WirelessFormatsDecodeTheSameTelegram()
    {
        // 22 records make the telegram 146 bytes, enough for Format B's second block and for
        // several Format A chunks.
        var t = Telegram([0x7A, 0x2A, 0x00, 0x00, 0x00, .. Volumes(22)]);
        Frame[] frames = [MeterBus.Wireless.Parser.ParseFrameA(FormatA(t), Now), MeterBus.Wireless.Parser.ParseFrameB(FormatB(t), Now),
            MeterBus.Wireless.Parser.ParseNoCRC(t, Now), MeterBus.Wireless.Parser.ParseFrameC(FormatC(t), Now)];
        Assert.All(frames, f =>
        {
            Assert.Empty(f.Errors);
            Assert.Equal(("KAM", 12345678, "12345678", 1, 7), (f.Manufacturer, f.Serial, f.Address, f.Version, f.Device));
            Assert.Equal((FrameType.SendNoReply, 0x2A, EncryptionMode.Unencrypted), (f.Control, f.Acc, f.EncryptionMode));
            Assert.True(f.Decoded);
            Assert.Equal(22, f.Fields.Count);
            // The last record holds 22 litres, read as 0.022.
            Assert.Equal(0.022m, Assert.IsType<Field<decimal>>(f.Fields[21]).Value);
        });
    }

    [Fact]
    public void FormatAErrors()
    {
        // A 20-byte telegram, so the CI byte sits in the only data block. Flipping its last CRC
        // byte must give exactly one BadCrcException.
        var a = FormatA(Telegram(0x7A, 1, 0, 0, 0, 0x04, 0x13, 0x10, 0x27, 0, 0));
        a[^1] ^= 1;
        var frame = MeterBus.Wireless.Parser.ParseFrameA(a, Now);
        Assert.IsType<BadCrcException>(Assert.Single(frame.Errors));
        Assert.Equal("KAM", frame.Manufacturer);
        Assert.Equal(12345678, frame.Serial);
        // The header block still gives manufacturer and serial, but nothing from the bad block is
        // taken.
        Assert.Null(frame.ControlInformation);

        // Dropping three bytes cuts into the data block, and nine bytes are one short of the
        // header; both must throw.
        Assert.Throws<UnfinishedFrameException>(() => MeterBus.Wireless.Parser.ParseFrameA(a[..^3], Now));
        Assert.Throws<UnfinishedFrameException>(() => MeterBus.Wireless.Parser.ParseNoCRC(a[..9], Now));
        // An unknown CI byte is recorded as an error, not thrown.
        var unknownCi = MeterBus.Wireless.Parser.ParseNoCRC(Telegram(0x55, 1, 2), Now);
        Assert.IsType<UnimplementedFeatureException>(Assert.Single(unknownCi.Errors));
    }

    [Fact]
    public void WiredLongFrame()
    {
        // In the wired header the ID comes before the manufacturer, the reverse of the wireless
        // link layer.
        byte[] body = [0x08, 0x05, 0x72, 0x78, 0x56, 0x34, 0x12, 0x2D, 0x2C, 0x01, 0x07, 0x2A, 0x00, 0x00, 0x00, .. Volumes(2)];
        // 0x68, the length twice, 0x68, body, the body's byte sum truncated to one byte as
        // checksum, then 0x16.
        byte[] frame = [0x68, (byte)body.Length, (byte)body.Length, 0x68, .. body, (byte)body.Sum(b => b), 0x16];
        var parsed = MeterBus.Wired.Parser.Parse(frame, Now);
        Assert.Empty(parsed.Errors);
        Assert.Equal((FrameType.ResponseUserData, "KAM", 12345678, (IRadioModule?)null), (parsed.Control, parsed.Manufacturer, parsed.Serial, parsed.Radio));
        Assert.Equal(0.002m, Assert.IsType<Field<decimal>>(parsed.Fields[1]).Value);

        // A flipped checksum gives BadCrcException, cutting checksum and stop throws, and a lone
        // 0xE5 parses as Ack.
        frame[^2] ^= 1;
        Assert.IsType<BadCrcException>(Assert.Single(MeterBus.Wired.Parser.Parse(frame, Now).Errors));
        Assert.Throws<UnfinishedFrameException>(() => MeterBus.Wired.Parser.Parse(frame[..^2], Now));
        Assert.Equal(FrameType.Ack, MeterBus.Wired.Parser.Parse([0xE5], Now).Control);
    }

    [Fact]
    public void CompactFrameDecodesAgainstItsFormat()
    {
        byte[] format = [0x04, 0x13, 0x04, 0x13];
        int signature = CRC13757.Calculate(format);
        // The format frame carries the signature low byte first, then the format bytes; the parser
        // must expose both.
        var formatFrame = MeterBus.Wireless.Parser.ParseNoCRC(Telegram([0x69, 4, (byte)signature, (byte)(signature >> 8), .. format]), Now);
        Assert.Equal(signature, formatFrame.FormatSignature);
        Assert.Equal(format, formatFrame.GetFormatFrame().ToArray());
        // A full frame with the same record headers must give the same signature.
        Assert.Equal(signature, MeterBus.Wireless.Parser.ParseNoCRC(Telegram([0x78, .. Volumes(2)]), Now).FormatSignature);

        int fullCrc = CRC13757.Calculate(Volumes(2));
        // Signature and the CRC of the full record data, then the two values without their DIF/VIF
        // headers.
        byte[] compact = [0x79, (byte)signature, (byte)(signature >> 8), (byte)fullCrc, (byte)(fullCrc >> 8), 1, 0, 0, 0, 2, 0, 0, 0];
        var frame = MeterBus.Wireless.Parser.ParseNoCRC(Telegram(compact), Now);
        Assert.False(frame.Decoded);
        // A one-record format doesn't match; the call still returns true but records a
        // BadCrcException.
        Assert.True(CompactFrameHelper.ParseCompactFrameData(frame, [0x04, 0x13]));
        Assert.IsType<BadCrcException>(Assert.Single(frame.Errors));
        Assert.True(CompactFrameHelper.ParseCompactFrameData(frame, formatFrame.GetFormatFrame().Span));
        Assert.True(frame.Decoded);
        Assert.Equal(0.002m, Assert.IsType<Field<decimal>>(frame.Fields[1]).Value);
        // Dropping the last value byte leaves too few bytes for the format.
        var shortValues = MeterBus.Wireless.Parser.ParseNoCRC(Telegram(compact[..^1]), Now);
        CompactFrameHelper.ParseCompactFrameData(shortValues, format);
        Assert.IsType<BadDataForCompactLoadProfileException>(Assert.Single(shortValues.Errors));
        Assert.Contains("CompactFrameHelper.ParseCompactFrameData(parsed, Base.Decode16(\"04130413\"))", TestBuilder.BuildValidationTest(frame, FrameFormat.NoCRC, Telegram(compact), Now));
    }
}
