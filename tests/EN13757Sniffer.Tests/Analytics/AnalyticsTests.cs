/*
 * Feeds hand-built wireless M-Bus telegrams through the analysis and export code and checks what
 * comes out. Decode builds each telegram from a manufacturer code, version, device type, transport
 * header and record bytes, and parses it with a fixed reception time. Most tests then run
 * MainAnalyzer.FullAnalysis, which fills in descriptions, time stamps, error flags and
 * manufacturer-specific readings. They then assert on the frame's fields and error flags, or on
 * the grouped and raw rows that MeasurementsExtractor and MoMTelegramToWrite produce.
 */
using System.Globalization;
using BasicAnalytics;
using MeterBus;
using MilaTix.PayloadPluginBase.DataTypes;

namespace EN13757Sniffer.Tests;

public class AnalyticsTests
{
    /// <summary>
    /// The reception time passed to the parser; the raw export prints it as the "created" column
    /// (03/10/2026 13:00:00).
    /// </summary>
    private static readonly DateTime Received = new(2026, 3, 10, 13, 0, 0);

    // wM-Bus telegram without CRCs: L C M(2) ID(4) V T, then CI (+ TPL header) and the records
    private static Frame Decode(string man, byte version, byte device, string tpl, string records)
    {
        // Packs the three letters five bits each, with 'A' = 1. For "ABC": ((1 << 5 | 2) << 5) | 3
        // = 1091 = 0x0443.
        var m = man.Aggregate(0, (a, c) => (a << 5) | (c - 64));
        // The manufacturer goes in low byte first (0x0443 gives 43 04), the ID bytes 78563412 read
        // as 12345678, and spaces are stripped so callers can group bytes freely.
        var body = Convert.FromHexString($"44{m & 0xFF:X2}{m >> 8:X2}78563412{version:X2}{device:X2}{tpl}{records}".Replace(" ", ""));
        // Prepends the length byte (L), which counts every byte after itself, then parses without
        // CRC checks.
        return MeterBus.Wireless.Parser.ParseNoCRC([(byte)body.Length, .. body], Received);
    }

    // storage 0: date and time 2026-03-10 12:30, volume 12345.678 m3; storage 1: volume 11110.123 m3, date 2026-02-28;
    // error flags 0x0102 with a manufacturer part (VIFE 0x7F): EF1 "Battery low", then manufacturer bit 0
    private const string WaterRecords = "04 6D 1E 0C 4A 33  0C 13 78 56 34 12  4C 13 23 01 11 11  42 6C 5C 32  02 FD 97 7F 02 01";

    private static Frame AnalysedWaterMeter()
    {
        // The header 7A 2A 04 0000 gives access number 0x2A = 42 and status 0x04, which the raw
        // export shows and which yields the "Power low" status flag.
        var frame = Decode("ABC", 1, 7, "7A 2A 04 0000", WaterRecords);
        MainAnalyzer.FullAnalysis(frame);
        return frame;
    }

    [Fact]
    public void FullAnalysisNamesDeviceDatesValuesAndFlagsErrors()
    {
        var frame = AnalysedWaterMeter();

        Assert.Equal("Water meter", frame.DeviceDescription);
        var volumes = frame.Fields.Where(f => f.Description == "Volume").Select(f => (f.IsCurrentValue, f.IsDueDate, f.TimeStamp));
        // The storage-0 volume is the current value, stamped with the date-time record. The
        // storage-1 volume is a due-date value, stamped with the storage-1 date.
        Assert.Equal([(true, false, new DateTime(2026, 3, 10, 12, 30, 0)), (false, true, new DateTime(2026, 2, 28))], volumes);
        // Status-byte flags are listed before those decoded from the error-flags record.
        Assert.Equal(
            [("Power low", ErrorSource.Status, ErrorFlagCategory.PowerLow),
             ("Battery low", ErrorSource.ErrorFlagsField, ErrorFlagCategory.PowerLow),
             ("Manufacturer specific status flag 4", ErrorSource.ErrorFlagsField, ErrorFlagCategory.Other)],
            frame.ErrorFlags.Select(f => (f.Message, f.Source, f.Category)));
    }

