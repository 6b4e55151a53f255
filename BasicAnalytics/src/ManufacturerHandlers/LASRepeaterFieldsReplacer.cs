/*
 * Rewrites a decoded frame's fields in place, giving the repeater's generic fields specific names,
 * units or text. HandleFrame first checks the frame for a listening flag, then copies the fields
 * and clears the frame. It then adds each field back in its original order, either as a renamed
 * replacement or unchanged. The listening flag decides whether the timer fields show their numbers
 * or fixed text. Two counters number successive serial and RF level fields, and Rank turns each
 * count into an ordinal for the label.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using MeterBus.Types;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal sealed class LASRepeaterFieldsReplacer : IFieldsReplacer
    {
        /// <summary>
        /// Being a flags enum, ToString lists every set bit separated by commas; for example, a
        /// value of 3 gives "Sunday, Monday" and 65 gives "Sunday, Saturday".
        /// </summary>
        [Flags]
        private enum WeekDays : byte
        {
            Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, NotUsed = 128,
        }
        public void HandleFrame(Frame frame)
        {
            // The copy is needed because frame.Clear() below empties the frame, and the loop must
            // still see every original field.
            List<IField> tempList = new List<IField>(frame.Fields);
            // Finds the first dimensionless field with storage 2, whatever its subunit. If there
            // is none, or it is not a short, the null-conditional gives null and the comparison is
            // false. For example, a value of 0 gives false and 30 gives true.
            bool listening = (tempList.Find(f => f.Description == "Dimensionless" && f.Storage == 2) as Field<short>)?.Value > 0;
            frame.Clear();
            // Both counters start at 1, so the first serial or RF level is labelled "1st". They
            // are counted separately and only go up when a field matches.
            int device = 1;
            int rssi = 1;
            foreach(IField f in tempList) {
                switch(f.Description) {
                    case "Dimensionless": {
                            switch (f.SubUnit) {
                                case 0: {
                                        switch (f.Storage) {
                                            case 0:
                                                // Storage 0 may arrive as an int or a long; any
                                                // other type falls through to default and is kept as
                                                // it is.
                                                if(f is Field<int>) {
                                                    frame.Add(new Field<int>((f as Field<int>).Value, "Transmitted since powerup", "messages") { IsCurrentValue = true });
                                                } else if(f is Field<long>) {
                                                    frame.Add(new Field<long>((f as Field<long>).Value, "Transmitted since powerup", "messages") { IsCurrentValue = true});
                                                } else { goto default; }
                                                break;
                                            case 1:
                                                if (f is Field<short>) {
                                                    // When not listening, the numeric value is dropped
                                                    // and the text "Always" is shown instead.
                                                    frame.Add(listening ? new Field<short>((f as Field<short>).Value, "Listen timer", "minutes") : new Field<string>("Always", "Listen timer"));
                                                } else { goto default; }
                                                break;
                                            case 2:
                                                if (f is Field<short>) {                                                    
                                                    // Like the listen timer, the pause value is only
                                                    // kept while listening; otherwise it becomes "Not
                                                    // used".
                                                    frame.Add(listening ? new Field<short>((f as Field<short>).Value, "Pause timer", "minutes") : new Field<string>("Not used", "Pause timer"));                                                
                                                } else { goto default; }
                                                break;
                                            case 3:
                                                if (f is Field<sbyte>) {
                                                    // The sbyte's bits are read as day flags, so 2 gives
                                                    // "Monday" and 10 gives "Monday, Wednesday".
                                                    frame.Add(new Field<string>(((WeekDays)(f as Field<sbyte>).Value).ToString(), "On weekdays"));
                                                } else { goto default; }
                                                break;
                                            case 4:
                                                if (f is Field<short>) {
                                                    // A negative start time is shown as "Not used"; 0 or
                                                    // more is kept as minutes.
                                                    frame.Add((f as Field<short>).Value < 0 ? new Field<string>("Not used", "Start time") : new Field<short>((f as Field<short>).Value, "Start time", "minutes"));
                                                } else { goto default; }
                                                break;
                                            // Each goto default above lands here, so a field with
                                            // an unexpected storage or type is passed through
                                            // unchanged.
                                            default: frame.Add(f); break;
                                        }
                                    }
                                    break;
                                case 1:
                                    if (f.Storage == 0 && f is Field<short>) {
                                        frame.Add(new Field<short>((f as Field<short>).Value, "Used routing slots"));
                                    } else { goto default; }
                                    break;
                                case 2:
                                    if (f.Storage == 0 && f is Field<sbyte>) {
                                        // Only a value of exactly 1 counts as listening now; 0, 2
                                        // or any other value gives false.
                                        frame.Add(new Field<bool>((f as Field<sbyte>).Value == 1, "Listening now?"));
                                    } else { goto default; }
                                    break;
                                case 3:
                                    if (f.Storage == 0 && f is Field<int>) {
                                        // As with the timers, the countdown is only shown as a
                                        // number while listening.
                                        frame.Add(listening ? new Field<int>((f as Field<int>).Value, "Time till mode change") : new Field<string>("Not used", "Time till mode change"));
                                    } else { goto default; }
                                    break;
                                default: frame.Add(f); break;
                            }
                        }
                        break;
                    case "Electrical potential":
                        if (f.SubUnit == 0 && f.Storage == 0 && f is Field<decimal>) {
                            frame.Add(new Field<decimal>((f as Field<decimal>).Value, "Battery voltage", "V"));
                        } else { goto default; }
                        break;
                    case "Fabrication number":
                        if (f.SubUnit == 0 && f.Storage == 0 && f is Field<uint>) {
                            // Serials are labelled in the order they arrive; for example, the
                            // second matching field becomes "Serial of 2nd retransmitting
                            // repeater".
                            frame.Add(new Field<uint>((f as Field<uint>).Value, $"Serial of {Rank(device)} retransmitting repeater"));
                            ++device;
                        } else { goto default; }
                        break;
                    case "RF level":
                        if (f.SubUnit == 0 && f.Storage == 0 && f is Field<decimal>) {
                            // The original unit is carried over, and the rssi counter numbers RF
                            // levels independently of the serials.
                            frame.Add(new Field<decimal>((f as Field<decimal>).Value, $"RF level at {Rank(rssi)} retransmitting repeater", f.Unit));
                            ++rssi;
                        } else { goto default; }
                        break;
                    // Fields with any other description are kept as they are.
                    default: frame.Add(f); break;
                }
            }
        }

        /// <summary>
        /// Builds the suffix from the last digit, except 11 to 13. For example, 2 gives "2nd", 4
        /// gives "4th" and 12 gives "12th".
        /// </summary>
        private static string Rank(int number)
        {
            // Taking number % 100 first keeps the teen exception for larger numbers. For example,
            // 112 gives 12, which maps to 0 and yields "112th", while 21 gives 1 and yields
            // "21st".
            return (number % 100 is 11 or 12 or 13 ? 0 : number % 10) switch
            {
                1 => $"{number}st",
                2 => $"{number}nd",
                3 => $"{number}rd",
                _ => $"{number}th",
            };
        }
    }
}
