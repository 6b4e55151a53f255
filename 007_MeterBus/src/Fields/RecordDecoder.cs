using System;
using System.Collections.Generic;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.Fields;

/// <summary>
/// EN 13757-3 data record decoder: DIF/DIFE, VIF/VIFE, values, compact profiles and dates.
/// </summary>
internal static class RecordDecoder
{
    /// <summary>
    /// Decodes the data records of a full frame payload into fields, in telegram order. Record-level problems go to
    /// errors and decoding stops at the first record that cannot be delimited; reserved special DIFs throw
    /// UnimplementedReservedFieldUsedException. dataInfo receives the DIB and VIB bytes of all records (the format
    /// signature input); zriBug tells whether a non-profile "Volume" record at storage 8 was BCD with a nibble above 9.
    /// </summary>
    internal static List<IField> Decode(ReadOnlySpan<byte> payload, DateTime? timestamp, List<Exception> errors, List<byte> dataInfo, out bool zriBug)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Rebuilds the data records of a full frame from a format (the DIB/VIB sequence of a format frame) and the values
    /// of a compact frame. Throws BadDataForCompactLoadProfileException when the values do not fit the format.
    /// </summary>
    internal static byte[] ExpandCompact(ReadOnlySpan<byte> format, ReadOnlySpan<byte> values)
    {
        throw new NotImplementedException();
    }
}