    [Fact]
    public void FullAnalysisWithoutStatusByteStillDecodesErrorFlags()
    {
        // CI 0x78 carries no transport header and so no status byte. The single 8-bit error-flags
        // record (VIF FD, VIFE 17) must still be decoded.
        var frame = Decode("ABC", 1, 7, "78", "01 FD 17 01");

        MainAnalyzer.FullAnalysis(frame);

        Assert.Equal("Manufacturer specific status flag 4", Assert.Single(frame.ErrorFlags).Message);
    }

    [Fact]
    public void ReadingsExportGivesGroupedAndRawRows()
    {
        // Fixes the date format (MM/dd/yyyy) and the '.' decimal separator that the expected rows
        // rely on.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var frame = AnalysedWaterMeter();
        // Arguments 7, "cellar" and -70 show up as serial-number, device-position and rf-level in
        // the raw row. Each extracted telegram gives a header line and a data line.
        string[] Rows(MoMResultType type) => MeasurementsExtractor.ExtractMeasurements(frame, Received, 7, "cellar", -70, type)
            .Select(fot => new MoMTelegramToWrite(fot, type)).SelectMany(m => new[] { m.Header, m.Datastring }).ToArray();

        // Grouped mode writes one row pair per time stamp: storage 0 with the volume and the error
        // flags 0x0102 = 258, then storage 1 at its due date.
        Assert.Equal(
            ["#device-identification;created;Volume,m3,instantaneous,0,0,0;Error flags,,instantaneous,0,0,0",
             $"{frame.Address};03/10/2026 12:30:00;12345.678;258",
             "#device-identification;created;Volume,m3,instantaneous,0,0,0",
             $"{frame.Address};02/28/2026 00:00:00;11110.123"],
            Rows(MoMResultType.Grouped));
        // Raw mode writes a single row holding every field, with value-data-count 5 for the five
        // records.
        Assert.Equal(
            ["#serial-number;device-position;device-identification;created;value-data-count;manufacturer;version;device-type;access-number;status;rf-level,dBm"
             + ";Date and time,,instantaneous,0,0,0;Volume,m3,instantaneous,0,0,0;Volume,m3,instantaneous,0,0,1;Date,,instantaneous,0,0,1;Error flags,,instantaneous,0,0,0",
             "7;cellar;12345678;03/10/2026 13:00:00;5;ABC;1;Water meter;42;4;-70;03/10/2026 12:30:00;12345.678;11110.123;02/28/2026 00:00:00;258"],
            Rows(MoMResultType.Raw));
    }

    [Fact]
    public void ReadingsExportWritesEightBitAndUnsigned64BitIntegers()
    {
        // heat cost allocator: 8-bit units, 12-digit fabrication number
        var frame = Decode("ABC", 1, 8, "7A 01 00 0000", "01 6E 05  0E 78 56 34 12 90 78 56");

        // Without FullAnalysis, the 8-bit units value 5 and the 12-digit BCD number (bytes 56 34
        // 12 90 78 56, reversed to 567890123456) must still be exported.
        var row = Assert.Single(MeasurementsExtractor.ExtractMeasurements(frame, Received, 7, "", null, MoMResultType.Raw));

        Assert.EndsWith(";5;567890123456", new MoMTelegramToWrite(row, MoMResultType.Raw).Datastring);
    }

    [Fact]
    public void KamReplacerScalesAndRenamesManufacturerRecords()
    {
        // volume 1.000 m3 (multiplier 0.001), VIF 0xFF 0x07 counter 10, VIF 0xFF 0x16 value 5
        var frame = Decode("KAM", 0x1B, 0x16, "7A 01 00 0000", "04 13 E8 03 00 00  04 FF 07 0A 00 00 00  04 FF 16 05 00 00 00");

        MainAnalyzer.FullAnalysis(frame);

        // The manufacturer records are renamed, and the first one's value is printed to three
        // decimals.
        Assert.Equal(
            [("Volume", "1.000"), ("Flow volume temperature product sum", "1.000"), ("Module type / config number", "5")],
            frame.Fields.Select(f => (f.Description, f.InvariantValueString)));
    }

