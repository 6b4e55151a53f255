/*
 * Builds exportable views of one decoded M-Bus telegram. ReportBuilderFor lets through only
 * DataFrames whose Frame is a MeterBus.Frame and wraps each one in a TelegramReportBuilder. The
 * builder maps the frame and the DataFrame's reception data once into the export schema's
 * DeviceTelegram. The XML and JSON properties serialise that object, while the Markdown report
 * reads partly from it and partly from the frame. Every output is computed on first access and
 * then cached, so later changes to the DataFrame do not show in it.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using EN13757SnifferWindows.Models;
using MeterBus.Exporters.Schema;
using MilaTix.PayloadPluginBase.DataTypes;
using Newtonsoft.Json;

namespace EN13757SnifferWindows.Services;

internal static class ReportBuilderFactory
{
    /// <summary>
    /// Reports are built for M-Bus frames only; any other frame throws NotSupportedException.
    /// </summary>
    public static TelegramReportBuilder ReportBuilderFor(DataFrame frame)
    {
        // A DataFrame whose parse failed has a null Frame, which also fails this test and throws.
        // The builder depends on this check when it dereferences Frame with the null-forgiving
        // operator.
        if (frame.Frame is not MeterBus.Frame)
            throw new NotSupportedException("Reports are built for M-Bus frames only");

        return new TelegramReportBuilder(frame);
    }
}

/// <summary>
/// XML, JSON and Markdown views of one telegram, each built from the export schema on first use.
/// </summary>
internal sealed class TelegramReportBuilder
{
    private readonly DataFrame _frame;
    private DeviceTelegram? _telegram;
    private string? _xml;
    private string? _json;
    private string? _markdown;

    public TelegramReportBuilder(DataFrame frame)
    {
        _frame = frame;
    }

    /// <summary>
    /// Shared by Xml, Json and MarkdownReport, so the mapping runs at most once per builder.
    /// </summary>
    private DeviceTelegram Telegram => _telegram ??= BuildTelegram();

    public string Xml
    {
        get
        {
            if (_xml is null)
            {
                // StringWriter reports UTF-16, so the XML declaration names utf-16 whatever
                // encoding the text is later saved in.
                using var text = new StringWriter(CultureInfo.InvariantCulture);
                // Disposing the XmlWriter flushes it, so the text is read only after this inner
                // block has closed.
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
                {
                    new XmlSerializer(typeof(DeviceTelegram)).Serialize(writer, Telegram);
                }
                _xml = text.ToString();
            }
            return _xml;
        }
    }

    /// <summary>
    /// Serialises the same cached DeviceTelegram as the XML, with indentation.
    /// </summary>
    public string Json => _json ??= JsonConvert.SerializeObject(Telegram, Newtonsoft.Json.Formatting.Indented);

    public string MarkdownReport => _markdown ??= BuildMarkdown();

    private DeviceTelegram BuildTelegram()
    {
        // Non-null because ReportBuilderFor checked the frame.
        IFrame f = _frame.Frame!;
        // Each nullable source value pairs with a Specified flag: a null Version becomes 0 with
        // VersionSpecified false. Enum values are carried over by name, so a name the schema enum
        // lacks makes Enum.Parse throw. Serial 1234 becomes "00001234", and with no serial the
        // frame's Address string is used. ParseErrors joins the frame's own errors with the
        // exceptions the DataFrame collected. RawFrame is the hex of a copy of the received bytes.
        return new DeviceTelegram
        {
            ReceptionTimestamp = _frame.Timestamp,
            ReceptionTimestampSpecified = true,
            FormatSignature = f.FormatSignature ?? 0,
            ErrorFlags = [.. f.ErrorFlags.Select(e => new ErrorMessageType
            {
                Message = e.Message,
                Explanation = e.Explanation,
                Source = Enum.Parse<ErrorMessageTypeSource>(e.Source.ToString()),
                Category = Enum.Parse<ErrorMessageTypeCategory>(e.Category.ToString())
            })],
            DeviceAddress = new AddressType
            {
                Manufacturer = f.Manufacturer,
                IdentificationNumber = f.Serial?.ToString("D8", CultureInfo.InvariantCulture) ?? f.Address,
                DeviceType = (byte)(f.Device ?? 0),
                DeviceTypeSpecified = f.Device is not null,
                Version = (byte)(f.Version ?? 0),
                VersionSpecified = f.Version is not null,
                DeviceDescription = f.DeviceDescription,
                NonUnique = !f.UniqueAddress
            },
            LinkLayerAddress = f.Radio is not { } r ? null : new AddressType
            {
                Manufacturer = r.Manufacturer,
                IdentificationNumber = r.Serial.ToString("D8", CultureInfo.InvariantCulture),
                DeviceType = (byte)r.Device,
                DeviceTypeSpecified = true,
                Version = (byte)r.Version,
                VersionSpecified = true,
                NonUnique = !r.UniqueAddress
            },
            FieldItems = [.. f.Fields.Select(x => new FieldDataType
            {
                Description = x.Description,
                SubUnit = x.SubUnit,
                Storage = x.Storage,
                Tariff = x.Tariff,
                TimeStamp = x.TimeStamp ?? default,
                TimeStampSpecified = x.TimeStamp is not null,
                Function = Enum.Parse<FieldDataTypeFunction>(x.Function.ToString()),
                Value = new FieldValue { Value = x.InvariantValueString, Unit = x.Unit },
                IsCurrentValue = x.IsCurrentValue,
                IsDueDate = x.IsDueDate
            })],
            ParseErrors = new DeviceTelegramParseErrors
            {
                Error = [.. f.Errors.Concat(_frame.ParseExceptions).Select(e => e.Message)]
            },
            SourceData = new MetaDataType
            {
                RSSI = _frame.RSSI ?? 0,
                RSSISpecified = _frame.RSSI is not null,
                SNR = _frame.SNR ?? 0,
                SNRSpecified = _frame.SNR is not null,
                RawFormat = _frame.RawFormatDescription,
                MbusMode = _frame.MbusMode.ToString(),
                RawFrame = Convert.ToHexString(_frame.GetRawFrame())
            },
            TransportData = f.TransportData is not { } t ? null : new DeviceTelegramTransportData
            {
                Repeated = t.Repeated,
                RepeatedAccess = t.RepeatedAccess,
                Synchronized = t.Synchronized,
                BiDirectional = t.BiDirectional
            }
        };
    }

    private string BuildMarkdown()
    {
        IFrame f = _frame.Frame!;
        // The heading and the address row use the same padded identification number as the XML and
        // JSON exports.
        var address = Telegram.DeviceAddress;
        var md = new StringBuilder();
        md.AppendLine(CultureInfo.InvariantCulture, $"# Telegram {address.Manufacturer} {address.IdentificationNumber}");
        md.AppendLine();
        md.AppendLine("| | |");
        md.AppendLine("|---|---|");
        md.AppendLine(CultureInfo.InvariantCulture, $"| Address | {address.Manufacturer} {address.IdentificationNumber} |");
        // A null device type or version prints as empty text inside the parentheses.
        md.AppendLine(CultureInfo.InvariantCulture, $"| Device | {f.DeviceDescription} (type {f.Device:X2}, version {f.Version:X2}) |");
        md.AppendLine(CultureInfo.InvariantCulture, $"| Encryption mode | {f.EncryptionMode} |");
        // Printed as four hex digits, so 0x1A2B gives "1A2B". A null signature prints as empty
        // text.
        md.AppendLine(CultureInfo.InvariantCulture, $"| Format signature | {f.FormatSignature:X4} |");
        md.AppendLine();
        md.AppendLine("## Fields");
        md.AppendLine();
        md.AppendLine("| Description | Value | Unit | Function | Storage | Tariff | Subunit |");
        md.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var x in f.Fields)
        {
            // Uses the invariant value string, so decimal separators do not depend on the user's
            // culture.
            md.AppendLine(CultureInfo.InvariantCulture,
                $"| {x.Description} | {x.InvariantValueString} | {x.Unit} | {x.Function} | {x.Storage} | {x.Tariff} | {x.SubUnit} |");
        }
        md.AppendLine();
        md.AppendLine("## Error flags");
        md.AppendLine();
        foreach (var e in f.ErrorFlags)
        {
            // Only the frame's error flags are listed here. Parse errors appear only in the XML
            // and JSON views.
            md.AppendLine(CultureInfo.InvariantCulture, $"- {e.Message}: {e.Explanation}");
        }
        return md.ToString();
    }
}
