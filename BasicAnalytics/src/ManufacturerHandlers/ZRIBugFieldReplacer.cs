/*
 * Reinterprets the decimal digits of storage-8 Volume fields as hexadecimal, but only for frames
 * flagged with ZRIBug. Each non-compact field of that kind is re-read as a hex number and re-added
 * as a decimal Volume in m3 with subunit and tariff zeroed. Parse failures and all other fields
 * are re-added unchanged, in their original order.
 */
using System.Globalization;
using MeterBus;
using DLField = MilaTix.PayloadPluginBase.DataTypes.IField;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal sealed class ZRIBugFieldReplacer : IFieldsReplacer
    {
        public void HandleFrame(Frame frame)
        {
            // Frames without the flag are left untouched and are not even cleared and refilled.
            if (!frame.ZRIBug)
            {
                return;
            }
            var fields = new List<DLField>(frame.Fields);
            frame.Clear();
            foreach (var f in fields)
            {
                if (
                    f.Description == "Volume"
                    && f.Storage == 8
                    && !f.IsCompactProfile
                    && f is Field<decimal> dec
                )
                {
                    // Dividing by the multiplier recovers the raw integer and drops any fraction.
                    // For example, 1.234 with multiplier 0.001 gives 1234, which is read as hex
                    // 0x1234 = 4660 and stored back as 4.660.
                    var val = (uint)(dec.Value / dec.Multiplier);
                    // A value that is not a valid hex number, or that overflows uint, keeps the
                    // field as it was sent.
                    if (!uint.TryParse(
                        val.ToString(CultureInfo.InvariantCulture),
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out var val2
                    ))
                    {
                        frame.Add(f);
                        continue;
                    }
                    frame.Add(
                        new Field<decimal>(
                            val2 * dec.Multiplier,
                            "Volume",
                            "m3",
                            0,
                            f.Storage,
                            0,
                            0,
                            f.Function
                        )
                    );
                    continue;
                }
                if (
                    f.Description == "Volume"
                    && f.Storage == 8
                    && !f.IsCompactProfile
                    && f is Field<string> str
                )
                {
                    // Spaces become D and dashes become F before hex parsing, so "12 4" parses as
                    // 0x12D4 = 4820 and is then scaled by the multiplier.
                    var val = str.Value.Replace(' ', 'D').Replace('-', 'F');
                    if (!uint.TryParse(
                        val,
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out var val2
                    ))
                    {
                        frame.Add(f);
                        continue;
                    }
                    frame.Add(
                        new Field<decimal>(
                            val2 * str.Multiplier,
                            "Volume",
                            "m3",
                            0,
                            f.Storage,
                            0,
                            0,
                            f.Function
                        )
                    );
                    continue;
                }
                // Fields that fail any test, including other storages, compact-profile fields and
                // other value types, are re-added as is.
                frame.Add(f);
            }
        }
    }
}
