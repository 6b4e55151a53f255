/*
 * Turns an already parsed Frame into the C# source text of a test method. The generated test
 * parses the frame bytes again and asserts the same header values, fields and error flags.
 * BuildValidationTest writes the text top to bottom into one StringBuilder: hex input and key,
 * shared offset variables, the parser call, decryption steps, the analysis call, then assertions.
 * ConvertType and ConvertValue render each field's type name and value as C# text for the expected
 * Field. Generated variable names (hexData, hexKey, decryptedPayload, offsetN, parsed) are
 * declared in one step and used in later ones, so those steps must stay in step with each other.
 */
using MilaTix.Helpers;
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus.APL;
using MeterBus.Encryption;
using MeterBus.Types;
using MeterBus.Wired;
using MeterBus.Wireless;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MeterBus;

/// <summary>
/// Test builder for creating .NET test cases from parsed frames
/// </summary>
public static class TestBuilder
{
    /// <summary>
    /// Builds a validation test for the frame.
    /// </summary>
    /// <param name="frame">Frame to build test of</param>
    /// <param name="rawFormat">Format of the raw data</param>
    /// <param name="rawData">Raw frame data</param>
    /// <param name="timestamp">Reception timestamp</param>
    /// <returns>cs-formatted variable and test</returns>
    public static string BuildValidationTest(Frame frame, FrameFormat rawFormat, ReadOnlySpan<byte> rawData, DateTime timestamp)
    {
        ArgumentNullException.ThrowIfNull(frame);

        StringBuilder sb = new();
        Dictionary<IPayloadTimeSpan, string> payloadTimeSpanDict = [];

        // Both the display name and the method name come from header values only. Two frames that
        // share manufacturer, version, device and format signature therefore produce the same
        // method name.
        sb.AppendLine(CultureInfo.InvariantCulture, $"[Fact(DisplayName = \"{frame.DeviceDescription} - Format {frame.FormatSignature} - Basic validation\")]");
        sb.AppendLine(CultureInfo.InvariantCulture, $"public void Man{frame.Manufacturer}Ver{frame.VersionHex}Dev{frame.DeviceHex}Fs{frame.FormatSignature}ValidationTest()");
        sb.AppendLine("{");

        // Encrypted frames are rebuilt and encrypted again with a zeroed key, so the test does not contain the original key.
        byte[] cleanRawData = [];
        // This one 16-byte array is passed to BuildEncryptedFrame and also written out as hexKey.
        // The generated test therefore decrypts with exactly the key that cleanRawData was built
        // with.
        byte[] decryptionKey = new byte[16];
        bool manualPreEncryption = false;

        // Unencrypted frames skip the rebuild entirely, so manualPreEncryption stays false and the
        // received bytes are embedded.
        if (frame.EncryptionMode != EncryptionMode.Unencrypted)
        {
            try
            {
                // If BuildEncryptedFrame throws, cleanRawData keeps its empty default and the
                // catch below leaves the flag false.
                cleanRawData = frame.BuildEncryptedFrame(decryptionKey);

                // Sanity check: if lengths differ, fallback
                if (cleanRawData.Length == rawData.Length)
                {
                    // Matching length is the only check made. For example, a 60-byte raw frame
                    // rebuilt to 60 bytes uses the rebuilt bytes, while a rebuild of 62 bytes
                    // falls back to the raw data.
                    manualPreEncryption = true;
                }
            }
            catch (Exception)
            {
                // Fallback to raw data if build/encryption fails
                manualPreEncryption = false;
            }
        }

        if (manualPreEncryption)
        {
            // hexKey is declared in the generated text only on this branch; the later Decrypt line
            // that reads it is guarded by the same flag.
            sb.AppendLine(CultureInfo.InvariantCulture, $"    string hexData = \"{Convert.ToHexString(cleanRawData)}\";");
            sb.AppendLine(CultureInfo.InvariantCulture, $"    string hexKey = \"{Convert.ToHexString(decryptionKey)}\";");
        }
        else
        {
            // These are the received bytes in their wire format, which is why the parser call
            // below is chosen from rawFormat.
            sb.AppendLine(CultureInfo.InvariantCulture, $"    string hexData = \"{Convert.ToHexString(rawData)}\";");

            // Frames that are not decryptable need the decrypted payload written out
            if (!frame.IsDecryptable)
            {
                // The five listed modes take the payload from GetDecryptedPayload, while EllAesCtr
                // takes it from GetUnEncryptedPayload. The hex becomes the decryptedPayload
                // variable that the manual decryption block further down injects.
                switch (frame.EncryptionMode)
                {
                    case EncryptionMode.Mode5:
                    case EncryptionMode.Mode7:
                    case EncryptionMode.Mode9:
                    case EncryptionMode.Mode10:
                    case EncryptionMode.ProprietaryRealData:
                        sb.AppendLine(CultureInfo.InvariantCulture, $"    string decryptedPayload = \"{Convert.ToHexString(frame.GetDecryptedPayload().Span)}\";");
                        break;
                    case EncryptionMode.EllAesCtr:
                        sb.AppendLine(CultureInfo.InvariantCulture, $"    string decryptedPayload = \"{Convert.ToHexString(frame.GetUnEncryptedPayload().Span)}\";");
                        break;
                }
            }
        }

        // The "O" format keeps full tick precision and any offset; the generated code then
        // converts the parsed value to UTC.
        sb.AppendLine(CultureInfo.InvariantCulture, $"    DateTime timestamp = DateTime.Parse(\"{timestamp:O}\", CultureInfo.InvariantCulture).ToUniversalTime();");

        // i is only incremented when a new offset is added, so names are consecutive in order of
        // first appearance. For offsets A, null, A, B the result is A=offset0 and B=offset1, and
        // both A fields share offset0.
        int i = 0;
        // Offsets
        foreach (IField field in frame.Fields)
        {
            if (field.Offset != null && !payloadTimeSpanDict.ContainsKey(field.Offset))
            {
                _ = payloadTimeSpanDict.TryAdd(field.Offset, $"offset{i++}");
            }
        }
        foreach (KeyValuePair<IPayloadTimeSpan, string> payloadTimeSpanKVP in payloadTimeSpanDict)
        {
            // Each distinct offset is declared once before parsing, so every field assertion that
            // has an offset can refer to it by name.
            sb.AppendLine(CultureInfo.InvariantCulture, $"    var {payloadTimeSpanKVP.Value} = new EN13757TimeSpan {{ Count = {payloadTimeSpanKVP.Key.Count}, Spacing = TimeSpacing.{payloadTimeSpanKVP.Key.Spacing} }};");
        }

        // parse data
        sb.AppendLine();

        if (manualPreEncryption)
        {
            // Rebuilt, re-encrypted bytes are always parsed with ParseNoCRC, whatever rawFormat
            // was.
            sb.AppendLine("    Frame parsed = MeterBus.Wireless.Parser.ParseNoCRC(Convert.FromHexString(hexData), timestamp);");
        }
        else
        {
            // Use the parser matching the raw format, ParseNoCRC otherwise
            switch (rawFormat)
            {
                // Each known FrameFormat maps to its own parser entry point; any other value falls
                // to ParseNoCRC.
                case FrameFormat.FormatA:
                    sb.AppendLine("    Frame parsed = MeterBus.Wireless.Parser.ParseFrameA(Convert.FromHexString(hexData), timestamp);");
                    break;
                case FrameFormat.FormatB:
                    sb.AppendLine("    Frame parsed = MeterBus.Wireless.Parser.ParseFrameB(Convert.FromHexString(hexData), timestamp);");
                    break;
                case FrameFormat.FormatC:
                    sb.AppendLine("    Frame parsed = MeterBus.Wireless.Parser.ParseFrameC(Convert.FromHexString(hexData), timestamp);");
                    break;
                case FrameFormat.Wired:
                    sb.AppendLine("    Frame parsed = MeterBus.Wired.Parser.Parse(Convert.FromHexString(hexData), timestamp);");
                    break;
                case FrameFormat.ElvacoLora:
                    sb.AppendLine("    Frame parsed = MeterBus.Wireless.Parser.ParseElvacoLora(Convert.FromHexString(hexData), timestamp);");
                    break;
                case FrameFormat.ElvacoWirelessOverWired:
                    sb.AppendLine("    Frame parsed = MeterBus.Wireless.Parser.ParseElvacoEdge(Convert.FromHexString(hexData), timestamp);");
                    break;
                default:
                    // Fallback
                    sb.AppendLine("    Frame parsed = MeterBus.Wireless.Parser.ParseNoCRC(Convert.FromHexString(hexData), timestamp);");
                    break;
            }
        }

        // Decryption handling
        if (!frame.IsDecryptable)
        {
            // This branch is reached only when the original frame was not decryptable but the
            // rebuild matched in length. The generated test then asserts that Decrypt succeeds
            // with hexKey.
            if (manualPreEncryption)
            {
                // The re-encrypted data can be decrypted with the zeroed key
                sb.AppendLine("    Assert.True(MeterBus.Encryption.Decryptor.Decrypt(parsed, Convert.FromHexString(hexKey)));");
            }
            else if (frame.EncryptionMode == EncryptionMode.EllAesCtr)
            {
                // The EllAesCtr variant also copies the original FrameContent into the parsed
                // frame before HandlePayload runs.
                sb.AppendLine("    // Manual decryption");
                sb.AppendLine("    parsed.IsDecryptable = false;");
                sb.AppendLine("    parsed.SetDecryptedPayload(Convert.FromHexString(decryptedPayload));");
                sb.AppendLine(CultureInfo.InvariantCulture, $"    parsed.FrameContent = ContentType.{frame.FrameContent};");
                sb.AppendLine("    parsed.HandlePayload();");
                sb.AppendLine("    // Manual decryption done");
            }
            else if (frame.EncryptionMode != EncryptionMode.Unencrypted)
            {
                // Other encrypted modes inject the payload without setting FrameContent.
                // Unencrypted frames get no decryption step at all.
                sb.AppendLine("    // Manual decryption");
                sb.AppendLine("    parsed.IsDecryptable = false;");
                sb.AppendLine("    parsed.SetDecryptedPayload(Convert.FromHexString(decryptedPayload));");
                sb.AppendLine("    parsed.HandlePayload();");
                sb.AppendLine("    // Manual decryption done");
            }
        }

        // handle compact frame
        if (frame.FrameContent == ContentType.CompactFrame)
        {
            // The format frame bytes are embedded as hex, and the generated test asserts that
            // ParseCompactFrameData accepts them.
            sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.True(MeterBus.APL.CompactFrameHelper.ParseCompactFrameData(parsed, Base.Decode16(\"{Convert.ToHexString(frame.GetFormatFrame().Span)}\")));");
        }

        // Analysis runs after all decryption and compact-frame steps and before any assertion, so
        // the assertions check the frame state as it stands after analysis.
        sb.AppendLine("    BasicAnalytics.MainAnalyzer.FullAnalysis(parsed);");
        sb.AppendLine();

        // Assert
        sb.AppendLine("    // Assert");
        // D8 zero-pads the serial to eight digits, e.g. 1234 becomes 00001234, which C# reads as a
        // decimal int literal.
        sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.Equal({frame.Serial:D8}, parsed.Serial);");
        sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.Equal(\"{frame.Manufacturer}\", parsed.Manufacturer);");
        // VersionHex and DeviceHex are placed after 0x, and Acc uses X2, so 7 becomes 0x07.
        sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.Equal(0x{frame.VersionHex}, parsed.Version);");
        sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.Equal(0x{frame.DeviceHex}, parsed.Device);");
        sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.Equal(0x{frame.Acc:X2}, parsed.Acc);");
        sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.Equal(\"{frame.DeviceDescription}\", parsed.DeviceDescription);");
        sb.AppendLine(CultureInfo.InvariantCulture, $"    Assert.Equal(EncryptionMode.{frame.EncryptionMode}, parsed.EncryptionMode);");

        // The Decoded state is asserted either way, so a frame that failed to decode still yields
        // a test that pins that result.
        if (frame.Decoded)
        {
            sb.AppendLine("    Assert.True(parsed.Decoded);");
        }
        else
        {
            sb.AppendLine("    Assert.False(parsed.Decoded);");
        }
        sb.AppendLine();

        // Assert.Collection gets one lambda per field in frame order, so both the field count and
        // the field order are checked.
        if (frame.Fields.Any())
        {
            sb.AppendLine("    Assert.Collection(parsed.Fields,");

            bool first = true;
            foreach (IField f in frame.Fields)
            {
                if (!first)
                {
                    sb.AppendLine(",");
                }
                first = false;

                sb.AppendLine("        field =>");
                sb.AppendLine("        {");
                // Unit, offset and extensions are emitted only when present, so the generated
                // constructor call relies on defaults for the absent ones.
                sb.AppendLine(CultureInfo.InvariantCulture, $"            var expected = new Field<{ConvertType(f)}>(");
                sb.AppendLine(CultureInfo.InvariantCulture, $"                description: \"{f.Description}\",");
                sb.AppendLine(CultureInfo.InvariantCulture, $"                value: {ConvertValue(f)},");
                if (f.Unit != null)
                {
                    sb.AppendLine(CultureInfo.InvariantCulture, $"                unit: \"{f.Unit}\",");
                }
                // Function is written as its integer value, not its enum name.
                sb.AppendLine(CultureInfo.InvariantCulture, $"                function: {(int)f.Function},");
                sb.AppendLine(CultureInfo.InvariantCulture, $"                storage: {f.Storage},");
                sb.AppendLine(CultureInfo.InvariantCulture, $"                tariff: {f.Tariff},");
                sb.AppendLine(CultureInfo.InvariantCulture, $"                subUnit: {f.SubUnit},");
                if (f.Offset != null)
                {
                    // This lookup always succeeds, because the loop above added every non-null
                    // Offset to the dictionary.
                    sb.AppendLine(CultureInfo.InvariantCulture, $"                offset: {payloadTimeSpanDict[f.Offset]},");
                }
                if (f.ValueExtensions.Count > 0)
                {
                    // Each extension is written as a ValueExtension enum member inside a
                    // collection expression.
                    sb.AppendLine(CultureInfo.InvariantCulture, $"                extensions: [{string.Join(", ", f.ValueExtensions.Select(ve => "ValueExtension."+ve.ToString()))}],");
                }
                sb.AppendLine(CultureInfo.InvariantCulture, $"                index: {f.Index});");
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(expected, field);");
                // A bool formats as "True" or "False", which turns these lines into Assert.True or
                // Assert.False calls.
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.{f.IsCurrentValue}(field.IsCurrentValue);");
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.{f.IsDueDate}(field.IsDueDate);");
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.{f.IsCompactProfile}(field.IsCompactProfile);");
                if (f.TimeStamp != null)
                {
                    // DateTimeKind has three values and each gets its own branch. The parsed text
                    // is converted to match the original Kind, and the Kind itself is asserted as
                    // well.
                    if (f.TimeStamp.Value.Kind == DateTimeKind.Unspecified)
                    {
                        sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(DateTime.Parse(\"{f.TimeStamp:O}\", CultureInfo.InvariantCulture), field.TimeStamp);");
                        sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(DateTimeKind.Unspecified, field.TimeStamp.Value.Kind);");
                    }
                    else if (f.TimeStamp.Value.Kind == DateTimeKind.Utc)
                    {
                        sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(DateTime.Parse(\"{f.TimeStamp:O}\", CultureInfo.InvariantCulture).ToUniversalTime(), field.TimeStamp);");
                        sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(DateTimeKind.Utc, field.TimeStamp.Value.Kind);");
                    }
                    else if (f.TimeStamp.Value.Kind == DateTimeKind.Local)
                    {
                        sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(DateTime.Parse(\"{f.TimeStamp:O}\", CultureInfo.InvariantCulture).ToLocalTime(), field.TimeStamp);");
                        sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(DateTimeKind.Local, field.TimeStamp.Value.Kind);");
                    }
                }
                sb.Append("        }");
            }
            sb.AppendLine(");");
        }
        else
        {
            sb.AppendLine("    Assert.Empty(parsed.Fields);");
        }
        sb.AppendLine();

        // Error Flags
        if (frame.ErrorFlags.Count > 0)
        {
            // Error flags follow the same comma and brace pattern as fields, comparing message,
            // category, severity and source in order.
            sb.AppendLine("    Assert.Collection(parsed.ErrorFlags,");
            bool firstError = true;
            foreach (ErrorFlag e in frame.ErrorFlags)
            {
                if (!firstError)
                {
                    sb.AppendLine(",");
                }
                firstError = false;
                sb.AppendLine("        flag =>");
                sb.AppendLine("        {");
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(\"{e.Message}\", flag.Message);");
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(ErrorFlagCategory.{e.Category}, flag.Category);");
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(ErrorFlagSeverity.{e.Severity}, flag.Severity);");
                sb.AppendLine(CultureInfo.InvariantCulture, $"            Assert.Equal(ErrorSource.{e.Source}, flag.Source);");
                sb.Append("        }");
            }
            sb.AppendLine(");");
        }
        else
        {
            sb.AppendLine("    Assert.Empty(parsed.ErrorFlags);");
        }

        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>
    /// The runtime type of ValueObject picks a C# keyword for the listed types. Any other type
    /// falls back to its full CLR name, e.g. a long gives "System.Int64".
    /// </summary>
    private static string ConvertType(IField field)
    {
        return field.ValueObject switch
        {
            string _ => "string",
            DateTime _ => "DateTime",
            int _ => "int",
            uint _ => "uint",
            short _ => "short",
            ushort _ => "ushort",
            byte _ => "byte",
            sbyte _ => "sbyte",
            decimal _ => "decimal",
            null => "null",
            _ => field.ValueObject.GetType().ToString(),
        };
    }

    /// <summary>
    /// Strings escape backslashes first, so the backslashes added for quotes and line breaks are
    /// not doubled. Decimals use invariant culture with an m suffix (12.5 gives 12.5m).
    /// EN13757DateTime is rebuilt with the year minus 2000 (2024 gives 24), using the six-, five-
    /// or three-part constructor according to HasSecond and HasTime. Byte arrays go through Base64,
    /// and everything else uses ValueString.
    /// </summary>
    private static string ConvertValue(IField field)
    {
        return field switch
        {
            Field<string> sField => "\"" + sField.Value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"",
            Field<decimal> mField => string.Format(CultureInfo.InvariantCulture, "{0}m", mField.Value),
            Field<EN13757DateTime> dField => dField.Value.HasSecond
                ? $"new EN13757DateTime(0,{dField.Value.Year - 2000},{dField.Value.Month},{dField.Value.Day},{dField.Value.Hour},{dField.Value.Minute},{dField.Value.Second})"
                : dField.Value.HasTime
                    ? $"new EN13757DateTime(0,{dField.Value.Year - 2000},{dField.Value.Month},{dField.Value.Day},{dField.Value.Hour},{dField.Value.Minute})"
                    : $"new EN13757DateTime({dField.Value.Year - 2000},{dField.Value.Month},{dField.Value.Day})",
            Field<byte[]> bField => "Convert.FromBase64String(\"" + Convert.ToBase64String(bField.Value) + "\")",
            _ => field.ValueString,
        };
    }
}
