/*
 * XML- and JSON-serializable types for an exported device telegram, all in the DeviceTelegram.xsd
 * namespace. They cover reception metadata, transport flags, parse errors, error sources and
 * categories, field functions and unit-tagged values. XmlSerializer writes RSSI and SNR only when
 * their Specified flags are true, and both serializers ignore those flags themselves.
 * FieldConverter writes FieldDataType to JSON by hand, leaving out empty or default members so the
 * JSON omits what the XML form omits. It cannot read JSON back.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace MeterBus.Exporters.Schema;

/// <summary>
/// Reception data of the frame. RSSI and SNR are written only when their flags are set.
/// </summary>
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public class MetaDataType
{
    /// <summary>
    /// Under the XmlSerializer Specified convention, this is written only when RSSISpecified is
    /// true, so a real reading of 0 needs the flag set.
    /// </summary>
    public int RSSI { get; set; }

    /// <summary>
    /// Kept out of both XML and JSON; it only decides whether RSSI appears.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    [Newtonsoft.Json.JsonIgnoreAttribute()]
    public bool RSSISpecified { get; set; }

    /// <summary>
    /// Written only when SNRSpecified is true, just as RSSI is.
    /// </summary>
    public double SNR { get; set; }

    [System.Xml.Serialization.XmlIgnoreAttribute()]
    [Newtonsoft.Json.JsonIgnoreAttribute()]
    public bool SNRSpecified { get; set; }

    /// <summary>
    /// A null string is left out of the XML.
    /// </summary>
    public string RawFormat { get; set; }

    public string MbusMode { get; set; }

    public string RawFrame { get; set; }
}

/// <summary>
/// AnonymousType makes XmlSerializer map this class to an element's inline type in the schema
/// rather than to a named schema type.
/// </summary>
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public class DeviceTelegramTransportData
{
    /// <summary>
    /// These are non-nullable bools with no Specified flag, so each is written as true or false.
    /// </summary>
    public bool Repeated { get; set; }

    public bool RepeatedAccess { get; set; }

    public bool Synchronized { get; set; }

    public bool BiDirectional { get; set; }
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public class DeviceTelegramParseErrors
{
    /// <summary>
    /// Each string becomes its own Error element directly inside the parent, with no wrapping array
    /// element.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("Error")]
    public string[] Error { get; set; }
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public enum ErrorMessageTypeSource
{
    /// <summary>
    /// Other is fixed at -1, so Status takes 0 and the members after it take 1 to 4 in order;
    /// XmlSerializer writes the member names, not the numbers.
    /// </summary>
    Other = -1,
    Status,
    ErrorFlagsField,
    ManufacturerSpecific,
    BasicAnalytics,
    ParserError
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public enum ErrorMessageTypeCategory
{
    /// <summary>
    /// Unknown is 0, the value of an unset category.
    /// </summary>
    Unknown,
    Other,
    Tamper,
    HardwareOrSofwareError,
    SensorOutOfRange,
    Dry,
    Overflow,
    Underflow,
    Leakage,
    NoFlow,
    ReverseFlow,
    PowerFault,
    PowerLow,
    ClockOutOfSync,
    NotCalibrated,
    ServiceRequired,
    FlowSensingError,
    LifetimeExceeded,
    FlowBlocked
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public enum FieldDataTypeFunction
{
    /// <summary>
    /// Instantaneous is 0, the default when a field's function is not set.
    /// </summary>
    Instantaneous,
    Maximum,
    Minimum,
    ValueDuringErrorState
}

/// <summary>
/// The invariant value string of a field, with its unit as attribute.
/// </summary>
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public class FieldValue
{
    /// <summary>
    /// Written as a Unit attribute on the value element.
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Unit { get; set; }

    /// <summary>
    /// Written as the element's text content.
    /// </summary>
    [System.Xml.Serialization.XmlTextAttribute()]
    public string Value { get; set; }
}

/// <summary>
/// Writes a FieldDataType to JSON with the same omissions as its XML form.
/// </summary>
public class FieldConverter : JsonConverter
{
    /// <summary>
    /// With CanRead false, JsonSerializer uses its default handling when deserializing and does not
    /// call ReadJson.
    /// </summary>
    public override bool CanRead => false;

    public override bool CanConvert(Type objectType)
    {
        // Matches FieldDataType exactly; subclasses are not picked up by this test.
        return objectType == typeof(FieldDataType);
    }

    /// <summary>
    /// Not reached through JsonSerializer because CanRead is false; a direct call throws.
    /// </summary>
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        var field = (FieldDataType)value!;
        // Property names come from nameof, so they are the C# names and no contract resolver
        // naming policy applies.
        writer.WriteStartObject();
        // A null Description is left out instead of being written as JSON null.
        if (field.Description != null)
        {
            writer.WritePropertyName(nameof(field.Description));
            writer.WriteValue(field.Description);
        }
        // SubUnit, Storage and Tariff are each omitted when zero.
        if (field.SubUnit != 0)
        {
            writer.WritePropertyName(nameof(field.SubUnit));
            writer.WriteValue(field.SubUnit);
        }
        if (field.Storage != 0)
        {
            writer.WritePropertyName(nameof(field.Storage));
            writer.WriteValue(field.Storage);
        }
        if (field.Tariff != 0)
        {
            writer.WritePropertyName(nameof(field.Tariff));
            writer.WriteValue(field.Tariff);
        }
        // TimeStamp is written only when its Specified flag is set, matching the XML form.
        if (field.TimeStampSpecified)
        {
            writer.WritePropertyName(nameof(field.TimeStamp));
            writer.WriteValue(field.TimeStamp);
        }
        // Function is always written, as its enum name (for example "Maximum") rather than its
        // number.
        writer.WritePropertyName(nameof(field.Function));
        writer.WriteValue(field.Function.ToString());
        // The value is flattened: its text goes under "Value" and its unit under a sibling "Unit"
        // property, not a nested object. A null Unit is written as JSON null.
        if (field.Value != null)
        {
            writer.WritePropertyName(nameof(field.Value));
            writer.WriteValue(field.Value.Value);
            writer.WritePropertyName(nameof(field.Value.Unit));
            writer.WriteValue(field.Value.Unit);
        }
        // These flags appear only when true and use lower-case names, unlike the other properties.
        if (field.IsCurrentValue)
        {
            writer.WritePropertyName("isCurrentValue");
            writer.WriteValue(true);
        }
        if (field.IsDueDate)
        {
            writer.WritePropertyName("isDueDate");
            writer.WriteValue(true);
        }
        writer.WriteEndObject();
    }
}