    // the last record as the analysis leaves it: 8-bit and 48-bit breaker remote control, 11th repeater serial,
    // heat cost allocator with an invalid storage-0 date analysed without a time zone
    [Theory]
    [InlineData("ABC", 1, 0x20, "01 FD 1F 01", "Breaker internal control state", "on")]
    [InlineData("ABC", 1, 0x20, "06 FD 1F 02 00 00 00 00 00", "Breaker internal control state", "turning on")]
    [InlineData("LAS", 0x0B, 0x32, "0C 78 01 00 00 00  0C 78 02 00 00 00  0C 78 03 00 00 00  0C 78 04 00 00 00  0C 78 05 00 00 00  0C 78 06 00 00 00"
        + "  0C 78 07 00 00 00  0C 78 08 00 00 00  0C 78 09 00 00 00  0C 78 10 00 00 00  0C 78 11 00 00 00", "Serial of 11th retransmitting repeater", "11")]
    [InlineData("EFE", 1, 8, "02 6C FF FF  0B 6E 01 00 00", "Units for H.C.A.", "1")]
    public void ManufacturerRecordsReadAsTheirDevicesMeanThem(string man, int version, int device, string records, string description, string value)
    {
        var frame = Decode(man, (byte)version, (byte)device, "7A 01 00 0000", records);

        MainAnalyzer.FullAnalysis(frame);

        // Only the last decoded field is checked, as the attribute comment above describes.
        Assert.Equal((description, value), (frame.Fields[^1].Description, frame.Fields[^1].InvariantValueString));
    }

    [Fact]
    public void BmtStatusHandlerReplacesGenericStatusFlags()
    {
        // status 0x24: low power and the first manufacturer bit (magnetic fraud)
        var frame = Decode("BMT", 0x13, 7, "7A 01 24 0000", "0C 13 78 56 34 12");

        // The BMT version and device type select the manufacturer's status handler.
        MainAnalyzer.FullAnalysis(frame);

        // The manufacturer-specific flag comes first, and each flag's severity is asserted as the
        // handler sets it.
        Assert.Equal(
            [("Magnetic fraud attempt", ErrorSource.ManufacturerSpecific, ErrorFlagSeverity.Information),
             ("Power low", ErrorSource.Status, ErrorFlagSeverity.Error),
             ("Permanent error", ErrorSource.Status, ErrorFlagSeverity.Information)],
            frame.ErrorFlags.Select(f => (f.Message, f.Source, f.Severity)));
    }

    // compact profile of two 16-bit elements 10 and 20, one day apart, under a volume of 100 m3 read 2026-03-10 12:30 CET
    [Theory]
    [InlineData(0x72, 90, 70)]   // increments: base - value
    [InlineData(0xB2, 110, 130)] // decrements: base + value
    [InlineData(0xF2, 110, 130)] // signed difference: base + value
    public void CompactProfileValuesAndTimesFollowTheLastReading(int spacingControl, int first, int second)
    {
        // VIF 96 with VIFE 1F marks a compact profile: LVAR 06, then spacing control, spacing
        // value 01, and the elements 0x000A = 10 and 0x0014 = 20. It is preceded by a 16-bit
        // volume of 0x64 = 100.
        var frame = Decode("ABC", 1, 7, "7A 01 00 0000", $"04 6D 1E 0C 4A 33  02 16 64 00  0D 96 1F 06 {spacingControl:X2} 01 0A 00 14 00");

        // With the zone, the 12:30 local reading on 2026-03-10 becomes 11:30 UTC. Each element
        // steps back one day: 03-09 and 03-08 at 11:30. For increments the values are 100 − 10 =
        // 90, then 90 − 20 = 70.
        MainAnalyzer.FullAnalysis(frame, "Europe/Berlin");

        var profile = frame.Fields.OfType<Field<decimal>>().Where(f => f.IsCompactProfile);
        Assert.Equal(
            [((decimal)first, new DateTime(2026, 3, 9, 11, 30, 0), 1), (second, new DateTime(2026, 3, 8, 11, 30, 0), 1)],
            profile.Select(f => (f.Value, f.TimeStamp!.Value, f.ValueExtensions.Count)));
    }
}
