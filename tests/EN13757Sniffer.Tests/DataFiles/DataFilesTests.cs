/*
 * Checks the readers that turn stored telegram files and gateway messages into ITelegram objects:
 * semicolon- or comma-separated rows, Elvaco rows of wired M-Bus bytes, and Lobaro JSON. Each test
 * checks the raw bytes, time stamp, RSSI and the header fields read from the telegram.
 */
using DataConverters;
using DataFiles;
using MilaTix.PayloadPluginBase.DataTypes;

namespace EN13757Sniffer.Tests;

public class DataFilesTests
{
    /// <summary>
    /// Writes the text to a temporary file, reads it with CsvRawReader and deletes the file
    /// whatever happens.
    /// </summary>
    private static IEnumerable<ITelegram> ReadCsv(string text)
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, text);
            return new CsvRawReader().ReadFile(file);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void CsvRawReaderReadsTelegramRows()
    {
        var telegrams = ReadCsv("No;Time;RSSI;Telegram\n"
            + "1;2024-05-01 12:30:00;-71;1E442D2C7856341201077A\n"
            + "2;2024-05-01 12:30:16;-80;0B4493157856341202077A\n").ToList();

        Assert.Equal(2, telegrams.Count);
        Assert.Equal(new DateTime(2024, 5, 1, 12, 30, 0), telegrams[0].Timestamp);
        Assert.Equal(-71, telegrams[0].RSSI);
        Assert.Equal("1E442D2C7856341201077A", telegrams[0].GetRawData().Encode16());
        // The second row's telegram gives no frame format and no address, while the row itself is
        // still read.
        Assert.Equal(FrameFormat.Unknown, telegrams[1].FrameFormat);
        Assert.Null(telegrams[1].Address);
    }

    [Fact]
    public void CsvRawReaderRejectsMalformedRow()
    {
        // The third row's hex "1E4" has an odd digit count. The error arrives wrapped twice, and
        // the innermost message names the row's line.
        var e = Assert.Throws<DataFileReadException>(() => ReadCsv("Time,Telegram\n2024-05-01 12:30:00,1E44\n2024-05-01 12:31:00,1E4\n"));
        Assert.Contains("line 3", e.InnerException!.InnerException!.Message);
    }

    [Fact]
    public void ElvacoRawReaderRebuildsWiredFrames()
    {
        var input = new MemoryStream("1;3102;2024-05-01 12:30:00;x;08 01 72 78563412 2D2C 01 07 00 00 00 00\n"u8.ToArray());

        var t = Assert.Single(new ElvacoRawReader().ReadFrom(input).ToList());

        // The reader adds the long-frame envelope. L = 0x0F counts the 15 data bytes. The checksum
        // is their byte sum mod 256: 0x7B + 0x78 + 0x56 + 0x34 + 0x12 + 0x2D + 0x2C + 0x01 + 0x07
        // = 0x1F0, giving F0.
        Assert.Equal("68 0F 0F 68 08 01 72 78 56 34 12 2D 2C 01 07 00 00 00 00 F0 16", t.GetRawData().Encode16(true));
        Assert.Equal(FrameFormat.Wired, t.FrameFormat);
        Assert.Equal(new DateTime(2024, 5, 1, 12, 30, 0), t.Timestamp);
        Assert.Null(t.RSSI);
        Assert.Equal("KAM", t.Manufacturer);
        Assert.Equal("12345678", t.Address);
        Assert.Equal(1, t.DeviceVersion);
        Assert.Equal(7, t.DeviceType);
    }

    [Fact]
    public void LobaroMessageParserMakesTelegram()
    {
        var t = LobaroMessageParser.ParseSensorDataJson("""
            {"gwImei":"861234050012345","rssi":-67,"time":1714566600000,
             "mbus":{"RawWithCrc":"AA1E442D2C7856341201077A","FrameFormat":"B"}}
            """)!;

        // The raw data leaves out the leading AA byte that RawWithCrc carries.
        Assert.Equal("1E442D2C7856341201077A", t.GetRawData().Encode16());
        Assert.Equal(FrameFormat.FormatB, t.FrameFormat);
        // The time is in milliseconds since the Unix epoch and comes out as UTC.
        Assert.Equal(new DateTime(2024, 5, 1, 12, 30, 0, DateTimeKind.Utc), t.Timestamp);
        Assert.Equal(-67, t.RSSI);
        Assert.Equal("861234050012345", t.ExtraData["GatewayImei"]);
        Assert.Equal("KAM", t.Manufacturer);
        Assert.Equal("12345678", t.Address);
        Assert.Equal(1, t.DeviceVersion);
        Assert.Equal(7, t.DeviceType);
    }
}
