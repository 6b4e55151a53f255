/*
 * Checks how the DeviceTelegram schema classes serialize to XML with XmlSerializer and to JSON
 * with Json.NET. Telegram builds one sample in which some optional values carry their Specified
 * flag and others, such as SNR, don't. Each test can then check which elements and properties
 * appear. The XML test also deserializes the output and compares values, while the JSON test
 * checks property names and their order.
 */
using System.Xml.Linq;
using System.Xml.Serialization;
using MeterBus.Exporters.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EN13757Sniffer.Tests;

public class SchemaTests
{
    /// <summary>
    /// Every element is written in this namespace, so each lookup must include it.
    /// </summary>
    private static readonly XNamespace Ns = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd";

    private static DeviceTelegram Telegram() => new()
    {
        ReceptionTimestamp = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc),
        ReceptionTimestampSpecified = true,
        LinkLayerAddress = new AddressType { Manufacturer = "KAM", IdentificationNumber = "12345678", DeviceType = 4, DeviceTypeSpecified = true },
        SourceData = new MetaDataType { RSSI = -70, RSSISpecified = true, SNR = 1.5, RawFormat = "FormatA", MbusMode = "ModeT1", RawFrame = "2E44" },
        TransportData = new DeviceTelegramTransportData { Synchronized = true },
        ParseErrors = new DeviceTelegramParseErrors { Error = ["bad CRC"] },
        FieldItems =
        [
            new FieldDataType { Description = "Energy", Storage = 1, TimeStamp = new DateTime(2024, 4, 30), TimeStampSpecified = true, IsDueDate = true, Value = new FieldValue { Value = "12.5", Unit = "kWh" } },
            new FieldDataType { Description = "Volume", Function = FieldDataTypeFunction.Maximum, Value = new FieldValue { Value = "3", Unit = "m3" } },
        ],
        ErrorFlags = [new ErrorMessageType { Message = "Leak", Source = ErrorMessageTypeSource.Status, Category = ErrorMessageTypeCategory.Leakage }],
    };

    [Fact]
    public void WritesXmlHonouringSpecifiedFlags()
    {
        var serializer = new XmlSerializer(typeof(DeviceTelegram));
        var text = new StringWriter();
        serializer.Serialize(text, Telegram());
        var root = XDocument.Parse(text.ToString()).Root!;

        // ParserVersion is never set, so it is absent.
        Assert.Null(root.Element(Ns + "ParserVersion"));
        Assert.Equal("-70", root.Element(Ns + "SourceData")!.Element(Ns + "RSSI")!.Value);
        // SNR has a value but no SNRSpecified flag, so it is dropped.
        Assert.Null(root.Element(Ns + "SourceData")!.Element(Ns + "SNR"));
        Assert.Equal("bad CRC", root.Element(Ns + "ParseErrors")!.Element(Ns + "Error")!.Value);
        var fields = root.Element(Ns + "FieldItems")!.Elements(Ns + "FieldData").ToList();
        // Elements follow the class order; isDueDate becomes an attribute of FieldData, and Unit
        // an attribute of Value.
        Assert.Equal(["Description", "Storage", "TimeStamp", "Function", "Value"], fields[0].Elements().Select(e => e.Name.LocalName));
        Assert.Equal("true", fields[0].Attribute("isDueDate")!.Value);
        Assert.Equal(["Description", "Function", "Value"], fields[1].Elements().Select(e => e.Name.LocalName));
        // The second field sets no Storage, TimeStamp or IsDueDate, so none of them is written.
        Assert.Empty(fields[1].Attributes());
        Assert.Equal(("m3", "3"), (fields[1].Element(Ns + "Value")!.Attribute("Unit")!.Value, fields[1].Element(Ns + "Value")!.Value));

        var back = (DeviceTelegram)serializer.Deserialize(new StringReader(text.ToString()))!;
        // Storage reads back as a long.
        Assert.Equal(("kWh", "12.5", 1L), (back.FieldItems[0].Value.Unit, back.FieldItems[0].Value.Value, back.FieldItems[0].Storage));
        Assert.Equal(ErrorMessageTypeSource.Status, back.ErrorFlags[0].Source);
    }

    [Fact]
    public void WritesJsonHonouringSpecifiedFlagsAndFieldOmissions()
    {
        var json = JObject.Parse(JsonConvert.SerializeObject(Telegram()));

        Assert.False(json.ContainsKey("ParserVersion"));
        Assert.True(json.ContainsKey("ReceptionTimestamp"));
        // JSON also drops SNR, and the Specified flags themselves are not written as properties.
        Assert.Equal(["RSSI", "RawFormat", "MbusMode", "RawFrame"], ((JObject)json["SourceData"]!).Properties().Select(p => p.Name));
        Assert.Equal(["Manufacturer", "IdentificationNumber", "DeviceType", "DeviceDescription"], ((JObject)json["LinkLayerAddress"]!).Properties().Select(p => p.Name));
        var fields = (JArray)json["FieldItems"]!;
        // In JSON, Unit and isDueDate sit at the same level as Value, unlike the nested XML.
        Assert.Equal(["Description", "Storage", "TimeStamp", "Function", "Value", "Unit", "isDueDate"], ((JObject)fields[0]).Properties().Select(p => p.Name));
        // Unset Storage, TimeStamp and isDueDate are omitted, and Function is written as its name.
        Assert.Equal(JObject.Parse("""{"Description":"Volume","Function":"Maximum","Value":"3","Unit":"m3"}"""), fields[1]);
    }
}
