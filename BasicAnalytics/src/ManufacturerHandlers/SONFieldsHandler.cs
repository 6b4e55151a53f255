/*
 * Turns a manufacturer status word into error flags on a frame. HandleField first narrows any 8-,
 * 16- or 32-bit integer field to a uint without sign extension, so the bit positions match the
 * width the field was sent with. It then picks the status record by its description text and
 * passes the value and the field's timestamp to HandleVifE2C. HandleVifE2C tests fixed bit masks
 * and appends one flag per set bit to the frame's ErrorFlagList. The class holds no state of its
 * own, so the frame is the only thing the two methods share and calls do not depend on each other.
 */
using MeterBus;
using DLField=MilaTix.PayloadPluginBase.DataTypes.IField;
using DLErrorFlagSeverity=MilaTix.PayloadPluginBase.DataTypes.ErrorFlagSeverity;
using DLErrorFlagCategory=MilaTix.PayloadPluginBase.DataTypes.ErrorFlagCategory;
using DLErrorFlag=MilaTix.PayloadPluginBase.DataTypes.ErrorFlag;
using DLErrorSource=MilaTix.PayloadPluginBase.DataTypes.ErrorSource;

namespace BasicAnalytics.ManufacturerHandlers
{
    /// <summary>
    /// Turns the maker's status word, sent as a manufacturer-specific VIF, into error flags on the
    /// frame.
    /// </summary>
    internal sealed class SONFieldsHandler : IFieldsHandler
    {
        /// <summary>
        /// Returns true only when the field was consumed as the status word. A false return also
        /// covers non-integer and 64-bit fields.
        /// </summary>
        public bool HandleField(Frame frame, DLField field)
        {
            // Each case either assigns val or returns, so val is always set by the time the
            // description is checked. For example, a byte field holding 5 gives val 5.
            uint val;
            // Each case names a different type argument of Field, so at most one case can match
            // and their order does not change the result. The field's width also limits which bits
            // can be set: a byte or sbyte field can only reach bits 0 to 7, so it can never raise
            // the summary, power, module or protocol flags.
            switch (field)
            {
                // Signed values are reinterpreted through their unsigned type of the same width,
                // so the bits are not sign-extended. For example, sbyte -1 becomes 255, not
                // 0xFFFFFFFF, which keeps bits above the field width clear.
                case Field<sbyte> i8:
                    val = (byte)i8.Value;
                    break;
                case Field<byte> u8:
                    val = u8.Value;
                    break;
                case Field<int> i32:
                    // Casting int to uint keeps all 32 bits, so a negative value sets the high
                    // bits.
                    val = (uint)i32.Value;
                    break;
                case Field<uint> u32:
                    val = u32.Value;
                    break;
                case Field<short> i16:
                    // The same masking applies at 16 bits. For example, short -2 becomes 65534
                    // (0xFFFE), not 0xFFFFFFFE, so a 16-bit field can never set bits 16 to 22.
                    val = (ushort)i16.Value;
                    break;
                case Field<ushort> u16:
                    val = u16.Value;
                    break;
                default:
                    // The description is never checked for these types, so a field with the status
                    // description but a long, decimal or string value returns false here and adds
                    // no flags.
                    return false;
            }
            // Every flag raised from this field carries the field's timestamp, which may be null.
            var ts = field.TimeStamp;
            // The string switch compares exactly and is case-sensitive. A null description matches
            // no case and falls through to return false without an exception.
            switch (field.Description)
            {
                // The description text is the key that identifies the status record. If the
                // decoder's wording changes, this case no longer matches and the field is reported
                // as unhandled.
                case "Manufacturer specific VIF: 0x2C":
                    // Only the narrowed value and the timestamp are passed on. The field object
                    // itself is not added to the frame here.
                    HandleVifE2C(frame, val, ts);
                    // The field counts as consumed even when val is 0 and no flag is added.
                    return true;
            }
            // Integer fields with any other description return false and leave the frame
            // unchanged.
            return false;
        }
        /// <summary>
        /// Each set bit adds its own flag, so one word can raise several flags. They are added in
        /// ascending bit order. A value of 0 adds nothing, and flags already in the list are
        /// neither cleared nor de-duplicated.
        /// </summary>
        static void HandleVifE2C(Frame frame, uint val, DateTime? timestamp)
        {
            // Bits 0 to 3 are analog front-end faults and are reported as internal warnings.
            if ((val & 0b0000_0000_0000_0000_0000_0001) > 0)
            {
                // Each test ANDs a single-bit mask with the uint value, and for an unsigned value
                // "> 0" means the bit is set. For example, val 0x205 has bits 0, 2 and 9 set, so
                // it adds "AD ref1 error", "AD Pt sensor 1" and "Flow in saturation" in that
                // order. Each flag is a new object that carries the same timestamp.
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "AD ref1 error",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0000_0000_0000_0000_0010) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "AD ref2 error",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bits 2 and 3 use the same category and severity as the two reference bits and differ
            // only in their message.
            if ((val & 0b0000_0000_0000_0000_0000_0100) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "AD Pt sensor 1",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0000_0000_0000_0000_1000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "AD Pt sensor 2",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bits 4 to 7 are temperature range limits and are reported as functional warnings.
            if ((val & 0b0000_0000_0000_0000_0001_0000) > 0)
            {
                // Each of bits 4 to 7 adds a Warning in the SensorOutOfRange category. The code
                // does not treat the paired min and max bits as exclusive. For example, val 0x30
                // adds both "Temperature 1 below min" and "Temperature 1 above max".
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Temperature 1 below min",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.SensorOutOfRange,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0000_0000_0000_0010_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Temperature 1 above max",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.SensorOutOfRange,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0000_0000_0000_0100_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Temperature 2 below min",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.SensorOutOfRange,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0000_0000_0000_1000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Temperature 2 above max",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.SensorOutOfRange,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bit 8 is a summary bit and is reported on its own, in addition to any individual
            // bits that are also set.
            if ((val & 0b0000_0000_0000_0001_0000_0000) > 0)
            {
                // This flag depends only on bit 8. If bits 0 to 7 are set while bit 8 is clear, no
                // summary flag is added. If bit 8 is set alone, only this flag appears.
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Sum of all temperatures and AD errors",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.SensorOutOfRange,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bit 9 is the only flag raised with Error severity.
            if ((val & 0b0000_0000_0000_0010_0000_0000) > 0)
            {
                // This check uses the Overflow category and Error severity. A 16-bit field can
                // reach it, for example ushort 512.
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Flow in saturation",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.Overflow,
                        Severity = DLErrorFlagSeverity.Error,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bits 10 and 11 are raised under the tampering and power categories.
            if ((val & 0b0000_0000_0000_0100_0000_0000) > 0)
            {
                // This flag is a Warning in the Tamper category. It appears for any value with
                // 0x400 set, whatever the other bits are.
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Case is open",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.Tamper,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0000_0000_1000_0000_0000) > 0)
            {
                // This flag is a Warning in the PowerLow category, raised from mask 0x800.
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Main power cut",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.PowerLow,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bits 12 and 13 are module faults.
            if ((val & 0b0000_0000_0001_0000_0000_0000) > 0)
            {
                // Module faults share the HardwareOrSofwareError category and Warning severity
                // with the analog front-end bits, so only the message tells them apart.
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Module 1 error",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0000_0010_0000_0000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Module 2 error",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bit 15 is a radio fault. Bit 14 has no check, so it never raises a flag.
            if ((val & 0b0000_0000_1000_0000_0000_0000) > 0)
            {
                // Bit 15 is the top bit of a 16-bit field. For example, short -32768 becomes
                // 0x8000 and adds only "Radio error".
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Radio error",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Warning,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bits 16 to 22 are protocol and access faults and are all raised as Critical. No bit
            // above 22 is checked.
            if ((val & 0b0000_0001_0000_0000_0000_0000) > 0)
            {
                // Each of bits 16 to 22 adds a flag with Alarm severity in the
                // HardwareOrSofwareError category. Only int and uint fields can reach these bits.
                // For example, uint 65536 (0x10000) adds "Unknown C field" and nothing else.
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Unknown C field",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Alarm,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_0010_0000_0000_0000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Unknown CI field",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Alarm,
                        TimeStamp = timestamp
                    }
                );
            }
            // Bit 18, mask 0x40000, adds the same Alarm and category as the other protocol bits.
            if ((val & 0b0000_0100_0000_0000_0000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Unknown record",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Alarm,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0000_1000_0000_0000_0000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Access right violation",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Alarm,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0001_0000_0000_0000_0000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Bad record size",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Alarm,
                        TimeStamp = timestamp
                    }
                );
            }
            if ((val & 0b0010_0000_0000_0000_0000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Bad record value",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Alarm,
                        TimeStamp = timestamp
                    }
                );
            }
            // This is the highest bit tested, mask 0x400000. Bits 23 to 31 add nothing. For
            // example, int -1 becomes 0xFFFFFFFF and adds 22 flags, one for each checked bit from
            // 0 to 22 except bit 14.
            if ((val & 0b0100_0000_0000_0000_0000_0000) > 0)
            {
                frame.ErrorFlagList.Add(
                    new DLErrorFlag()
                    {
                        Message = "Incorrect password",
                        Source = DLErrorSource.ManufacturerSpecific,
                        Category = DLErrorFlagCategory.HardwareOrSofwareError,
                        Severity = DLErrorFlagSeverity.Alarm,
                        TimeStamp = timestamp
                    }
                );
            }
        }
    }
}
