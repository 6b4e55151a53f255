/*
 * Renames the two storage-0 long counters of a frame whose Device is 29 as counts of openings, one
 * through the internal reed and one through the external cable. HandleFrame copies the fields,
 * clears the frame and adds each field back in order. Anything that does not match is kept
 * unchanged.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal sealed class LASWindowSensorFieldsReplacer : IFieldsReplacer
    {
        public void HandleFrame(Frame frame)
        {
            // The copy is taken before Clear so that the loop still sees the original fields.
            List<IField> tempList = new List<IField>(frame.Fields);
            frame.Clear();
            foreach (IField f in tempList) {
                switch (f.Description) {
                    case "Dimensionless": {
                            switch (f.SubUnit) {
                                case 0:
                                    // Replacements keep the original field's Function value.
                                    if(f.Storage == 0 && f is Field<long> && frame.Device == 29) {
                                        frame.Add(new Field<long>((f as Field<long>).Value, "Openings with internal reed", function: (int)f.Function));
                                    } else { goto default; }
                                    break;
                                case 1:
                                    if (f.Storage == 0 && f is Field<long> && frame.Device == 29) {
                                        // subUnit is passed as 1, so the replacement keeps the
                                        // subunit of the source field.
                                        frame.Add(new Field<long>((f as Field<long>).Value, "Openings with external cable", subUnit: 1, function: (int)f.Function));
                                    } else { goto default; }
                                    break;
                                default: frame.Add(f); break;
                            }
                        }
                        break;
                    default: frame.Add(f); break;
                }
            }
        }
    }
}
