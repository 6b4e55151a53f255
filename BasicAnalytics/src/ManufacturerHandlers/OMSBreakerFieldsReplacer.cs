/*
 * Replaces a breaker frame's storage-0 remote-control field with a text control state. HandleFrame
 * copies the fields, clears the frame and adds each field back in order. Which subunit is replaced
 * depends on the frame's Device value: subunit 0 for Device 32 and subunit 1 for Device 2.
 * BreakerState maps the raw value to text, and all other fields pass through unchanged.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal sealed class OMSBreakerFieldsReplacer : IFieldsReplacer
    {
        public void HandleFrame(Frame frame)
        {
            List<IField> tempList = new List<IField>(frame.Fields);
            frame.Clear();
            foreach (IField f in tempList) {
                switch (f.Description) {
                    case "Remote control": {
                            switch (f.SubUnit) {
                                case 0:
                                    // A subunit-0 field on any Device other than 32 falls to
                                    // default and is kept.
                                    if (f.Storage == 0 && frame.Device == 32) {
                                        frame.Add(new Field<string>(BreakerState(f.ValueObject), "Breaker internal control state", function: (int)f.Function));
                                    } else { goto default; }
                                    break;
                                case 1:
                                    // Both Device cases give the same label and keep the original
                                    // Function value.
                                    if (f.Storage == 0 && frame.Device == 2) {
                                        frame.Add(new Field<string>(BreakerState(f.ValueObject), "Breaker internal control state", function: (int)f.Function));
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

        /// <summary>
        /// Integers are decoded, with 0 to 2 meaning off/on/turning on. Other values, other types
        /// and null give "reserved".
        /// </summary>
        private static string BreakerState(object o) {
            // Only the listed integer types are decoded. Because null fails every type check, it
            // falls through to "reserved", as do decimals and strings.
            if (o is sbyte or byte or short or ushort or int or uint or long or ulong) {
                // Converting to decimal lets one switch handle every integer width, including
                // ulong values above the long range. For example, a byte 1 gives "on" and a ulong
                // 5 gives "reserved".
                return Convert.ToDecimal(o) switch
                {
                    0 => "off",
                    1 => "on",
                    2 => "turning on",
                    _ => "reserved",
                };
            }
            return "reserved";                
        }
    }
}
