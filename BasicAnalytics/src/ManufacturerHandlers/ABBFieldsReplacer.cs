/*
 * Rewrites a meter-bus frame's field list in place, giving manufacturer-specific VIF fields
 * readable descriptions and folding record-error value extensions into the description text.
 * HandleFrame snapshots the fields, clears the frame, then re-adds every field in its original
 * order. Fields without the manufacturer prefix go back untouched. The others are rebuilt through
 * FieldClone with a new description and a filtered extension array, using RecordError to turn
 * extension codes into text. A "Type designation" field's value is also prefixed onto the frame's
 * DeviceDescription.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using MeterBus.Types;

namespace BasicAnalytics.ManufacturerHandlers;

// handles replacing VIFE snippets with their proper description
internal sealed class ABBFieldsReplacer : IFieldsReplacer
{
    public void HandleFrame(Frame frame)
    {
        // The snapshot is required because Clear empties the collection that the loop below reads
        // from.
        var oldFields = frame.Fields.ToList();
        frame.Clear();

        foreach (var field in oldFields)
        {
            if (!field.Description.StartsWith("Manufacturer specific VIF", StringComparison.InvariantCulture))
            {
                frame.Add(field);
                continue;
            }

            // Unknown manufacturer codes keep their original description but are still cloned with
            // filtered extensions.
            var description = field.Description switch
            {
                "Manufacturer specific VIF: 0xA0" => "CT ratio numerator",
                "Manufacturer specific VIF: 0xA1" => "VT ratio numerator",
                "Manufacturer specific VIF: 0xA2" => "CT ratio denominator",
                "Manufacturer specific VIF: 0xA3" => "VT ratio denominator",
                "Manufacturer specific VIF: 0xA6" => "Error flags",
                "Manufacturer specific VIF: 0xA7" => "Warning flags",
                "Manufacturer specific VIF: 0xA8" => "Information flags",
                "Manufacturer specific VIF: 0xA9" => "Alarm flags",
                "Manufacturer specific VIF: 0xAA" => "Type designation",
                _ => field.Description
            };

            // The value text and a space are put in front of whatever DeviceDescription already
            // holds.
            if (description == "Type designation")
                frame.DeviceDescription = field.ValueString + " " + frame.DeviceDescription;

            var errors = new List<string>();
            var veList = new List<ValueExtension>();
                
            foreach (var ve in field.ValueExtensions)
            {
                // Extension values are offset by 0x100; a value of 0x115 gives eVIF 0x15 (21),
                // which RecordError maps to "undefined value".
                var eVIF = (int)ve - 0x100;
                var desc = RecordError(eVIF);

                // Recognised error codes become text and are dropped from the extension list;
                // other extensions are kept only when their offset is positive, so values at or
                // below 0x100 are discarded.
                if (desc != null)
                    errors.Add(desc);
                else if (eVIF > 0)
                    veList.Add(ve);
            }

            // For example, "data overflow" and "data error" on a CT ratio numerator field give "CT
            // ratio numerator (data overflow, data error)".
            if (errors.Count > 0)
                frame.Add(FieldClone(field, $"{description} ({string.Join(", ", errors)})", veList.ToArray()));
            else
                frame.Add(FieldClone(field, description, veList.ToArray()));
        }
    }

    /// <summary>
    /// Returns null for any code outside the table, which tells the caller to keep that extension.
    /// </summary>
    private static string? RecordError(int evif)
    {
        return evif switch
        {
            1 => "too many DIFEs",
            2 => "storage number not implemented",
            3 => "unit number not implemented",
            4 => "tariff number not implemented",
            5 => "function not implemented",
            6 => "data class not implemented",
            7 => "data size not implemented",
            0b0001_0101 => "undefined value",
            0b0001_0110 => "data overflow",
            0b0001_0111 => "data underflow",
            0b0001_1000 => "data error",
            0b0001_1100 => "premature end of object",
            _ => null,
        };
    }

    /// <summary>
    /// Dispatches on the field's generic value type to call the typed FieldClone, passing only the
    /// description and extensions. A field of any other value type is returned as is, so its
    /// description and extensions stay unchanged.
    /// </summary>
    private static IField FieldClone(IField field, string? description = null, ValueExtension[]? ves = null)
    {
        return field switch
        {
            Field<decimal> d => d.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<byte> b => b.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<uint> u => u.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<ulong> ul => ul.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<ushort> us => us.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<sbyte> sb => sb.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<int> i => i.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<long> l => l.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<short> s => s.FieldClone(description, null, null, null, null, null, null, null, ves),
            Field<string> str => str.FieldClone(description, null, null, null, null, null, null, null, ves),
            _ => field
        };
    }
}
