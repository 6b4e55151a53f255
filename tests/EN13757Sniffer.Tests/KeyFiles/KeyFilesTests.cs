/*
 * Checks each key-file reader (CSV, IST, encrypted KEM and XLSX) on files built in memory. Helpers
 * build the formats: a zip for KEM and XLSX, an AES-CBC encrypted key list inside KEM, and a
 * minimal workbook whose cells are either numeric values or inline strings. Each reader is filled
 * by ReadStream and then exposes Keys. The KEM reader needs Decrypt with the password before Keys
 * is filled.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using KeyFiles;

namespace EN13757Sniffer.Tests;

public class KeyFilesTests
{
    private static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    private static MemoryStream Zip(params (string Name, string Content)[] entries)
    {
        // leaveOpen is true, so disposing the archive writes the central directory while the
        // stream stays open. Position is then reset for reading.
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in entries)
            {
                // Each entry stream is disposed before the next entry is created, because a
                // ZipArchive in Create mode allows only one open entry at a time.
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(content);
            }
        }
        ms.Position = 0;
        return ms;
    }

    // KEM: a zip holding a .kem XML whose CipherValue is the key list, AES-CBC with key = IV = password bytes
    private static MemoryStream Kem(string password, string meters)
    {
        // The password's UTF-8 bytes are copied into a 16-byte array and used as both key and IV.
        // A password longer than 16 bytes would make CopyTo throw.
        var key = new byte[16];
        Encoding.UTF8.GetBytes(password).CopyTo(key, 0);
        using var aes = Aes.Create();
        aes.Key = key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(meters), key);
        // InsertLineBreaks wraps the base64 text, so the reader has to accept line breaks inside
        // CipherValue.
        return Zip(("keys.KEM", $"<EncryptedData><CipherData><CipherValue>{Convert.ToBase64String(cipher, Base64FormattingOptions.InsertLineBreaks)}</CipherValue></CipherData></EncryptedData>"));
    }

    private static MemoryStream Xlsx(string rows) => Zip(
        ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>"),
        ("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Keys\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
        ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
        ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>{rows}</sheetData></worksheet>"));

    private static string Row(int r, string b, string c) =>
        $"<row r=\"{r}\">{Cell("B", r, b)}{Cell("C", r, c)}</row>";

    /// <summary>
    /// Text that parses as a number becomes a value cell. Anything else, such as the hex key or
    /// "FF", becomes an inline string.
    /// </summary>
    private static string Cell(string col, int r, string v) => double.TryParse(v, out _)
        ? $"<c r=\"{col}{r}\"><v>{v}</v></c>"
        : $"<c r=\"{col}{r}\" t=\"inlineStr\"><is><t>{v}</t></is></c>";

    private const string Key = "000102030405060708090A0B0C0D0E0F";

    [Fact]
    public void CsvKeysWithAndWithoutHeader()
    {
        var csv = new CsvKeysReader();
        // The header names the columns. Version "1B" is read as hex (0x1B), and Type "07" as 7.
        csv.ReadStream(Text($"Serial;Manufacturer;Version;Type;Key\n12345678;ABC;1B;07;{Key}\n"));
        var k = Assert.Single(csv.Keys);
        Assert.Equal(("ABC", 12345678, 0x1B, 7, Key), (k.Manufacturer, k.Serial, k.Version, k.Device, k.HexKey));

        // without a header the address may carry the manufacturer, and every further field is a key
        csv = new CsvKeysReader();
        // The leading empty line means there is no header. The address packs the 8-digit serial
        // with a trailing three-letter manufacturer, and K1 and K2 each become a separate entry
        // for the same meter.
        csv.ReadStream(Text("\n12345678ABCDKAM;K1;K2\n"));
        Assert.Equal(["K1", "K2"], csv.Keys.Select(m => m.HexKey));
        Assert.All(csv.Keys, m => Assert.Equal(("KAM", 12345678), (m.Manufacturer, m.Serial)));
    }

    [Fact]
    public void CsvRowWithoutManufacturerOrWithBadAddressThrows()
    {
        // The header has no manufacturer column and the reader has no default manufacturer. The
        // error text starts with the line it names.
        var e = Assert.Throws<KeyFileReadException>(() => new CsvKeysReader().ReadStream(Text($"Serial;Key\n\n12345678;{Key}")));
        Assert.StartsWith("Error on line 2:", e.Message);
        // Even with a default manufacturer, an address holding a non-digit is rejected.
        Assert.Throws<KeyFileReadException>(() => new CsvKeysReader("ABC").ReadStream(Text($"1234X678;{Key}")));
    }

    [Fact]
    public void IstKeys()
    {
        var ist = new IstFileReader();
        // The first field's last eight digits are the serial. The dashes in the key are removed.
        ist.ReadStream(Text("0123412345678;00-01-02-03-04-05-06-07-08-09-0A-0B-0C-0D-0E-0F\n"));
        var k = Assert.Single(ist.Keys);
        Assert.Equal(("IST", 12345678, Key), (k.Manufacturer, k.Serial, k.HexKey));
        // A line not in the IST layout throws NotImplementedException instead of a key-file error.
        Assert.Throws<NotImplementedException>(() => new IstFileReader().ReadStream(Text($"12345678;{Key}")));
    }

    [Fact]
    public void KemKeysWithAndWithoutPassword()
    {
        var kem = new KemFileReader();
        // Schema 3.0 stores the key base64-encoded. MeterNo is carried through to the entry.
        kem.ReadStream(Kem("secret", $"<MetersInOrder schemaVersion=\"3.0\"><Meter><SerialNo>12345678</SerialNo><VendorId>KAM</VendorId><EncKeys><DEK>{Convert.ToBase64String(Convert.FromHexString(Key))}</DEK></EncKeys><MeterNo>M1</MeterNo></Meter></MetersInOrder>"));
        Assert.True(kem.Decrypt("secret"));
        var k = Assert.Single(kem.Keys);
        Assert.Equal(("KAM", 12345678, Key, "M1"), (k.Manufacturer, k.Serial, k.HexKey, k.MeterNo));

        // schema before 3.0 holds the key as hex text
        kem = new KemFileReader();
        kem.ReadStream(Kem("", $"<MetersInOrder schemaVersion=\"2.0\"><Meter><SerialNo>1</SerialNo><EncKeys><DEK>{Key}</DEK></EncKeys></Meter><Meter><SerialNo>2</SerialNo></Meter></MetersInOrder>"));
        Assert.True(kem.Decrypt(""));
        // Each Meter element gives an entry. The second meter has no EncKeys and so gets a null
        // key.
        Assert.Equal([(1, Key), (2, null)], kem.Keys.Select(m => (m.Serial, m.HexKey)));
    }

    [Fact]
    public void KemWrongPasswordFails()
    {
        var kem = new KemFileReader();
        kem.ReadStream(Kem("secret", "<MetersInOrder schemaVersion=\"3.0\"><Meter><SerialNo>1</SerialNo></Meter></MetersInOrder>"));
        // With a wrong password Decrypt returns false and Keys stays empty.
        Assert.False(kem.Decrypt("wrong"));
        Assert.Empty(kem.Keys);
    }

    [Fact]
    public void XlsxKeys()
    {
        // Makes the legacy code-page encodings, which .NET does not load by default, available to
        // the workbook reader.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var xls = new XlsKeysReader("ABC");
        // Row 1 is empty, row 2 is the header and row 3 is the data. Row 4 has only a C cell and
        // no serial, and yields no entry, so there is exactly one key.
        xls.ReadStream(Xlsx("<row r=\"1\"/>" + Row(2, "Serial number", "Encryption key") + Row(3, "12345678", Key) + $"<row r=\"4\">{Cell("C", 4, "FF")}</row>"));
        var k = Assert.Single(xls.Keys);
        Assert.Equal(("ABC", 12345678, Key), (k.Manufacturer, k.Serial, k.HexKey));

        // A sheet whose only row reads "Serial number" and "Key" is rejected as a bad key file.
        Assert.Throws<BadKeyFileException>(() => new XlsKeysReader("ABC").ReadStream(Xlsx(Row(1, "Serial number", "Key"))));
    }
}
