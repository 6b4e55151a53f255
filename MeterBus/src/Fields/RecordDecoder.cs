/*
 * Decodes EN 13757-3 data records from a frame payload into IField values, and rebuilds full
 * records from compact frames. Decode walks the payload record by record: SkipChain and SkipVib
 * delimit the DIB and VIB, and DataLength sizes the data. DecodeRecord then reads storage, tariff,
 * subunit and function from the DIB, finds the VIF row through SetVif, and applies the orthogonal
 * VIFEs. It passes each value, or each compact-profile element, to Value, which chooses the CLR
 * type from the record's Kind and data coding. ExpandCompact uses the same delimiting helpers to
 * join a format's DIB/VIB bytes with a compact frame's values. The static tables are only read.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;
using MeterBus.Exceptions;
using MeterBus.Types;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.Fields;

/// <summary>
/// EN 13757-3 data record decoder: DIF/DIFE, VIF/VIFE, values, compact profiles and dates.
/// </summary>
internal static class RecordDecoder
{
    /// <summary>
    /// How a VIF's value is typed: Quantity as decimal × multiplier, Duration and Unsigned as
    /// unsigned integers, Bits as unsigned Type D bit fields, Signed as signed integers, Date
    /// through DataDecoders.
    /// </summary>
    private enum Kind { Quantity, Duration, Unsigned, Bits, Signed, Date }

    /// <summary>
    /// A VIF table row for codes First to Last. The multiplier is 10^(code - First + Exponent); for
    /// a Duration the Exponent instead picks the unit of First in TimeUnits.
    /// </summary>
    private readonly record struct Vif(int First, int Last, string Description, string? Unit, int Exponent, Kind Kind);

    /// <summary>
    /// Indexed by code - First + Exponent of a Duration row. For example, Primary 0x22 (On time,
    /// First 0x20, Exponent 0) gives hours, and TableFD 0x29 (First 0x28, Exponent 4) gives years.
    /// </summary>
    private static readonly string[] TimeUnits = ["seconds", "minutes", "hours", "days", "months", "years"];

    // Orthogonal VIFEs 0x20-0x2F: "per time/unit"
    private static readonly string[] PerUnits = ["/s", "/min", "/h", "/d", "/week", "/month", "/a", "/revolution", "/input pulse 0", "/input pulse 1", "/output pulse 0", "/output pulse 1", "/l", "/m3", "/kg", "/K"];

    // Nibbles of BCD digits; 0xD and 0xF are the ' ' and '-' of EN 13757-3 Type A.
    private const string Nibbles = "0123456789ABC E-";

    // Data lengths by DIF data field; -1 is the variable length (0xD) and the special functions (0xF).
    private static readonly int[] Lengths = [0, 1, 2, 3, 4, 4, 6, 8, 0, 1, 2, 3, 4, -1, 6, -1];

    /// <summary>
    /// Looked up by the VIF's low seven bits, so 0x13 and 0x93 share a row; codes with no row, such
    /// as 0x6F, make SetVif throw. Example: 0x13 is Volume with multiplier 10^(0x13 - 0x10 - 6) =
    /// 0.001, so a value of 12345 decodes to 12.345 m3.
    /// </summary>
    private static readonly Vif[] Primary =
    [
        new(0x00, 0x07, "Energy", "Wh", -3, Kind.Quantity),
        new(0x08, 0x0F, "Energy", "J", 0, Kind.Quantity),
        new(0x10, 0x17, "Volume", "m3", -6, Kind.Quantity),
        new(0x18, 0x1F, "Mass", "kg", -3, Kind.Quantity),
        new(0x20, 0x23, "On time", null, 0, Kind.Duration),
        new(0x24, 0x27, "Operating time", null, 0, Kind.Duration),
        new(0x28, 0x2F, "Power", "W", -3, Kind.Quantity),
        new(0x30, 0x37, "Power", "J/h", 0, Kind.Quantity),
        new(0x38, 0x3F, "Volume flow", "m3/h", -6, Kind.Quantity),
        new(0x40, 0x47, "Volume flow", "m3/min", -7, Kind.Quantity),
        new(0x48, 0x4F, "Volume flow", "m3/s", -9, Kind.Quantity),
        new(0x50, 0x57, "Mass flow", "kg/h", -3, Kind.Quantity),
        new(0x58, 0x5B, "Flow temperature", "˚C", -3, Kind.Quantity),
        new(0x5C, 0x5F, "Return temperature", "˚C", -3, Kind.Quantity),
        new(0x60, 0x63, "Temperature difference", "K", -3, Kind.Quantity),
        new(0x64, 0x67, "External temperature", "˚C", -3, Kind.Quantity),
        new(0x68, 0x6B, "Pressure", "bar", -3, Kind.Quantity),
        new(0x6C, 0x6C, "Date", null, 0, Kind.Date),
        new(0x6D, 0x6D, "Date and time", null, 0, Kind.Date),
        new(0x6E, 0x6E, "Units for H.C.A.", null, 0, Kind.Signed),
        new(0x70, 0x73, "Averaging duration", null, 0, Kind.Duration),
        new(0x74, 0x77, "Actuality duration", null, 0, Kind.Duration),
        new(0x78, 0x78, "Fabrication number", null, 0, Kind.Signed),
        new(0x79, 0x79, "Enhanced identification", null, 0, Kind.Signed),
        new(0x7A, 0x7A, "Bus address", null, 0, Kind.Signed),
        new(0x7E, 0x7E, "Any VIF", null, 0, Kind.Signed),
        new(0x7F, 0x7F, "Manufacturer specific field", null, 0, Kind.Unsigned),
    ];

    // Main VIFE code extension table (VIF 0xFD)
    private static readonly Vif[] TableFD =
    [
        new(0x00, 0x03, "Credit", "currency units", -3, Kind.Quantity),
        new(0x04, 0x07, "Debit", "currency units", -3, Kind.Quantity),
        new(0x08, 0x08, "Unique message identification", null, 0, Kind.Signed),
        new(0x09, 0x09, "Device type", null, 0, Kind.Signed),
        new(0x0A, 0x0A, "Manufacturer", null, 0, Kind.Signed),
        new(0x0B, 0x0B, "Parameter set identification", null, 0, Kind.Signed),
        new(0x0C, 0x0C, "Model/Version", null, 0, Kind.Signed),
        new(0x0D, 0x0D, "Hardware version", null, 0, Kind.Signed),
        new(0x0E, 0x0E, "Metrology (firmware) version", null, 0, Kind.Signed),
        new(0x0F, 0x0F, "Other software version", null, 0, Kind.Signed),
        new(0x10, 0x10, "Customer location", null, 0, Kind.Signed),
        new(0x11, 0x11, "Customer", null, 0, Kind.Signed),
        new(0x12, 0x12, "Access code user", null, 0, Kind.Signed),
        new(0x13, 0x13, "Access code operator", null, 0, Kind.Signed),
        new(0x14, 0x14, "Access code system operator", null, 0, Kind.Signed),
        new(0x15, 0x15, "Access code developer", null, 0, Kind.Signed),
        new(0x16, 0x16, "Password", null, 0, Kind.Signed),
        new(0x17, 0x17, "Error flags", null, 0, Kind.Bits),
        new(0x18, 0x18, "Error mask", null, 0, Kind.Bits),
        new(0x19, 0x19, "Security key", null, 0, Kind.Signed),
        new(0x1A, 0x1A, "Digital output", null, 0, Kind.Bits),
        new(0x1B, 0x1B, "Digital input", null, 0, Kind.Bits),
        new(0x1C, 0x1C, "Baud rate", "Baud", 0, Kind.Quantity),
        new(0x1D, 0x1D, "Response delay time", "bittimes", 0, Kind.Quantity),
        new(0x1E, 0x1E, "Retry", null, 0, Kind.Signed),
        new(0x1F, 0x1F, "Remote control", null, 0, Kind.Signed),
        new(0x20, 0x20, "First storage number for cyclic storage", null, 0, Kind.Signed),
        new(0x21, 0x21, "Last storage number for cyclic storage", null, 0, Kind.Signed),
        new(0x22, 0x22, "Size of storage block", null, 0, Kind.Signed),
        new(0x23, 0x23, "Descriptor for tariff and subunit", null, 0, Kind.Signed),
        new(0x24, 0x27, "Storage interval", null, 0, Kind.Duration),
        new(0x28, 0x29, "Storage interval", null, 4, Kind.Duration),
        new(0x2A, 0x2A, "Operator specific data", null, 0, Kind.Signed),
        new(0x2B, 0x2B, "Time point second", null, 0, Kind.Signed),
        new(0x2C, 0x2F, "Duration since last readout", null, 0, Kind.Duration),
        new(0x30, 0x30, "Start of tariff", null, 0, Kind.Date),
        new(0x31, 0x33, "Duration of tariff", null, 1, Kind.Duration),
        new(0x34, 0x37, "Period of tariff", null, 0, Kind.Duration),
        new(0x38, 0x39, "Period of tariff", null, 4, Kind.Duration),
        new(0x3A, 0x3A, "Dimensionless", null, 0, Kind.Signed),
        new(0x3B, 0x3B, "Data container for wireless M-Bus protocol", null, 0, Kind.Signed),
        new(0x3C, 0x3F, "Period of nominal data transmissions", null, 0, Kind.Duration),
        new(0x40, 0x4F, "Electrical potential", "V", -9, Kind.Quantity),
        new(0x50, 0x5F, "Electrical current", "A", -12, Kind.Quantity),
        new(0x60, 0x60, "Reset counter", null, 0, Kind.Signed),
        new(0x61, 0x61, "Cumulation counter", null, 0, Kind.Signed),
        new(0x62, 0x62, "Control signal", null, 0, Kind.Signed),
        new(0x63, 0x63, "Day of week", null, 0, Kind.Signed),
        new(0x64, 0x64, "Week number", null, 0, Kind.Signed),
        new(0x65, 0x65, "Time point of day change", null, 0, Kind.Signed),
        new(0x66, 0x66, "State of parameter activation", null, 0, Kind.Signed),
        new(0x67, 0x67, "Special supplier information", null, 0, Kind.Signed),
        new(0x68, 0x6B, "Duration since last cumulation", null, 2, Kind.Duration),
        new(0x6C, 0x6F, "Operating time battery", null, 2, Kind.Duration),
        new(0x70, 0x70, "Date and time of battery change", null, 0, Kind.Date),
        new(0x71, 0x71, "RF level", "dBm", 0, Kind.Quantity),
        new(0x72, 0x72, "Daylight saving", null, 0, Kind.Signed),
        new(0x73, 0x73, "Listening window management", null, 0, Kind.Signed),
        new(0x74, 0x74, "Remaining battery life time", null, 3, Kind.Duration),
        new(0x75, 0x75, "Number of times the meter was stopped", null, 0, Kind.Signed),
        new(0x76, 0x76, "Data container for manufacturer specific protocol", null, 0, Kind.Signed),
    ];

    // Alternate VIFE code extension table (VIF 0xFB)
    private static readonly Vif[] TableFB =
    [
        new(0x00, 0x01, "Energy", "MWh", -1, Kind.Quantity),
        new(0x08, 0x09, "Energy", "GJ", -1, Kind.Quantity),
        new(0x10, 0x11, "Volume", "m3", 2, Kind.Quantity),
        new(0x18, 0x19, "Mass", "t", 2, Kind.Quantity),
        new(0x1A, 0x1B, "Relative humidity", "%", -1, Kind.Quantity),
        new(0x20, 0x20, "Volume", "feet^3", 0, Kind.Quantity),
        new(0x21, 0x21, "Volume", "feet^3", -1, Kind.Quantity),
        new(0x28, 0x29, "Power", "MW", -1, Kind.Quantity),
        new(0x2A, 0x2A, "Phase U-U", "˚", -1, Kind.Quantity),
        new(0x2B, 0x2B, "Phase U-I", "˚", -1, Kind.Quantity),
        new(0x2C, 0x2F, "Frequency", "Hz", -3, Kind.Quantity),
        new(0x30, 0x31, "Power", "GJ/h", -1, Kind.Quantity),
        new(0x58, 0x5B, "Flow temperature", "˚F", -3, Kind.Quantity),
        new(0x5C, 0x5F, "Return temperature", "˚F", -3, Kind.Quantity),
        new(0x60, 0x63, "Temperature difference", "˚F", -3, Kind.Quantity),
        new(0x64, 0x67, "External temperature", "˚F", -3, Kind.Quantity),
        new(0x70, 0x73, "Cold/warm temperature limit", "˚F", -3, Kind.Quantity),
        new(0x74, 0x77, "Cold/warm temperature limit", "˚C", -3, Kind.Quantity),
        new(0x78, 0x7F, "Cumulative count max power", "W", -3, Kind.Quantity),
    ];

    /// <summary>
    /// What one record's DIB and VIB say; Make builds a field of it.
    /// </summary>
    private sealed class Record
    {
        /// <summary>
        /// Taken from the VIF row or the plain text; Value may later rename "Date and time" to
        /// match the data coding.
        /// </summary>
        public string Description = "";
        /// <summary>
        /// Null when the VIF has no unit. Per-time VIFEs append to it, so a null unit becomes just
        /// the suffix, for example "/h".
        /// </summary>
        public string? Unit;
        /// <summary>
        /// Starts at 1, so kinds for which SetVif sets no multiplier stay unscaled; VIFEs 0x70-0x77
        /// and 0x7D multiply onto it.
        /// </summary>
        public decimal Multiplier = 1;
        /// <summary>
        /// Defaults to Quantity, which plain-text VIFs keep.
        /// </summary>
        public Kind Kind;
        public List<ValueExtension> Extensions = [];
        /// <summary>
        /// A long, because the DIF's one bit plus four bits from each of up to ten DIFEs reach 41
        /// bits.
        /// </summary>
        public long Storage;
        /// <summary>
        /// Index is the element position in a compact profile and 0 for ordinary records; Function
        /// holds DIF bits 4-5.
        /// </summary>
        public int Tariff, SubUnit, Function, Index;
        /// <summary>
        /// Set only for compact profiles, as the time step between elements; null for ordinary
        /// records.
        /// </summary>
        public EN13757TimeSpan? Offset;

        /// <summary>
        /// Extensions is copied at each call, so fields made for successive compact-profile
        /// elements don't share the record's list. Unit and Offset are passed on even when null.
        /// </summary>
        public IField Make<T>(T value) => new Field<T>(value, Description, Unit!, SubUnit, Storage, Index, Tariff, Function, Multiplier, [.. Extensions], Offset!, Kind == Kind.Bits);
    }

    /// <summary>
    /// Decodes the data records of a full frame payload into fields, in telegram order. Record-level problems go to
    /// errors and decoding stops at the first record that cannot be delimited; reserved special DIFs throw
    /// UnimplementedReservedFieldUsedException. dataInfo receives the DIB and VIB bytes of all records (the format
    /// signature input); zriBug tells whether a non-profile "Volume" record at storage 8 was BCD with a nibble above 9.
    /// </summary>
    internal static List<IField> Decode(ReadOnlySpan<byte> payload, DateTime? timestamp, List<Exception> errors, List<byte> dataInfo, out bool zriBug)
    {
        List<IField> fields = [];
        zriBug = false;
        int pos = 0;
        while (pos < payload.Length)
        {
            byte dif = payload[pos];
            if (dif == 0x2F || dif == 0x7F)
            {
                // Filler and global readout request carry no data.
                pos++;
                continue;
            }
            if (dif == 0x0F || dif == 0x1F)
            {
                // Everything after 0x0F or 0x1F is kept as raw bytes in one field and ends the
                // walk, so those bytes are never parsed as records.
                fields.Add(new Field<byte[]>(payload[(pos + 1)..].ToArray(), "Manufacturer specific data"));
                break;
            }
            // Only 0x3F, 0x4F, 0x5F and 0x6F match here. The exception is thrown outside the try
            // blocks, so the whole Decode call fails, not just this record.
            if (dif >= 0x3F && dif <= 0x6F && (dif & 0x0F) == 0x0F)
            {
                throw new UnimplementedReservedFieldUsedException($"Reserved special DIF 0x{dif:X2}");
            }

            int vib, data, end;
            try
            {
                // The special DIFs left here have bit 7 set (0x8F to 0xFF); each is reported as a
                // record error and ends the walk.
                if ((dif & 0x0F) == 0x0F)
                {
                    throw new BadDifException($"Special DIF 0x{dif:X2} with extension");
                }
                // vib, data and end are absolute offsets: the DIB is pos..vib, the VIB is
                // vib..data and the value is data..end.
                vib = SkipChain(payload, pos, false);
                data = SkipVib(payload, vib);
                // For variable-length data the LVAR byte counts in the length; for example, LVAR
                // 0xE3 gives end = data + 4.
                end = data + DataLength(dif & 0x0F, payload[data..]);
                if (end > payload.Length)
                {
                    throw new UnfinishedFieldException("Record ends before its data");
                }
            }
            catch (BaseFieldException e)
            {
                // A record that cannot be delimited leaves no way to find the next DIF, so the
                // walk stops here and keeps the fields found so far.
                errors.Add(e);
                break;
            }

            // Added before DecodeRecord runs, so dataInfo also holds the DIB and VIB of records
            // whose values then fail to decode.
            dataInfo.AddRange(payload[pos..data]);
            try
            {
                // Taken so the zriBug check can tell whether this record added exactly one field;
                // a compact profile adds one field per element.
                int count = fields.Count;
                // A Volume quantity decodes to a string only when its BCD digits fail to parse, as
                // with a hex nibble. Coding 0xD is excluded from the check because text values
                // also come out as strings.
                DecodeRecord(payload[pos..vib], payload[vib..data], payload[data..end], timestamp, fields);
                // The affected device writes hex digits into storage-8 volumes (ZRIBugFieldReplacer).
                zriBug |= fields.Count == count + 1 && fields[count] is Field<string> { Description: "Volume", Storage: 8, IsCompactProfile: false } && (dif & 0x0F) != 0x0D;
            }
            catch (BaseFieldException e)
            {
                // Unlike a delimiting error, a record that fails to decode is skipped by its known
                // length, and the walk goes on with the next record.
                errors.Add(e);
            }
            pos = end;
        }
        return fields;
    }

    /// <summary>
    /// Rebuilds the data records of a full frame from a format (the DIB/VIB sequence of a format frame) and the values
    /// of a compact frame. Throws BadDataForCompactLoadProfileException when the values do not fit the format.
    /// </summary>
    internal static byte[] ExpandCompact(ReadOnlySpan<byte> format, ReadOnlySpan<byte> values)
    {
        var full = new List<byte>();
        // f walks the format and v walks the values, each at its own pace: the format holds only
        // DIB/VIB bytes and the values hold only data bytes.
        int f = 0, v = 0;
        try
        {
            while (f < format.Length)
            {
                byte dif = format[f];
                if (dif == 0x2F || dif == 0x7F)
                {
                    f++;
                    continue;
                }
                if (dif == 0x0F || dif == 0x1F)
                {
                    // Manufacturer data: the rest of the values
                    full.Add(dif);
                    // The format's manufacturer DIF is copied, and all the remaining values follow
                    // it unchecked, so the trailing-filler check below is not reached.
                    full.AddRange(values[v..]);
                    return [.. full];
                }
                // As in Decode, every other special DIF is rejected.
                if ((dif & 0x0F) == 0x0F)
                {
                    throw new BadDifException($"Special DIF 0x{dif:X2} in a format");
                }
                // end is the offset in the format just after this record's DIB and VIB.
                int end = SkipVib(format, SkipChain(format, f, false));
                // A variable-length coding reads its LVAR from the values, not the format.
                // Example: format 0x04 0x13 with values 0x39 0x30 0x00 0x00 produces 0x04 0x13
                // 0x39 0x30 0x00 0x00.
                int length = DataLength(dif & 0x0F, values[v..]);
                if (v + length > values.Length)
                {
                    throw new UnfinishedFieldException("Compact frame ends before the data of its format");
                }
                full.AddRange(format[f..end]);
                full.AddRange(values.Slice(v, length));
                f = end;
                v += length;
            }
        }
        catch (BaseFieldException e)
        {
            // Any delimiting error is rethrown as BadDataForCompactLoadProfileException, with the
            // original as its inner exception.
            throw new BadDataForCompactLoadProfileException(e.Message, e);
        }
        // Only fillers may follow the values of the format.
        if (values[v..].ContainsAnyExcept((byte)0x2F))
        {
            throw new BadDataForCompactLoadProfileException("Compact frame has more data than its format");
        }
        return [.. full];
    }

    /// <summary>
    /// Skips a DIF or VIF and its extensions (bit 7 set: another follows, at most 10); returns the
    /// position after them.
    /// </summary>
    private static int SkipChain(ReadOnlySpan<byte> data, int pos, bool vif)
    {
        // n counts from the DIF or VIF itself, so n reaches 11 only at an eleventh extension; a
        // DIF plus ten DIFEs is the longest chain accepted.
        for (int n = 0; ; n++, pos++)
        {
            // The end check comes first, so a chain cut off by the end of data is reported as
            // unfinished even after ten extensions.
            if (pos >= data.Length)
            {
                throw new UnfinishedFieldException(vif ? "Record ends inside its VIB" : "Record ends inside its DIB");
            }
            if (n > 10)
            {
                throw vif ? new BadVifException("More than 10 VIFEs") : new BadDifException("More than 10 DIFEs");
            }
            // A clear bit 7 ends the chain; for example, 0x84 0x01 at pos returns pos + 2.
            if ((data[pos] & 0x80) == 0)
            {
                return pos + 1;
            }
        }
    }

    /// <summary>
    /// Skips the VIB; a plain-text VIF (0x7C/0xFC) is followed by a length byte and the text, then its VIFEs.
    /// </summary>
    private static int SkipVib(ReadOnlySpan<byte> data, int pos)
    {
        // Any VIF other than 0x7C/0xFC is an ordinary chain; SkipChain reports an empty VIB as
        // unfinished.
        if (pos >= data.Length || (data[pos] & 0x7F) != 0x7C)
        {
            return SkipChain(data, pos, true);
        }
        if (pos + 1 >= data.Length)
        {
            throw new UnfinishedFieldException("Record ends inside its VIB");
        }
        // end lies past the VIF, the length byte and the text. For example, 0xFC 0x03 and three
        // characters put the first VIFE at pos + 5.
        int end = pos + 2 + data[pos + 1];
        // With bit 7 set, VIFEs follow the text, and SkipChain needs at least one more byte at
        // end.
        if ((data[pos] & 0x80) != 0)
        {
            return SkipChain(data, end, true);
        }
        // 0x7C has no VIFEs, so the VIB ends right after the text, which must lie inside data.
        return end <= data.Length ? end : throw new UnfinishedFieldException("Record ends inside its VIB");
    }

    /// <summary>
    /// Length of a record's data, with the LVAR byte of variable-length data.
    /// </summary>
    private static int DataLength(int coding, ReadOnlySpan<byte> data)
    {
        // Fixed codings return straight from Lengths. The LVAR byte is read only for 0xD, since
        // 0xF is rejected by every caller in this class before this point.
        if (Lengths[coding] >= 0)
        {
            return Lengths[coding];
        }
        if (data.IsEmpty)
        {
            throw new UnfinishedFieldException("Record ends before its LVAR");
        }
        // The 1 + counts the LVAR byte itself. Examples: 0x05 is 5 text bytes (6 in all); 0xC4 and
        // 0xD4 are 4 BCD bytes; 0xE2 is 2 binary bytes; 0xF1 is 4 × (0xF1 - 0xEC) = 20 bytes, 21
        // in all. 0xCA-0xCF, 0xDA-0xDF and 0xF7-0xFF throw.
        return 1 + data[0] switch
        {
            < 0xC0 => data[0],
            < 0xCA => data[0] - 0xC0,
            >= 0xD0 and < 0xDA => data[0] - 0xD0,
            >= 0xE0 and < 0xF0 => data[0] - 0xE0,
            >= 0xF0 and < 0xF5 => 4 * (data[0] - 0xEC),
            0xF5 => 48,
            0xF6 => 64,
            _ => throw new UnimplementedFieldFeatureException($"Reserved LVAR 0x{data[0]:X2}"),
        };
    }

    /// <summary>
    /// Reads the DIB and VIB of one record and adds its field (or the fields of its compact profile).
    /// </summary>
    private static void DecodeRecord(ReadOnlySpan<byte> dib, ReadOnlySpan<byte> vib, ReadOnlySpan<byte> data, DateTime? timestamp, List<IField> fields)
    {
        // DIF bits 4-5 are the function and bit 6 is the lowest storage bit; the low nibble (the
        // coding) is read further down.
        var rec = new Record { Function = (dib[0] >> 4) & 0x03, Storage = (dib[0] >> 6) & 0x01 };
        // Each DIFE i adds four storage bits at 4i-3, two tariff bits at 2i-2 and one subunit bit
        // at i-1. Example: DIF 0x44 followed by DIFE 0x01 gives storage 1 | 1 << 1 = 3, tariff 0
        // and subunit 0.
        for (int i = 1; i < dib.Length; i++)
        {
            rec.Storage |= (long)(dib[i] & 0x0F) << (4 * i - 3);
            rec.Tariff |= ((dib[i] >> 4) & 0x03) << (2 * i - 2);
            rec.SubUnit |= ((dib[i] >> 6) & 0x01) << (i - 1);
        }

        int next = 1;
        bool manufacturer = false;
        // vib[1] is always present in the cases below. For 0xFB, 0xFD and 0xFF, bit 7 made
        // SkipChain take another byte; for 0xFC and 0x7C, SkipVib required the length byte.
        switch (vib[0])
        {
            case 0xFB:
            case 0xFD:
                // The second byte's low seven bits index the extension table; the text names both
                // bytes for the reserved-VIF message.
                SetVif(rec, vib[0] == 0xFB ? TableFB : TableFD, vib[1] & 0x7F, $"0x{vib[0]:X2} 0x{vib[1]:X2}");
                // Orthogonal VIFEs begin after the table code.
                next = 2;
                break;
            case 0x7C:
            case 0xFC:
                // Plain-text VIF, sent last character first: a unit given as text, so a quantity
                var text = vib.Slice(2, vib[1]).ToArray();
                Array.Reverse(text);
                rec.Description = Encoding.ASCII.GetString(text);
                // Skips the VIF, the length byte and the text; any VIFEs after the text go through
                // the loop below, with Unit null and Multiplier 1.
                next = 2 + vib[1];
                break;
            case 0xFF:
                rec.Description = $"Manufacturer specific VIF: 0x{vib[1]:X2}";
                rec.Kind = Kind.Unsigned;
                next = 2;
                // From here on, every VIFE is recorded as 0x100 + its code instead of being
                // interpreted.
                manufacturer = true;
                break;
            default:
                // Only the low seven bits pick the row; bit 7 only signals that VIFEs follow.
                SetVif(rec, Primary, vib[0] & 0x7F, $"0x{vib[0]:X2}");
                break;
        }

        // Orthogonal VIFEs
        for (int i = next; i < vib.Length; i++)
        {
            // VIFEs are read in order, so a 0x7F turns every VIFE after it into a manufacturer
            // code.
            int code = vib[i] & 0x7F;
            if (manufacturer)
            {
                // The 0x100 offset keeps manufacturer codes clear of the standard codes 0x00-0x7F.
                rec.Extensions.Add((ValueExtension)(0x100 + code));
            }
            else if (code == 0x7F)
            {
                rec.Extensions.Add(ValueExtension.ManufacturerSpecific);
                manufacturer = true;
            }
            else if (code == 0x7C && i + 1 < vib.Length)
            {
                // Extension table of the orthogonal VIFEs: phases L1 to L3
                i++;
                // Consumes the next VIFE; values other than 1 to 3 keep 0x7C itself as the
                // extension.
                rec.Extensions.Add((vib[i] & 0x7F) switch { 1 => ValueExtension.L1_PHASE, 2 => ValueExtension.L2_PHASE, 3 => ValueExtension.L3_PHASE, _ => (ValueExtension)code });
            }
            else if (code >= 0x20 && code <= 0x2F)
            {
                // Appends to the unit, so m3 with VIFE 0x22 becomes m3/h; the code is also kept as
                // an extension.
                rec.Unit += PerUnits[code - 0x20];
                rec.Extensions.Add((ValueExtension)code);
            }
            else if (code >= 0x70 && code <= 0x77)
            {
                // 0x70 scales by 10^-6, up to 0x77 by 10^1, and 0x76 leaves the value unchanged.
                // This multiplier is used only where Value applies it.
                rec.Multiplier *= Pow10(code - 0x76);
            }
            else if (code == 0x7D)
            {
                // Multiplies by 1000 on top of any earlier scaling.
                rec.Multiplier *= 1000;
            }
            else
            {
                // Any other code, the compact-profile markers included, is kept as it is, except
                // that 0x3C maps to EnergyBackwardAccumulation.
                rec.Extensions.Add(code == 0x3C ? ValueExtension.EnergyBackwardAccumulation : (ValueExtension)code);
            }
        }

        int coding = dib[0] & 0x0F;
        // Without a compact-profile marker the whole data is a single value; codings with no data
        // bytes add no field.
        if (!rec.Extensions.Exists(e => e is ValueExtension.CompactProfile or ValueExtension.CompactProfileInverse or ValueExtension.CompactProfileWithRegisters))
        {
            if (!data.IsEmpty)
            {
                fields.Add(Value(rec, coding, data, timestamp));
            }
            return;
        }

        // Compact profile: LVAR, spacing control (increment mode, spacing unit, element coding),
        // spacing value, then the elements, newest first.
        if (coding != 0x0D || data[0] >= 0xC0 || data.Length < 3 || Lengths[data[1] & 0x0F] <= 0 || (data.Length - 3) % Lengths[data[1] & 0x0F] != 0)
        {
            // Thrown when the data is not variable length, its LVAR is not a byte count, the two
            // control bytes are missing, the element coding has no fixed size, or the elements
            // don't split evenly. Example: LVAR 0x05 with element coding 0x2 leaves 3 element
            // bytes, which is rejected.
            throw new BadDataForCompactLoadProfileException("Malformed compact profile", rec.Description);
        }
        // The element size comes from the spacing-control low nibble; it is positive, as checked
        // above.
        int size = Lengths[data[1] & 0x0F];
        int spacing = data[2];
        // Bits 4-5 of the spacing control choose the time unit.
        var unit = (TimeSpacing)((data[1] >> 4) & 0x03);
        if (unit == TimeSpacing.Days && spacing >= 0xFD)
        {
            // The standard's month values: 0xFD half a month, 0xFE one month
            unit = spacing == 0xFD ? TimeSpacing.HalfMonth : TimeSpacing.Months;
            // Both month cases use a count of one, and 0xFF ends up as Months just like 0xFE.
            spacing = 1;
        }
        // Count is negative unless the profile is inverse: spacing 15 with CompactProfile gives
        // -15, and with CompactProfileInverse gives +15.
        rec.Offset = new EN13757TimeSpan { Spacing = unit, Count = rec.Extensions.Contains(ValueExtension.CompactProfileInverse) ? spacing : -spacing };
        // Bits 6-7 give the increment mode; 0 adds no extension.
        if ((data[1] >> 6) != 0)
        {
            rec.Extensions.Add((data[1] >> 6) switch { 1 => ValueExtension.Increments, 2 => ValueExtension.Decrements, _ => ValueExtension.SignedDifference });
        }
        // Elements follow the three header bytes. For example, 8 element bytes of size 2 give
        // indexes 0 to 3 at offsets 3, 5, 7 and 9. One rec serves every element, with Index
        // updated before each Make.
        for (int i = 0; 3 + i * size < data.Length; i++)
        {
            rec.Index = i;
            fields.Add(Value(rec, data[1] & 0x0F, data.Slice(3 + i * size, size), timestamp));
        }
    }

    /// <summary>
    /// Takes the first row whose range holds code. Array.Find returns a default Vif with a null
    /// Description when no row matches, which marks the code as reserved. Durations take their unit
    /// from TimeUnits and keep Multiplier 1. Other kinds get 10^(code - First + Exponent): for
    /// example, TableFD 0x42 (Electrical potential, First 0x40, Exponent -9) gives 10^-7 V.
    /// </summary>
    private static void SetVif(Record rec, Vif[] table, int code, string text)
    {
        var vif = Array.Find(table, v => code >= v.First && code <= v.Last);
        if (vif.Description is null)
        {
            throw new BadVifException($"Reserved VIF {text}");
        }
        rec.Description = vif.Description;
        rec.Kind = vif.Kind;
        if (vif.Kind == Kind.Duration)
        {
            rec.Unit = TimeUnits[code - vif.First + vif.Exponent];
        }
        else
        {
            rec.Unit = vif.Unit;
            rec.Multiplier = Pow10(code - vif.First + vif.Exponent);
        }
    }

    /// <summary>
    /// Built by repeated decimal multiplication, so results such as 0.001 are exact rather than
    /// rounded doubles. A negative exponent gives the reciprocal: -3 yields 1 / 1000.
    /// </summary>
    private static decimal Pow10(int exponent) => exponent < 0 ? 1m / Pow10(-exponent) : exponent == 0 ? 1m : 10m * Pow10(exponent - 1);

    /// <summary>
    /// Decodes one value by its data field coding (with the LVAR byte for 0xD) into a field typed by the record's kind.
    /// </summary>
    private static IField Value(Record rec, int coding, ReadOnlySpan<byte> data, DateTime? timestamp)
    {
        // Set only for LVAR 0xD0-0xDF, the negative BCD range.
        bool negative = false;
        if (rec.Kind == Kind.Date)
        {
            // A Type M date is variable length: data[1..] skips the LVAR, and the frame timestamp,
            // or the DateTime default when none is given, is passed along.
            if (coding == 0x0D && data.Length > 1)
            {
                try
                {
                    return rec.Make(DataDecoders.DecodeTypeM(data[1..], timestamp ?? default));
                }
                catch (ArgumentOutOfRangeException e)
                {
                    throw new BadDateFormatException("Type M date outside the DateTime range", e);
                }
            }
            // "Date" accepts only coding 0x2, while the other Date rows need 0x3, 0x4 or 0x6, so a
            // 0xD value of one byte or less also fails here.
            if (rec.Description == "Date" ? coding != 0x02 : coding is not (0x03 or 0x04 or 0x06))
            {
                throw new BadDateFormatException($"{rec.Description} with data field 0x{coding:X}");
            }
            if (rec.Description == "Date and time")
            {
                // The name follows the coding: 0x3 gives Time, 0x6 gives Extended date and time,
                // and 0x4 keeps Date and time. The new name stays on the shared rec.
                rec.Description = coding == 0x03 ? "Time" : coding == 0x06 ? "Extended date and time" : rec.Description;
            }
            // 0x02 is decoded as Type G, 0x03 as Type J, 0x04 as Type F, and the remaining 0x06 as
            // Type I.
            var date = coding switch { 0x02 => DataDecoders.DecodeTypeG(data), 0x03 => DataDecoders.DecodeTypeJ(data), 0x04 => DataDecoders.DecodeTypeF(data), _ => DataDecoders.DecodeTypeI(data) };
            // A null decode result becomes a default-constructed EN13757DateTime.
            return rec.Make(date ?? new EN13757DateTime());
        }
        if (coding == 0x0D)
        {
            byte lvar = data[0];
            // The LVAR is dropped, so the branches below see only the value bytes.
            data = data[1..];
            if (lvar < 0xC0)
            {
                // Text, sent last character first; bit fields, manufacturer data, customer location
                // and unprintable text stay bytes as sent.
                if (rec.Kind is Kind.Bits or Kind.Unsigned || rec.Description == "Customer location" || data.ContainsAnyExceptInRange((byte)0x20, (byte)0x7E))
                {
                    return rec.Make(data.ToArray());
                }
                // Reversed because the text is sent last character first.
                var text = data.ToArray();
                Array.Reverse(text);
                return rec.Make(Encoding.ASCII.GetString(text));
            }
            negative = lvar >= 0xD0 && lvar < 0xE0;
            // 0xC0-0xDF go down the BCD path as coding 0x9, and 0xE0 and above go down the binary
            // path as coding 0x1. From here only the length of data matters, not the fixed sizes
            // of these codings.
            coding = lvar < 0xE0 ? 0x09 : 0x01;
        }

        if (coding == 0x05)
        {
            // Coding 0x5 has four bytes, read as a little-endian float.
            float real = BinaryPrimitives.ReadSingleLittleEndian(data);
            // The 7.9e28 bound keeps the cast inside decimal's range of about ±7.9e28; NaN and
            // infinities are rejected as well.
            if (!float.IsFinite(real) || Math.Abs(real) > 7.9e28f)
            {
                throw new UnimplementedFieldFeatureException("Real value outside the decimal range", rec.Description);
            }
            // The real is scaled by Multiplier whatever the record's Kind.
            return rec.Make((decimal)real * rec.Multiplier);
        }

        // Codings 0x9-0xC and 0xE are BCD, as are LVAR values sent here.
        if (coding >= 0x09)
        {
            // BCD, most significant digit first; a leading 0xF is a minus sign (Type A)
            var digits = new StringBuilder(negative ? "-" : "");
            // The last byte holds the most significant digits. Bytes 0x78 0x56 0x34 0x12 read as
            // 12345678, and a leading nibble 0xF, as in 0x45 0xF1, gives -145.
            for (int i = data.Length - 1; i >= 0; i--)
            {
                digits.Append(Nibbles[data[i] >> 4]).Append(Nibbles[data[i] & 0x0F]);
            }
            string bcd = digits.ToString();
            // A quantity is parsed as a decimal and then scaled: 12345678 with multiplier 0.001 is
            // 12345.678. AllowLeadingSign accepts the Type A minus, while a space (0xD) or an A-C
            // or E nibble makes parsing fail.
            if (rec.Kind == Kind.Quantity && decimal.TryParse(bcd, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal value))
            {
                return rec.Make(value * rec.Multiplier);
            }
            // Other kinds must be plain unsigned digits (NumberStyles.None), which Unsigned then
            // types by byte count.
            if (rec.Kind != Kind.Quantity && ulong.TryParse(bcd, NumberStyles.None, CultureInfo.InvariantCulture, out ulong number))
            {
                return Unsigned(rec, number, data.Length);
            }
            // Digits that parse as neither stay a string, for example with a hex nibble, or with a
            // minus sign on a kind that is not a quantity.
            return rec.Make(bcd);
        }

        // Integers (Type B), little endian
        if (data.Length > 8)
        {
            // More than 8 bytes (LVAR 0xE9 and above) become a BigInteger: unsigned for Duration,
            // Unsigned and Bits, two's complement for the other kinds.
            return rec.Make(new BigInteger(data, rec.Kind is Kind.Duration or Kind.Unsigned or Kind.Bits, false));
        }
        ulong raw = 0;
        // Little endian, so the loop starts from the last, most significant byte.
        for (int i = data.Length - 1; i >= 0; i--)
        {
            raw = raw << 8 | data[i];
        }
        int shift = 64 - 8 * data.Length;
        // Shifting left and then arithmetically right sign-extends from the top data bit: 0xFE
        // 0xFF gives raw 0xFFFE, shift 48 and signed -2. A shift of 64 is handled separately
        // because C# takes the shift count of a long modulo 64.
        long signed = shift == 64 ? 0 : (long)(raw << shift) >> shift;
        // Quantities use the signed value times Multiplier. Signed picks sbyte, short, int or long
        // by length, so 3 bytes give an int. Duration, Unsigned and Bits keep the raw unsigned
        // bits.
        return rec.Kind switch
        {
            Kind.Quantity => rec.Make(signed * rec.Multiplier),
            Kind.Signed => data.Length switch { 1 => rec.Make((sbyte)signed), 2 => rec.Make((short)signed), <= 4 => rec.Make((int)signed), _ => rec.Make(signed) },
            _ => Unsigned(rec, raw, data.Length),
        };
    }

    /// <summary>
    /// Uses the narrowest unsigned type for the byte count: byte, ushort, uint for 3-4 bytes, ulong
    /// beyond that. A value from that many binary bytes or BCD digit pairs always fits.
    /// </summary>
    private static IField Unsigned(Record rec, ulong value, int bytes) => bytes switch
    {
        1 => rec.Make((byte)value),
        2 => rec.Make((ushort)value),
        <= 4 => rec.Make((uint)value),
        _ => rec.Make(value),
    };
}
