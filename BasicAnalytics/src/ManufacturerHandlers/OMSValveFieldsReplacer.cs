/*
 * Rewrites valve-related fields of a frame into readable state text and keeps every other field.
 * HandleFrame snapshots the field list, clears the frame and re-adds each field in its original
 * order. A matched Remote control or Digital output field is swapped for a string field built by
 * ValveState. Matching depends on subunit, storage, and the frame's manufacturer and device.
 * Anything unmatched, including a matched description whose device test fails, falls through and
 * is re-added unchanged. ValveState first unwraps the numeric field type, then maps the integer to
 * a label.
 */
using MeterBus;
using DLField=MilaTix.PayloadPluginBase.DataTypes.IField;
using DLValueExtension=MilaTix.PayloadPluginBase.DataTypes.ValueExtension;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal sealed class OMSValveFieldsReplacer : IFieldsReplacer
    {
        public void HandleFrame(Frame frame)
        {
            // The copy is needed because Clear empties the frame that the loop then refills.
            var fields = new List<DLField>(frame.Fields);
            frame.Clear();
            foreach (var f in fields)
            {
                var desc = f.Description;
                var subunit = f.SubUnit;
                var storage = f.Storage;
                switch (desc)
                {
                    // Replacement fields get a null unit and zero subunit, storage and tariff, and
                    // keep only the source field's function.
                    case "Remote control" when subunit == 0 && storage == 0:
                        // && binds tighter than ||, so device 33 matches under any manufacturer,
                        // while device 3 needs manufacturer FLO.
                        if (frame.Manufacturer == "FLO" && frame.Device == 3 || frame.Device == 33)
                        {
                            frame.Add(
                                new Field<string>(
                                    ValveState(f),
                                    "Valve internal control state",
                                    null,
                                    0,
                                    0,
                                    0,
                                    0,
                                    f.Function
                                )
                            );
                            // continue skips the fallback Add, so the original field is not kept
                            // alongside its replacement.
                            continue;
                        }
                        break;
                    // Subunit 1 only checks device 3, with no manufacturer test, and its
                    // replacement still carries subunit 0.
                    case "Remote control" when subunit == 1 && storage == 0:
                        if (frame.Device == 3)
                        {
                            frame.Add(
                                new Field<string>(
                                    ValveState(f),
                                    "Valve internal control state",
                                    null,
                                    0,
                                    0,
                                    0,
                                    0,
                                    f.Function
                                )
                            );
                            continue;
                        }
                        break;
                    case "Digital output" when subunit == 0 && storage == 0:
                        if (frame.Manufacturer == "FLO" && frame.Device == 3 || frame.Device == 33)
                        {
                            frame.Add(
                                new Field<string>(
                                    ValveState(f),
                                    "Valve output state",
                                    null,
                                    0,
                                    0,
                                    0,
                                    0,
                                    f.Function
                                )
                            );
                            continue;
                        }
                        break;
                    case "Digital output" when subunit == 1 && storage == 0:
                        if (frame.Device == 3)
                        {
                            frame.Add(
                                new Field<string>(
                                    ValveState(f),
                                    "Valve output state",
                                    null,
                                    0,
                                    0,
                                    0,
                                    0,
                                    f.Function
                                )
                            );
                            continue;
                        }
                        break;
                }
                // Reached by unmatched descriptions and by matched cases whose device test failed,
                // so the field is kept unchanged.
                frame.Add(f);
            }
        }
        /// <summary>
        /// Unwraps integer field types to int, and a field of any other type, such as decimal or
        /// string, yields "reserved". For example, a byte value of 1 gives "opened".
        /// </summary>
        static string ValveState(DLField o)
        {
            return o switch{
                Field<sbyte> _int8 => ValveState(_int8.Value),
                Field<byte> _uint8 => ValveState(_uint8.Value),                                             
                Field<int> _int32 => ValveState(_int32.Value),                                       
                Field<uint> uint32 => ValveState((int)uint32.Value),                                      
                Field<short> int16 => ValveState(int16.Value),                                        
                Field<ushort> uint16 => ValveState(uint16.Value),
                Field<long> int64 => ValveState((int)int64.Value),
                Field<ulong> uint64 => ValveState((int)uint64.Value),
                _ => "reserved",
            };
        }
        /// <summary>
        /// Only 0, 1 and 2 have labels, so 2 gives "release, not opened", and 3 or -1 gives
        /// "reserved".
        /// </summary>
        static string ValveState(int o)
        {
            return o switch
            {
                0 => "closed",
                1 => "opened",
                2 => "release, not opened",
                _ => "reserved",
            };
        }   
    }
}
