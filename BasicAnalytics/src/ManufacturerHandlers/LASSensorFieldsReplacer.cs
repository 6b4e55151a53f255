/*
 * Rebuilds a sensor frame's field list. Raw dimensionless readings become named concentration
 * fields for devices 42 and 43, and hourly and daily storages of decimal fields gain an averaging
 * label. HandleFrame snapshots the fields, empties the frame, then walks the snapshot once. It
 * picks each field's rule by description, then subunit, then storage, then value type and the
 * frame's Device code. Whenever a rule's type or device test fails, control jumps with goto
 * default to the enclosing pass-through branch, which re-adds the field untouched.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using MeterBus.Types;

namespace BasicAnalytics.ManufacturerHandlers
{
    /// <summary>
    /// Has no instance fields, so nothing carries over from one HandleFrame call to the next.
    /// </summary>
    internal sealed class LASSensorFieldsReplacer : IFieldsReplacer
    {
        [Flags]
        private enum WeekDays : byte
        {
            Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, NotUsed = 128,
        }
        /// <summary>
        /// Renames sensor fields by device code. Device 42 is labelled CO2 (ppm) and 43 is labelled
        /// VOC (ppb). Other devices only get averaging suffixes added to decimal fields.
        /// </summary>
        public void HandleFrame(Frame frame)
        {
            // The loop must read this snapshot rather than frame.Fields, because the frame is
            // emptied and refilled while the loop runs.
            List<IField> tempList = new List<IField>(frame.Fields);
            // Clearing after copying means every original field is re-added once, in its original
            // order.
            frame.Clear();
            foreach(IField f in tempList) {
                // Matching is on the exact description text. Any description other than
                // "Dimensionless" goes to the outer default branch below, which only adds
                // averaging labels.
                switch(f.Description) {
                    case "Dimensionless": {
                            switch (f.SubUnit) {
                                case 0: {
                                        // A storage number above 3 has no rule here and is kept
                                        // unchanged.
                                        switch (f.Storage) {
                                            case 0:
                                                // Both device tests also require a short. A short
                                                // from any other device, and a decimal at this
                                                // storage, keep their original description, because
                                                // storage 0 has no generic decimal rule.
                                                if (f is Field<short> && frame.Device == 43) {
                                                    // The short value is widened to decimal. It is
                                                    // flagged as current only when the function is
                                                    // instantaneous, so min/max readings in storage 0
                                                    // are not shown as current.
                                                    frame.Add(new Field<decimal>((f as Field<short>).Value, "VOC concentration", "ppb", function: (int)f.Function) { IsCurrentValue = f.Function == MilaTix.PayloadPluginBase.DataTypes.FieldFunction.Instantaneous });
                                                } else if (f is Field<short> && frame.Device == 42) {
                                                    // Storage is not passed for these live readings,
                                                    // while the averaged entries below pass f.Storage
                                                    // on.
                                                    frame.Add(new Field<decimal>((f as Field<short>).Value, "CO2 concentration", "ppm", function: (int)f.Function) { IsCurrentValue = f.Function == MilaTix.PayloadPluginBase.DataTypes.FieldFunction.Instantaneous });
                                                } else { goto default; }
                                                break;
                                            case 1:
                                                if (f is Field<short> && frame.Device == 43) {
                                                    // Storage 1 holds the hourly average. The storage
                                                    // number and function are carried over so consumers
                                                    // can still tell the entries apart.
                                                    frame.Add(new Field<decimal>((f as Field<short>).Value, "VOC concentration (average last hour)", "ppb", storage: f.Storage, function: (int)f.Function));
                                                } else if (f is Field<short> && frame.Device == 42) {
                                                    // For example, a short 415 from device 42 in storage
                                                    // 1 becomes the decimal 415 labelled "CO2
                                                    // concentration (average last hour)" in ppm.
                                                    frame.Add(new Field<decimal>((f as Field<short>).Value, "CO2 concentration (average last hour)", "ppm", storage: f.Storage, function: (int)f.Function));
                                                } else if (f is Field<decimal>) {
                                                    // For a device other than 42/43, a decimal field
                                                    // keeps its description and gets the averaging
                                                    // window appended.
                                                    frame.Add(new Field<decimal>((f as Field<decimal>).Value, $"{f.Description} (average last hour)", f.Unit, storage: f.Storage, function: (int)f.Function));
                                                } else { goto default; }
                                                break;
                                            case 2:
                                                // Storage 2 holds the 24-hour average.
                                                if (f is Field<short> && frame.Device == 43) {
                                                    frame.Add(new Field<decimal>((f as Field<short>).Value, "VOC concentration (average last 24 hours)", "ppb", storage: f.Storage, function: (int)f.Function));
                                                } else if (f is Field<short> && frame.Device == 42) {
                                                    frame.Add(new Field<decimal>((f as Field<short>).Value, "CO2 concentration (average last 24 hours)", "ppm", storage: f.Storage, function: (int)f.Function));
                                                } else if (f is Field<decimal>) {
                                                    // Inside this branch the description is always
                                                    // "Dimensionless", so this label reads
                                                    // "Dimensionless (average last 24 hours)".
                                                    frame.Add(new Field<decimal>((f as Field<decimal>).Value, f.Description + " (average last 24 hours)", f.Unit, storage: f.Storage, function: (int)f.Function));
                                                } else { goto default; }
                                                break;
                                            case 3:
                                                if (f is Field<short> && frame.Device == 42) {
                                                    // The calibration value exists only for device 42.
                                                    // On 43, this storage falls through unchanged.
                                                    frame.Add(new Field<decimal>((f as Field<short>).Value, "CO2 calibration value", "ppm", storage: f.Storage, function: (int)f.Function));
                                                } else { goto default; }
                                                break;
                                            default: frame.Add(f); break;
                                        }
                                    }
                                    break;
                                // Subunit 1 carries only the device-42 countdown. It stays a
                                // short, unlike the concentrations, which are widened to decimal.
                                // Any other storage, type or device at this subunit is re-added as
                                // it was.
                                case 1:
                                    if (f.Storage == 0 && f is Field<short> && frame.Device == 42) {
                                        frame.Add(new Field<short>((f as Field<short>).Value, "Time till next CO2 calibration", "minutes", storage: f.Storage, function: (int)f.Function));
                                    } else { goto default; }
                                    break;
                                // Subunits above 1 have no dimensionless rules and pass through.
                                default: frame.Add(f); break;
                            }
                        }
                        break;
                    // Non-dimensionless fields with subunit 0 get the same hourly/daily suffixes.
                    // Other storages and non-decimal types pass through.
                    default: {
                            // Only subunit 0 is renamed. Fields for any other subunit are re-added
                            // as they were.
                            switch (f.SubUnit) {
                                case 0: {
                                        switch (f.Storage) {
                                            // Storage 0 is not listed, so a current reading in
                                            // this branch keeps its description and unit.
                                            case 1:
                                                if(f is Field<decimal>) {
                                                    // For example, a decimal field described as
                                                    // "Relative humidity" in storage 1 is re-added as
                                                    // "Relative humidity (average last hour)". It keeps
                                                    // its unit, storage and function.
                                                    frame.Add(new Field<decimal>((f as Field<decimal>).Value, $"{f.Description} (average last hour)", f.Unit, storage: f.Storage, function: (int)f.Function));
                                                } else { goto default; }
                                                break;
                                            case 2:
                                                // Non-decimal types fail this test and go to the
                                                // pass-through branch, so a short or int average
                                                // keeps its plain description.
                                                if (f is Field<decimal>) {
                                                    frame.Add(new Field<decimal>((f as Field<decimal>).Value, f.Description + " (average last 24 hours)", f.Unit, storage: f.Storage, function: (int)f.Function));
                                                } else { goto default; }
                                                break;
                                            default: frame.Add(f); break;
                                        }
                                    }
                                    break;
                                default: frame.Add(f); break;
                            }
                        }
                        break;
                }
            }
        }
    }
}
