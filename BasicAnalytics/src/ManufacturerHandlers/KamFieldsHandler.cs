/*
 * Turns numeric manufacturer-specific M-Bus fields into ErrorFlag entries on the frame that
 * carries them. HandleField widens any integer field to an unsigned value, keeps the low 32 bits,
 * and picks a decoder by the field's exact Description text. HandleVifE21, HandleVifE22 and
 * HandleVifE25 treat the value as a bitmask and add one flag per recognised set bit. HandleVifE20
 * decodes four status bits plus four packed 3-bit duration codes, which MC21TimeFromInt turns into
 * text. The decoders touch no shared state; each appends to frame.ErrorFlagList and stamps every
 * flag with the field's timestamp.
 */
using System;
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;

namespace BasicAnalytics.ManufacturerHandlers;

/// <summary>
/// Stateless field handler: every decoder is static and writes only to the Frame it is given, so
/// one instance can serve any number of frames.
/// </summary>
internal sealed class KAMFieldsHandler : IFieldsHandler
{
    /// <summary>
    /// Returns true only when the field holds a supported integer type and its Description matches
    /// one of four exact strings. Either way the frame keeps any flags already added. A true result
    /// means the field was decoded, even if no bit was set and no flag was added.
    /// </summary>
    public bool HandleField(Frame frame, IField field)
    {
        // Signed 8- and 16-bit values are cast to their unsigned twin first, so their bit pattern
        // is zero-extended. For example, sbyte -1 becomes 0xFF, not 0xFFFFFFFF. Signed 32- and
        // 64-bit values are cast straight to ulong and so are sign-extended. Any non-integer field
        // type maps to null.
        var rawValue = field switch
        {
            Field<sbyte> f8 => (ulong)(byte)f8.Value,
            Field<byte> u8 => (ulong)u8.Value,
            Field<int> s32 => (ulong)s32.Value,
            Field<uint> u32 => (ulong)u32.Value,
            Field<short> s16 => (ulong)(ushort)s16.Value,
            Field<ushort> u16 => (ulong)u16.Value,
            Field<long> s64 => (ulong)s64.Value,
            Field<ulong> u64 => u64.Value,
            _ => (ulong?)null
        };
        // A null here means the field is not an integer type, such as a string or floating-point
        // field, so the field is declined before its description is looked at.
        if (rawValue == null) return false; // Not a field type we can handle
        
        // Keeps only the low 32 bits, in C#'s default unchecked context. A ulong of 0x1_0000_0001
        // becomes 1, and int -1 becomes 0xFFFFFFFF, which sets every bit tested by the decoders.
        var value = (uint)rawValue.Value;
        // May be null, and is passed through unchanged to every ErrorFlag this field produces.
        var timestamp = field.TimeStamp;

        // Matching is ordinal and exact on the whole description string, so any change in spacing,
        // case or hex digit case falls through to default.
        switch (field.Description)
        {
            // Each recognised description dispatches to its own decoder and then reports success,
            // whatever the decoder added.
            case "Manufacturer specific VIF: 0x22":
                HandleVifE22(frame, value, timestamp);
                return true;
            case "Manufacturer specific VIF: 0x20":
                HandleVifE20(frame, value, timestamp);
                return true;
            case "Manufacturer specific VIF: 0x21":
                HandleVifE21(frame, value, timestamp);
                return true;
            case "Manufacturer specific VIF: 0x25":
                HandleVifE25(frame, value, timestamp);
                return true;
            // An integer field with any other description is left alone, and false tells the
            // caller this handler did not process it.
            default:
                return false;
        }
    }

