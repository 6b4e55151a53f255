/*
 * Defines the telegram document that device readings are serialized into as XML in a fixed
 * namespace and as JSON through Newtonsoft. A DeviceTelegram holds addresses, source data, field
 * items and error entries. Optional members follow the XmlSerializer convention where a paired
 * bool property named with a Specified suffix decides whether the value is written. Default-valued
 * attributes and constructor defaults keep unset flags and zero indices out of the output.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace MeterBus.Exporters.Schema;

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd", IsNullable = false)]
public class DeviceTelegram
{
    public string ParserVersion { get; set; }

    /// <summary>
    /// Derived from ParserVersion, so a null version leaves the element out of the XML without
    /// anything else having to set this flag.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public bool ParserVersionSpecified
    {
        get => ParserVersion != null;
    }

    public string ApiVersion { get; set; }

    [XmlIgnore, JsonIgnore]
    public bool ApiVersionSpecified
    {
        get => ApiVersion != null;
    }

    public System.DateTime ReceptionTimestamp { get; set; }

    /// <summary>
    /// Unlike the version flags, this one is settable and false by default, so ReceptionTimestamp
    /// is written only after a caller sets this to true.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    [Newtonsoft.Json.JsonIgnoreAttribute()]
    public bool ReceptionTimestampSpecified { get; set; }

    public AddressType LinkLayerAddress { get; set; }

    public AddressType DeviceAddress { get; set; }

    public MetaDataType SourceData { get; set; }

    public int FormatSignature { get; set; }

    public DeviceTelegramTransportData TransportData { get; set; }

    public DeviceTelegramParseErrors ParseErrors { get; set; }

    /// <summary>
    /// Each array entry is written as a FieldData element inside the FieldItems wrapper; null
    /// entries are not written as nil elements.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItemAttribute("FieldData", IsNullable = false)]
    public FieldDataType[] FieldItems { get; set; }

    [System.Xml.Serialization.XmlArrayItemAttribute("Error", IsNullable = false)]
    public ErrorMessageType[] ErrorFlags { get; set; }
}

[System.SerializableAttribute]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public class AddressType
{
    /// <summary>
    /// Setting NonUnique to its declared default means the attribute is omitted from XML, and the
    /// Ignore handling drops it from JSON, unless a caller sets it to true.
    /// </summary>
    public AddressType()
    {
        NonUnique = false;
    }
    public string Manufacturer { get; set; }

    public string IdentificationNumber { get; set; }

    public byte DeviceType { get; set; }

    /// <summary>
    /// DeviceType and Version are bytes, so 0 is a real value; these flags are the only way to tell
    /// an unset value from 0.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    [Newtonsoft.Json.JsonIgnoreAttribute()]
    public bool DeviceTypeSpecified { get; set; }

    public byte Version { get; set; }

    [System.Xml.Serialization.XmlIgnoreAttribute()]
    [Newtonsoft.Json.JsonIgnoreAttribute()]
    public bool VersionSpecified { get; set; }
    public string DeviceDescription { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    [DefaultValueAttribute(false)]
    [Newtonsoft.Json.JsonPropertyAttribute(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool NonUnique { get; set; }
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
public class ErrorMessageType
{
    public string Message { get; set; }

    public string Explanation { get; set; }

    public ErrorMessageTypeSource Source { get; set; }

    /// <summary>
    /// Left out of XML only; JSON output still includes Category.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public ErrorMessageTypeCategory Category { get; set; }
}

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
[System.Xml.Serialization.XmlRootAttribute("FieldData", Namespace = "http://ns.milatix.dk/2020/02/DeviceTelegram.xsd")]
[JsonConverter(typeof(FieldConverter))]

public class FieldDataType
{
    /// <summary>
    /// These assignments match the DefaultValue attributes, so a new field item writes no SubUnit,
    /// Storage, Tariff or flag attributes until one of them is changed.
    /// </summary>
    public FieldDataType()
    {
        SubUnit = 0;
        Storage = 0;
        Tariff = 0;
        IsCurrentValue = false;
        IsDueDate = false;
    }

    public string Description { get; set; }

    [DefaultValueAttribute(0)]
    public int SubUnit { get; set; }

    [DefaultValueAttribute(0)]
    public long Storage { get; set; }

    [DefaultValueAttribute(0)]
    public int Tariff { get; set; }

    public System.DateTime TimeStamp { get; set; }

    /// <summary>
    /// TimeStamp is emitted only when a caller sets this to true; a new item therefore has no
    /// timestamp in the output.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    [Newtonsoft.Json.JsonIgnoreAttribute()]
    public bool TimeStampSpecified { get; set; }

    public FieldDataTypeFunction Function { get; set; }

    public FieldValue Value { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute("isCurrentValue")]
    [DefaultValueAttribute(false)]
    public bool IsCurrentValue { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute("isDueDate")]
    [DefaultValueAttribute(false)]
    public bool IsDueDate { get; set; }
}
