/*
 * Replaces Volume and Flow temperature fields that carry a fixed sentinel value with string "No
 * data" fields. The replacements have unit-appropriate labels and keep the original subunit,
 * storage, tariff and function. Fields are snapshotted, the frame is cleared, and every field is
 * re-added in order.
 */
using MeterBus;
using DLField=MilaTix.PayloadPluginBase.DataTypes.IField;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal sealed class SETInvalidHandler : IFieldsReplacer
    {
        public void HandleFrame(Frame frame)
        {
            // Handle invalid values
            var fields = new List<DLField>(frame.Fields);
            frame.Clear();
            foreach (var f in fields)
            {
                var desc = f.Description;              
                switch (desc)
                {
                    // The sentinel is -2147483648 / 1000 = -2147483.648, and Equals on the boxed
                    // value matches only a decimal equal to it.
                    case "Volume" when f.ValueObject.Equals(int.MinValue / 1000m):
                        frame.Add(
                            new Field<string>(
                                "No data",
                                "Volume",
                                "m3",
                                f.SubUnit,
                                f.Storage,
                                0,
                                f.Tariff,
                                f.Function
                            )
                        );
                        continue;                       
                    // Here the sentinel is -32767 / 10 = -3276.7, with the same decimal-only
                    // match.
                    case "Flow temperature" when f.ValueObject.Equals(-short.MaxValue / 10m):
                        frame.Add(
                            new Field<string>(
                                "No data",
                                "Flow temperature",
                                "˚C",
                                f.SubUnit,
                                f.Storage,
                                0,
                                f.Tariff,
                                f.Function
                            )
                        );
                        continue;                  
                }
                // Every other field, including volumes and temperatures without the sentinel, is
                // kept as is.
                frame.Add(f);
            }
        }
    }
}