    /// <summary>
    /// Tests bits 0x01 to 0x20 and 0x80 one by one, in ascending order, so flags land in the list
    /// in bit order. There is no early return for zero, but a zero value fails every test and adds
    /// nothing.
    /// </summary>
    private static void HandleVifE21(Frame frame, uint val, DateTime? timestamp)
    {
        // The test is (val & mask) > 0 on an unsigned value, which is true exactly when that bit
        // is set.
        if ((val & 0x01) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Supply voltage interrupted",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.PowerFault,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x02) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Flow sensor with wrong flow direction",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.ReverseFlow,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x04) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t2 outside measuring range, switched off, or short-circuited",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x08) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t1 outside measuring range, switched off, or short-circuited",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x10) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Flow sensor with weak signal or air",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x20) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Wrong Δt (t1-t2)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        // This bit is the only one here with Error severity; every other flag this method adds is
        // Information.
        if ((val & 0x80) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Low battery level",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.PowerLow,
                Severity = ErrorFlagSeverity.Error,
                TimeStamp = timestamp
            });
    }

    /// <summary>
    /// Layout of the value: bits 0-3 are current-state bits for dry, reverse flow, leakage and
    /// burst. Bits 4-6, 7-9, 10-12 and 13-15 hold a 3-bit duration code for each of the same four
    /// conditions. Bits above 15 are ignored.
    /// </summary>
    private static void HandleVifE20(Frame frame, uint val, DateTime? timestamp)
    {
        // When all four state bits are set at once, the value means tamper. Only the Tamper flag
        // is added, and the duration fields are not decoded at all.
        if ((val & 0x0F) == 0x0F)
        {
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Tamper",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Tamper,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
            // Returning here keeps a tamper value from also producing four "current" condition
            // flags from the same low bits.
            return;
        }

        // Worked example for val 0x0421: dryTime = 0x42 & 7 = 2, reverseFlowTime = 8 & 7 = 0,
        // leakageTime = 1 & 7 = 1, burstTime = 0. Masking with 0x07 keeps every code in 0-7, the
        // full range MC21TimeFromInt accepts, so its throw branch cannot be reached from here.
        var dryTime = (val >> 4) & 0x07;
        var reverseFlowTime = (val >> 7) & 0x07;
        var leakageTime = (val >> 10) & 0x07;
        var burstTime = (val >> 13) & 0x07;
        // In the 0x0421 example only bit 0 is set, so isDry is true and the other three are false.
        var isDry = (val & 0x01) != 0;
        var isReverseFlow = (val & 0x02) != 0;
        var isLeakage = (val & 0x04) != 0;
        var isBurst = (val & 0x08) != 0;

        // A flag is added if the condition is active now or has a non-zero duration code. The
        // non-short-circuit | gives the same result as || because both sides are side-effect-free.
        // For 0x0421 this yields "Dry - 1 of the last 30+1 days".
        if ((dryTime != 0) | isDry)
        {
            // Historical means the duration code is non-zero while the current bit is clear. If
            // the current bit is set with code 0, the text reads "less than 1 hour of the last
            // 30+1 days".
            var isHistorical = !isDry;
            var desc = isHistorical ? "Historical dry" : "Dry";

            // The duration text always comes from this condition's own 3-bit code, not from the
            // other conditions' codes.
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = $"{desc} - " + MC21TimeFromInt(dryTime),
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.NoFlow,
                Severity = isDry ? ErrorFlagSeverity.Information : ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
        }

        // Same active-or-historical rule, applied to bit 0x02 and bits 7-9.
        if ((reverseFlowTime != 0) | isReverseFlow)
        {
            var isHistorical = !isReverseFlow;
            var desc = isHistorical ? "Historical reverse flow" : "Reverse flow";

            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = $"{desc} - " + MC21TimeFromInt(reverseFlowTime),
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.ReverseFlow,
                Severity = isReverseFlow ? ErrorFlagSeverity.Information : ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
        }

        // Same rule for bit 0x04 and bits 10-12. In the 0x0421 example this adds "Historical
        // leakage - 1-8 hours of the last 30+1 days", with Information severity because the
        // current bit is clear.
        if ((leakageTime != 0) | isLeakage)
        {
            var isHistorical = !isLeakage;
            var desc = isHistorical ? "Historical leakage" : "Leakage";

            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = $"{desc} - " + MC21TimeFromInt(leakageTime),
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = isLeakage ? ErrorFlagSeverity.Warning : ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
        }

        // Same rule for bit 0x08 and bits 13-15. The flag uses the Leakage category, the same as
        // the leakage flag above.
        if ((burstTime != 0) | isBurst)
        {
            var isHistorical = !isBurst;
            var desc = isHistorical ? "Historical burst" : "Burst";

            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = $"{desc} - " + MC21TimeFromInt(burstTime),
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = isBurst ? ErrorFlagSeverity.Information : ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
        }
    }

    /// <summary>
    /// Decodes a 32-bit mask, testing each bit from 0x01 up to 0x80000000 in ascending order, so
    /// several set bits give several flags in bit order. For example, val 0x3 adds "Supply voltage
    /// interrupted" and then "Low battery level".
    /// </summary>
    private static void HandleVifE22(Frame frame, uint val, DateTime? timestamp)
    {
        // A zero value can set no flag, so the guard only skips the bit tests. The handler has
        // already chosen to report the field as handled.
        if (val == 0) return;

        // Bits 0x01 to 0x80 cover supply, battery, external alarm and the t1/t2 temperature sensor
        // states.
        if ((val & 0x01) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Supply voltage interrupted",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.PowerFault,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x02) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Low battery level",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.PowerLow,
                Severity = ErrorFlagSeverity.Error,
                TimeStamp = timestamp
            });

        if ((val & 0x04) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "External alarm",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Other,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x08) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t1 above measuring range or switched off",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x10) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t2 above measuring range or switched off",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x20) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t1 below measuring range or short-circuited",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x40) > 0)
        {
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t2 below measuring range or short-circuited",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
        }

        if ((val & 0x80) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Wrong Δt (t1-t2)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        // Bits 0x100 to 0x800 describe the V1 flow sensor: air, direction, signal, and increased
        // flow.
        if ((val & 0x100) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1 air",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.NoFlow,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x200) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1 wrong flow direction",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.ReverseFlow,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x400) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1 flow sensor signal too low",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        // This flag and the V2 increased-flow flag below are the only two in this method that use
        // the Overflow category.
        if ((val & 0x800) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1 increased flow (flow1 > qs, for more than 1 hour)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Overflow,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x1000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "In-A1 leakage in the system",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x2000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "In-B1 leakage in the system",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x4000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "In-A1/A2 external alarm",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Other,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x8000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "In-B1/B2 external alarm",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Other,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        // Bits 0x10000 and above mix V1/V2 communication and pulse-figure states, extra leakage
        // inputs, t3 sensor limits, and the V1/V2 burst and leakage comparisons.
        if ((val & 0x10000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1 communication error",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x20000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1 wrong pulse figure",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x40000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "In-A2 leakage in the system",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x80000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "In-B2 leakage in the system",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x100000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t3 above measuring range or switched off",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x200000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "t3 below measuring range or short-circuited",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x400000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V2 communication error",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x800000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V2 wrong pulse figure",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x1000000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V2 air",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.NoFlow,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x2000000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V2 wrong flow direction",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.ReverseFlow,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x8000000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V2 increased flow (flow2 > qs, for more than 1 hour)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Overflow,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        // The four highest bits pair up as burst or leakage, each with a loss or penetration
        // variant, and all use Leakage category with Warning severity.
        if ((val & 0x10000000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1/V2 burst, water loss (flow1 > flow2)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x20000000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1/V2 burst, water penetration (flow1 < flow2)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        if ((val & 0x40000000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1/V2 leakage, water loss (M1 > M2)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        // 0x80000000 is a uint literal, so the test works on the top bit of the unsigned value
        // without any sign problem.
        if ((val & 0x80000000) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "V1/V2 leakage, water penetration (M1 < M2)",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });
    }
    
    /// <summary>
    /// Decodes a mask of bits 0x01 to 0x800, one flag per set bit in ascending order. The low four
    /// bits here are plain independent flags; unlike HandleVifE20, all four set at once does not
    /// mean tamper, and bit 0x10 carries tamper instead.
    /// </summary>
    private static void HandleVifE25(Frame frame, uint val, DateTime? timestamp)
    {
        // Zero sets no bit, so returning early changes nothing in the result.
        if (val == 0) return;

        // Current dry state only; no duration code is decoded for this field.
        if ((val & 0x01) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Dry",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.NoFlow,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
    
        if ((val & 0x02) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Reverse",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.ReverseFlow,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
    
        if ((val & 0x04) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Leak",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });
    
        if ((val & 0x08) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Burst",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Leakage,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });
    
        if ((val & 0x10) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Tamper",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Tamper,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
    
        if ((val & 0x20) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Low battery",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.PowerLow,
                Severity = ErrorFlagSeverity.Error,
                TimeStamp = timestamp
            });

        if ((val & 0x40) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Low ambient temperature",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Error,
                TimeStamp = timestamp
            });

        if ((val & 0x80) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "High ambient temperature",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Error,
                TimeStamp = timestamp
            });

        // Bits 0x100 to 0x800 cover flow above Q4, ultrasonic interruption, no consumption and
        // hardware failure. Together with the Error-severity battery and ambient-temperature flags
        // above, they end the recognised range; higher bits are ignored.
        if ((val & 0x100) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Flow above Q4",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.Overflow,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x200) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Ultrasonic interruption",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });

        if ((val & 0x400) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "No consumption",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.NoFlow,
                Severity = ErrorFlagSeverity.Warning,
                TimeStamp = timestamp
            });

        // The category member is used exactly as it is named in ErrorFlagCategory.
        if ((val & 0x800) > 0)
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Message = "Hardware failure",
                Source = ErrorSource.ManufacturerSpecific,
                Category = ErrorFlagCategory.HardwareOrSofwareError,
                Severity = ErrorFlagSeverity.Information,
                TimeStamp = timestamp
            });
    }

    /// <summary>
    /// Maps a 3-bit duration code to a fixed phrase, so 2 gives "1 of the last 30+1 days". Callers
    /// append the phrase after "&lt;condition&gt; - ". Any value above 7 throws
    /// ArgumentOutOfRangeException naming val, which HandleVifE20's 0x07 masks never produce.
    /// </summary>
    private static string MC21TimeFromInt(uint val) =>
        val switch
        {
            0 => "less than 1 hour of the last 30+1 days",
            1 => "1-8 hours of the last 30+1 days",
            2 => "1 of the last 30+1 days",
            3 => "2-3 of the last 30+1 days",
            4 => "4-7 of the last 30+1 days",
            5 => "8-14 of the last 30+1 days",
            6 => "15-21 of the last 30+1 days",
            7 => "22 or more of the last 30+1 days",
            _ => throw new ArgumentOutOfRangeException(nameof(val))
        };
}
