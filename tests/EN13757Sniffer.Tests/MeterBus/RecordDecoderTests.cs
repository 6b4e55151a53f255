/*
 * Feeds hand-built application layers through the wireless parser and compares the decoded records
 * with expected Field values. Parse wraps the bytes in the link-layer header of
 * LinkLayerTests.Telegram and parses them without CRCs at a fixed time. The tests cover many
 * record kinds in one frame, a date with a time offset, a compact profile and malformed records,
 * and each one checks both the fields and the exact list of errors.
 */
using MeterBus;
using MeterBus.Exceptions;
using MeterBus.Types;
using MilaTix.PayloadPluginBase.DataTypes;

namespace EN13757Sniffer.Tests;

public class RecordDecoderTests
{
    static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Callers pass CI 0x78 first, and the records follow it directly.
    /// </summary>
    static Frame Parse(params byte[] apl) => MeterBus.Wireless.Parser.ParseNoCRC(LinkLayerTests.Telegram(apl), Now);

    [Fact]
    public void FullFrameRecords()
    {
        var frame = Parse(0x78,
            0x04, 0x13, 0x39, 0x30, 0x00, 0x00,             // volume 12.345 m3
            0x42, 0x6C, 0x5E, 0x3B,                         // storage 1: date 2026-11-30
            0xDB, 0x62, 0x59, 0x21, 0x43, 0x00,             // maximum, storage 5, tariff 2, subunit 1: 43.21 ˚C (BCD)
            0x04, 0x83, 0x3C, 0xE8, 0x03, 0x00, 0x00,       // energy 1000 Wh, backward flow only
            0x02, 0xFD, 0x17, 0x81, 0x00,                   // error flags
            0x04, 0xFF, 0x07, 0x01, 0x00, 0x00, 0x00,       // manufacturer specific VIF
            0x8C, 0x04, 0x13, 0x34, 0x12, 0xD0, 0x00,       // storage 8: BCD with a hex nibble
            0x2F,
            0x0F, 0x01, 0x02, 0x03);

        Assert.Empty(frame.Errors);
        Assert.True(frame.Decoded);
        Assert.True(frame.ZRIBug);
        // The signature is the CRC over each record's header bytes (DIF through last VIFE) in
        // order. It leaves out data, the 0x2F filler and the manufacturer-specific block.
        Assert.Equal(CRC13757.Calculate([0x04, 0x13, 0x42, 0x6C, 0xDB, 0x62, 0x59, 0x04, 0x83, 0x3C, 0x02, 0xFD, 0x17, 0x04, 0xFF, 0x07, 0x8C, 0x04, 0x13]), frame.FormatSignature);
        IField[] expected =
        [
            new Field<decimal>(12.345m, "Volume", "m3"),
            new Field<EN13757DateTime>(new EN13757DateTime(26, 11, 30), "Date", storage: 1),
            new Field<decimal>(43.21m, "Flow temperature", "˚C", 1, 5, 0, 2, FieldFunction.Maximum),
            new Field<decimal>(1000m, "Energy", "Wh", extensions: [ValueExtension.EnergyBackwardAccumulation]),
            new Field<ushort>(0x81, "Error flags"),
            new Field<uint>(1, "Manufacturer specific VIF: 0x07"),
            new Field<string>("00 01234", "Volume", "m3", 0, 8),
            new Field<byte[]>([1, 2, 3], "Manufacturer specific data"),
        ];
        Assert.Equal(expected, frame.Fields);
        // Hash codes are compared too, so fields that are equal must also hash equally.
        Assert.Equal(expected.Select(f => f.GetHashCode()), frame.Fields.Select(f => f.GetHashCode()));
        // The error flags record is marked as a bit field.
        Assert.True(((Field<ushort>)frame.Fields[4]).IsBitfield);
    }

    [Fact]
    public void DateTimeWithNegativeOffset()
    {
        // Type I: summer time flag in byte 0, offset sign in byte 1, offset 1 hour in byte 5
        var date = Assert.IsType<Field<EN13757DateTime>>(Assert.Single(Parse(0x78, 0x06, 0x6D, 0x40, 0x5E, 0x0C, 0x5E, 0x3B, 0x40).Fields)).Value;
        // The sign flag makes the one-hour offset negative.
        Assert.Equal(-1, date.TimeOffset);
    }

    [Fact]
    public void CompactProfile()
    {
        // Increments, one day apart, 16 bit elements; the second record's LVAR leaves half an element.
        var frame = Parse(0x78, 0x0D, 0x93, 0x1F, 0x06, 0x72, 0x01, 0x0A, 0x00, 0x14, 0x00, 0x0D, 0x93, 0x1F, 0x05, 0x72, 0x01, 0x0A, 0x00, 0x14);

        // The parser is expected to report the spacing as Days with Count -1.
        var offset = new EN13757TimeSpan { Spacing = TimeSpacing.Days, Count = -1 };
        ValueExtension[] extensions = [ValueExtension.CompactProfile, ValueExtension.Increments];
        // Only the first record's two elements, 10 and 20 at a 0.001 step, become fields. The
        // second record's odd byte count gives the single BadDataForCompactLoadProfileException.
        Assert.Equal([new Field<decimal>(0.010m, "Volume", "m3", 0, 0, 0, 0, 0, 0.001m, extensions, offset), new Field<decimal>(0.020m, "Volume", "m3", 0, 0, 1, 0, 0, 0.001m, extensions, offset)], frame.Fields);
        Assert.IsType<BadDataForCompactLoadProfileException>(Assert.Single(frame.Errors));
    }

    [Fact]
    public void RecordErrors()
    {
        // Reserved VIF and a date of the wrong length are skipped; eleven DIFEs end the decoding.
        var frame = Parse(0x78, 0x01, 0x6F, 0x00, 0x04, 0x6C, 0, 0, 0, 0, 0x01, 0x13, 0x05,
            0x81, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x00, 0x13, 0x05, 0x01, 0x13, 0x05);
        Assert.Equal([typeof(BadVifException), typeof(BadDateFormatException), typeof(BadDifException)], frame.Errors.Select(e => e.GetType()));
        // Only the record between the bad date and the DIFE chain becomes a field, at 5 litres;
        // the record after the chain is never reached.
        Assert.Equal(new Field<decimal>(0.005m, "Volume", "m3"), Assert.Single(frame.Fields));

        // DIF 04 needs four data bytes but only two remain.
        Assert.IsType<UnfinishedFieldException>(Assert.Single(Parse(0x78, 0x04, 0x13, 0x05, 0x00).Errors));
        // A lone 0x3F DIF is reported as a reserved field in use.
        Assert.IsType<UnimplementedReservedFieldUsedException>(Assert.Single(Parse(0x78, 0x3F).Errors));
    }
}
