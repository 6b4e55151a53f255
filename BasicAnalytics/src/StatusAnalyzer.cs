/*
 * Turns a decoded meter frame's link-layer status byte and its error-related data records into
 * ErrorFlag entries, which are appended to frame.ErrorFlagList. Analyze is the only public entry
 * and runs in order. It maps status bits to standard meanings, then lets a handler picked by
 * manufacturer code, device and version decode the status byte, and otherwise adds generic
 * numbered entries through BuildManufacturerFlag. It then walks frame.Fields and decodes "Error
 * flags" records in one of three ways: the standard EF1–EF3 chain, fixed per-manufacturer bit or
 * code tables, or a byte walk that numbers each set bit from 4 upward and looks the number up in
 * BuildManufacturerFlag. No state is kept between calls; the frame is the only thing the steps
 * share, and because HandleMEH clears the list, which entries survive depends on the order of the
 * stages.
 */
using BasicAnalytics.ManufacturerHandlers;
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System;
using System.Linq;
using System.Numerics;

namespace BasicAnalytics
{
    /// <summary>
    /// Maps the link-layer status byte and the "Error flags" data fields of a frame to ErrorFlag
    /// entries on frame.ErrorFlagList. Each bit is first given its standard meaning. Manufacturer
    /// and model tables then add to those meanings or, for MEH, replace them.
    /// </summary>
    public static class StatusAnalyzer
    {
        /// <summary>
        /// Bit layout of the first standard error-flag byte. Bit 7 (More) says that a second byte
        /// follows. HandleStandardInteger uses it to decide how many bytes the standard part takes
        /// up.
        /// </summary>
        [Flags]
        enum EF1Byte : byte
        {
            /// <summary>
            /// Bit 0 of the first standard byte. A first byte of 0x41 sets this bit and
            /// MagneticTamper together, so HandleStandardEF1 adds two entries, both with category
            /// Tamper and severity Error.
            /// </summary>
            MechanicalTamper = 0b0000_0001,
            BatteryLow = 0b0000_0010,
            ExternalAlarm = 0b0000_0100,
            BatteryCut = 0b0000_1000,
            /// <summary>
            /// Bit 4, value 0x10. HandleStandardEF1 gives it category HardwareOrSofwareError, the
            /// same category it uses for ConnectionInterrupt, so the two can only be told apart by
            /// their message text.
            /// </summary>
            HardwareSoftwareError = 0b0001_0000,
            ConnectionInterrupt = 0b0010_0000,
            MagneticTamper = 0b0100_0000,
            /// <summary>
            /// Never becomes an ErrorFlag itself; it only steers the chain. A first byte of 0x82
            /// gives one Battery low entry, and the next byte is then read as EF2 instead of being
            /// left to the manufacturer decoding.
            /// </summary>
            More = 0b1000_0000
        }

        /// <summary>
        /// Second standard error-flag byte. It is read only when EF1Byte.More was set, and its own
        /// bit 7 chains on to EF3Byte.
        /// </summary>
        [Flags]
        enum EF2Byte : byte
        {
            /// <summary>
            /// Bit 0 of the second byte, which sits in bits 8 to 15 of the field value. A field
            /// value of 0x0180 reaches it, because EF1 = 0x80 has More set and EF2 = 0x01 is then
            /// read.
            /// </summary>
            UnauthorizedAccess = 0b0000_0001,
            CreditLimitExceeded = 0b0000_0010,
            /// <summary>
            /// Bit 2 of EF2. A field value of 0x0480 reaches it and yields a Leakage entry with
            /// severity Alarm, the same severity HandleStandardEF2 gives NoFlow.
            /// </summary>
            Leakage = 0b0000_0100,
            NoFlow = 0b0000_1000,
            ConsumptionOutOfRange = 0b0001_0000,
            SensorOutOfRange = 0b0010_0000,
            ClockSyncError = 0b0100_0000,
            /// <summary>
            /// When this bit is set, HandleStandardInteger reads bits 16 to 23 as EF3. In a 16-bit
            /// field those bits are always zero, so the chain stops at EF3 and 3 is returned,
            /// leaving no manufacturer byte.
            /// </summary>
            More = 0b1000_0000
        }

        /// <summary>
        /// Third standard error-flag byte, holding the historical counterparts of the EF1/EF2
        /// conditions. If its More bit is set, HandleStandardInteger reports 4 bytes used, so no
        /// manufacturer-specific byte is left in a 32-bit field.
        /// </summary>
        [Flags]
        enum EF3Byte : byte
        {
            /// <summary>
            /// The third byte is bits 16 to 23 of the field value. A value of 0x018080 makes EF1
            /// and EF2 both chain on, and EF3 = 0x01 then sets this bit.
            /// </summary>
            HistoricalMechanicalTamper = 0b0000_0001,
            HistoricalMagneticTamper = 0b0000_0010,
            HistoricalConnectionInterrupt = 0b0000_0100,
            HistoricalExternalAlarm = 0b0000_1000,
            /// <summary>
            /// This bit and the two below it are reported with severity Warning. The four lower
            /// historical bits are reported with severity Error.
            /// </summary>
            HistoricalLeakage = 0b0001_0000,
            HistoricalNoFlow = 0b0010_0000,
            HistoricalSensorOutOfRange = 0b0100_0000,
            /// <summary>
            /// With this bit set, all four bytes of a 32-bit field count as standard. For example,
            /// 0x80808080 returns 4, and the manufacturer loop in Analyze then runs zero times.
            /// </summary>
            More = 0b1000_0000
        }

        /// <summary>
        /// Adds flags to frame.ErrorFlagList and never removes any, except through HandleMEH.
        /// Calling it twice on the same frame therefore doubles the entries. Runs in four stages:
        /// standard status-byte bits, manufacturer handlers for the status byte, a generic fallback
        /// for Mfr1..Mfr3, then the "Error flags" and related data fields.
        /// </summary>
        public static void Analyze(Frame frame)
        {
            // Throws before any entry is added, so a null frame never leaves a partly filled list
            // behind.
            ArgumentNullException.ThrowIfNull(frame, nameof(frame));

            // A frame without a status byte (no TPL header) reads as status 0, so only its data
            // records add flags.
            var sb = (StatusByte)(frame.Status ?? 0);

            // B0 and B1 together form one two-bit code, so the combined case has to be tested
            // first. If it came later, the single-bit branches would also report "busy" or "error"
            // for the alarm code.
            if (sb.HasFlag(StatusByte.B0) && sb.HasFlag(StatusByte.B1))
            {
                // Both application bits are set, so one entry with severity Alarm is added.
                // Entries built from the status byte set no TimeStamp, unlike the entries built
                // from data fields later.
                frame.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.Status,
                    Message = "Alarm",
                    Explanation = "Abnormal condition for working device",
                    Severity = ErrorFlagSeverity.Alarm
                });
            }
            else if (sb.HasFlag(StatusByte.B0))
            {
                // Only B0 is set. Unlike the other two application-state entries, this one carries
                // no Explanation.
                frame.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.Status,
                    Message = "Application busy",
                    Severity = ErrorFlagSeverity.Error
                });
            }
            else if (sb.HasFlag(StatusByte.B1))
            {
                // Only B1 is set. Per frame, at most one of these three application entries is
                // added.
                frame.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.Status,
                    Message = "Application error",
                    Explanation = "Device could not interpret last received command",
                    Severity = ErrorFlagSeverity.Error
                });
            }
            
            // The four single-bit checks below are independent of each other and of the
            // application code above. A status with B0, B1 and LowPower set gets both "Alarm" and
            // "Power low".
            if (sb.HasFlag(StatusByte.LowPower))
            {
                // Category PowerLow lets callers group this entry with the battery entries from
                // error-flag fields. For MEH versions 0x21 and 0x26, HandleMEH later removes it
                // again together with every other status entry.
                frame.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.Status,
                    Message = "Power low",
                    Explanation = "Interruption in external power supply or battery near end of life",
                    Category = ErrorFlagCategory.PowerLow,
                    Severity = ErrorFlagSeverity.Warning
                });
            }
            
            if (sb.HasFlag(StatusByte.PermanentError))
            {
                // This is the only standard status entry with category ServiceRequired.
                // Manufacturer handlers that also read this bit, such as the Sharky table, add
                // their own entry beside it rather than replacing it.
                frame.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.Status,
                    Message = "Permanent error",
                    Explanation = "Device has failed and onsite service is required to restore normal operation",
                    Category = ErrorFlagCategory.ServiceRequired,
                    Severity = ErrorFlagSeverity.Error
                });
            }
            
            if (sb.HasFlag(StatusByte.TemporaryError))
            {
                // TemporaryError is also part of the Sharky and Hydrus codes. Those handlers add
                // their own entry, and this standard Warning stays in the list next to it.
                frame.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.Status,
                    Message = "Temporary error",
                    Explanation = "Device is experiencing a problem which may dissapear without service",
                    Severity = ErrorFlagSeverity.Warning
                });
            }

            // True once a manufacturer handler has taken over the Mfr1..Mfr3 bits. That stops the
            // generic "Manufacturer specific status flag N" entries from being added on top of the
            // handler's own meanings.
            bool processed = false;

            // MEH is checked on the radio header before the link-layer manufacturer. A MEH radio
            // module can then claim the frame even when the meter behind it reports another
            // manufacturer. HandleMEH returns false for unknown versions, and the switch below
            // then still runs.
            if (frame.Radio?.Manufacturer == "MEH")
            {
                // A true result skips both the manufacturer switch and the generic Mfr entries.
                // Even though only the radio manufacturer matched here, the version HandleMEH
                // tests is frame.Version.
                processed = HandleMEH(frame, sb);
            }

            // Skipped once MEH has claimed the frame. If frame.Manufacturer is also "MEH" and the
            // radio check returned false, HandleMEH runs again below with the same inputs and
            // returns false again without touching the list.
            if(!processed)
            {
                // Each handler returns true only for device/version combinations it knows. For
                // anything else it returns false, and the generic fallback below then covers the
                // Mfr bits.
                switch(frame.Manufacturer)
                {
                    case "LAS":
                        // Lansen returns true only for the device and version pairs in its table.
                        // For the others it returns false and the generic Mfr entries follow.
                        processed = HandleLansen(frame, sb);
                        break;

                    case "BMT":
                        // BMT devices are passed to BMTStatusHandler; the result is whatever that
                        // handler returns, and any other device gives false.
                        processed = HandleBMT(frame, sb);
                        break;


                    case "SON":
                        // Sontex returns true only for version 0x46.
                        processed = HandleSontex(frame, sb);
                        break;

                    case "MEH":
                        // Reached when the radio manufacturer is not MEH, or when it is but
                        // HandleMEH already returned false for this version.
                        processed = HandleMEH(frame, sb);
                        break;

                    case "DME":
                        // Version 0x70 selects the Hydrus table. Every other DME version is
                        // decoded with the Sharky table, including versions no table was written
                        // for.
                        if(frame.Version == 0x70)
                        {
                            // HandleDMEHydrus always returns true, even when a non-zero error
                            // field made it skip the status byte. DME frames with version 0x70
                            // therefore never get the generic "Manufacturer specific status flag"
                            // entries.
                            processed = HandleDMEHydrus(frame, sb);
                        }
                        else
                        {
                            // HandleDMESharky always returns true as well. A DME status whose bits
                            // match no Sharky code therefore reports nothing for Mfr1 to Mfr3.
                            processed = HandleDMESharky(frame, sb);
                        }
                        break;

                    case "DFS":
                        // Only DFS device 4 with version 0x2F shares the Sharky encoding. Other
                        // DFS frames stay unprocessed and fall through to the generic Mfr flags.
                        if(frame.Device == 4 && frame.Version == 0x2F)
                        {
                            // Uses the same code table as DME. Once it runs, this DFS frame's Mfr
                            // bits are never reported generically, whether or not a code matched.
                            processed = HandleDMESharky(frame, sb);
                        }
                        break;
                }
            }

            // Reached for any manufacturer not listed in the switch, and for a listed one whose
            // handler returned false. For example, a SON frame of a version other than 0x46 gets
            // up to three generic entries here.
            if(!processed)
            {
                // Mfr1..Mfr3 are passed as numbers 1..3. BuildManufacturerFlag keeps 1..3 for
                // these status-byte bits, and error-flag field bits start at 4, so the two sets of
                // numbers never overlap.
                if (sb.HasFlag(StatusByte.Mfr1))
                {
                    // BuildManufacturerFlag can still return a specific meaning for these small
                    // numbers. For example, EYE with device 0x1B maps number 1 to a temperature
                    // sensor error.
                    frame.ErrorFlagList.Add(BuildManufacturerFlag(
                        frame.Manufacturer,
                        frame.Version,
                        frame.Device,
                        1));
                }

                if (sb.HasFlag(StatusByte.Mfr2))
                {
                    // Number 2. For EYE device 0x1B this is the humidity sensor error.
                    // Manufacturers without a matching table get the generic text with source
                    // Status, because the number is at most 3.
                    frame.ErrorFlagList.Add(BuildManufacturerFlag(
                        frame.Manufacturer,
                        frame.Version,
                        frame.Device,
                        2));
                }

                if (sb.HasFlag(StatusByte.Mfr3))
                {
                    // Number 3. For EYE device 0x1B this is demounting. Like every status-byte
                    // entry, the result is added without a TimeStamp.
                    frame.ErrorFlagList.Add(BuildManufacturerFlag(
                        frame.Manufacturer,
                        frame.Version,
                        frame.Device,
                        3));
                }
                
            }

            // Second stage: the data records. Only fields whose Description matches exactly are
            // looked at. The match is case-sensitive, so a renamed description in the parser
            // silently disables that decoding.
            foreach (var field in frame.Fields)
            {
                // Description is compared with ==, so a field whose Description is null fails this
                // test and the two branches below, and adds nothing.
                if (field.Description == "Error flags")
                {
                    // A ManufacturerSpecific extension marks a mixed field. The low bytes follow
                    // the standard EF1/EF2/EF3 chain and the remaining bytes are manufacturer
                    // bits.
                    if (field.HasExtension(ValueExtension.ManufacturerSpecific))
                    {
                        // The 32-bit form is tried first. A field that is neither uint nor ushort,
                        // such as a single byte, adds nothing at all on this mixed path.
                        MeterBus.Field<uint>? f = field as MeterBus.Field<uint>;

                        // A 16-bit field has room for only one byte after a single standard byte.
                        // If the standard chain uses two bytes (n == 2), nothing is left for
                        // manufacturer bits.
                        if(f == null)
                        {
                            // A ushort value is widened to uint when passed to
                            // HandleStandardInteger, so bytes 2 and 3 are read as zero.
                            MeterBus.Field<ushort>? f2 = field as MeterBus.Field<ushort>;
                            if (f2 != null)
                            {
                                // In a 16-bit field n can be 1, 2 or 3. It is 3 when EF2 sets
                                // More, because the EF3 byte is then read from the zero upper half
                                // and does not chain further.
                                int n = HandleStandardInteger(frame, f2.Value, f2.TimeStamp);
                                // Only n == 1 leaves the high byte free. Example: 0x0402 has EF1 =
                                // 0x02 without More, which gives Battery low and n = 1. The high
                                // byte 0x04 then becomes manufacturer index 0 with bit 2 set,
                                // which is flag number 6.
                                if(n == 1)
                                {
                                    // High byte of the 16-bit value, e.g. 0x0481 gives 0x04. It is
                                    // passed as manufacturer byte index 0, so its bit 0 maps to
                                    // flag number 4.
                                    byte b = (byte)((f2.Value >> (8)) & 0xFF);
                                    HandleMfrSpecificErrorFlagsByte(frame, b, 0, f2.TimeStamp);
                                }
                            }
                        }
                        else
                        {
                            // Example: 0x00110001 has EF1 = 0x01 without More, so n = 1 and one
                            // Mechanical tamper entry is added. Bytes 1 to 3 are 0x00, 0x11 and
                            // 0x00, so only byte 2, at index 1, yields flags, with numbers 12 and
                            // 16.
                            int n = HandleStandardInteger(frame, f.Value, f.TimeStamp);
                            // Bytes below n belong to the standard chain. The rest are renumbered
                            // from index 0. Example: n = 2 means bytes 2 and 3 become manufacturer
                            // indices 0 and 1, i.e. flag numbers 4..11 and 12..19.
                            for (int i = n; i < 4; i++)
                            {
                                // i never exceeds 3, so the largest shift is 24 bits, which
                                // selects the top byte of the uint.
                                byte b = (byte)((f.Value >> (i * 8)) & 0xFF);
                                // Subtracting n renumbers the bytes so that the first byte after
                                // the standard chain always starts at flag number 4, whatever n
                                // is.
                                HandleMfrSpecificErrorFlagsByte(frame, b, i - n, f.TimeStamp);
                            }
                        }
                    }
                    else if(frame.Manufacturer == "EFE")
                    {
                        // EFE error flags come as a single byte with a fixed bit meaning. Any
                        // other field width is ignored.
                        var f = field as MeterBus.Field<byte>;
                        // Any other width, including a 16-bit field, adds nothing for EFE on this
                        // path. An EFE field that carries the ManufacturerSpecific extension took
                        // the mixed branch above instead.
                        if (f != null)
                        {
                            // Seven bits are mapped, 0x01 to 0x40; bit 0x80 has no entry. Example:
                            // 0x05 yields the forward-flow sensor entry and the reference sensor
                            // entry.
                            if ((f.Value & 0x0001) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Forward flow temperature sensor fault/not connected",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            // Example: 0x03 gives this entry and the forward-flow one, both filed
                            // as SensorOutOfRange with severity Error.
                            if ((f.Value & 0x0002) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Return flow temperature sensor fault/not connected",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x0004) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Reference temperature sensor fault",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            // The four low bits, 0x01 to 0x08, all use category SensorOutOfRange.
                            if ((f.Value & 0x0008) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Sensors switched",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x0010) > 0)
                            {
                                // Bits 0x10, 0x20 and 0x40 switch to category
                                // HardwareOrSofwareError. Severity stays Error for every mapped
                                // EFE error-flag bit.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Instrument has been reset",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x0020) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "E2PROM fault",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x0040) > 0)
                            {
                                // This is the highest mapped bit. A value of 0xFF gives seven
                                // entries, because 0x80 is never tested.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Checksum fault",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }
                        }
                    }
                    else
                    {
                        // ZRI version 0x88 packs codes, not single bits, into 16 bits. Bits 0-3,
                        // 4-7 and 8-11 each hold an enumerated code, bits 12-14 hold another, and
                        // bit 15 is a separate flag. Any other width falls back to the generic
                        // per-bit decoding.
                        if(frame.Manufacturer == "ZRI" && frame.Version == 0x88)
                        {
                            // Only the 16-bit form is read as packed codes. Other widths use the
                            // numbered-bit walk, whose ZRI table in BuildManufacturerFlag applies
                            // only to device 0x07, so other ZRI devices get generic texts.
                            MeterBus.Field<ushort>? f = field as MeterBus.Field<ushort>;
                            if(f == null)
                            {
                                // The widest type is tried first, and each narrower type only when
                                // the cast before it failed, so at most one branch decodes the
                                // field.
                                MeterBus.Field<BigInteger>? f2 = field as MeterBus.Field<BigInteger>;
                                if (f2 != null)
                                {
                                    // A BigInteger goes through the byte walk, which stops at the
                                    // highest non-zero byte however wide the value is.
                                    HandleMfrSpecificErrorFlags(frame, f2.Value, f2.TimeStamp);
                                }
                                else
                                {
                                    MeterBus.Field<ulong>? f3 = field as MeterBus.Field<ulong>;
                                    if (f3 != null)
                                    {
                                        HandleMfrSpecificErrorFlags(frame, f3.Value, f3.TimeStamp);
                                    }
                                    else
                                    {
                                        MeterBus.Field<uint>? f4 = field as MeterBus.Field<uint>;
                                        if (f4 != null)
                                        {
                                            // A uint argument binds to the ulong overload, since
                                            // the built-in widening is preferred over the
                                            // BigInteger conversion.
                                            HandleMfrSpecificErrorFlags(frame, f4.Value, f4.TimeStamp);
                                        }
                                        else
                                        {
                                            MeterBus.Field<byte>? f5 = field as MeterBus.Field<byte>;
                                            if (f5 != null)
                                            {
                                                // A single byte is passed directly as manufacturer
                                                // index 0, which gives flag numbers 4 to 11.
                                                HandleMfrSpecificErrorFlagsByte(frame, f5.Value, 0, f5.TimeStamp);
                                            }
                                        }
                                    }
                                }
                                // A non-16-bit field has already been decoded generically above.
                                // Skipping the rest keeps the nibble tables from reading it.
                                continue;
                            }
                            // Low nibble: the code identifies one temperature, battery or hardware
                            // fault. Zero means no fault, and values 10..15 are reported as
                            // unknown with severity None.
                            switch (f.Value & 0xF)
                            {
                                case 1:
                                    // Code 1. Each nibble holds one value, not a set of bits, so a
                                    // nibble of 3 means code 3 only and does not also report codes
                                    // 1 and 2.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Temperature below measuring range",
                                        Explanation = "Check sensors",
                                        Category = ErrorFlagCategory.SensorOutOfRange,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x2:
                                    // Codes 1 to 6 all point at the temperature sensors, so they
                                    // share category SensorOutOfRange and the hint "Check
                                    // sensors".
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Temperature above measuring range",
                                        Explanation = "Check sensors",
                                        Category = ErrorFlagCategory.SensorOutOfRange,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x3:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Short circuit return sensor",
                                        Explanation = "Check sensors",
                                        Category = ErrorFlagCategory.SensorOutOfRange,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x4:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Interruption return sensor",
                                        Explanation = "Check sensors",
                                        Category = ErrorFlagCategory.SensorOutOfRange,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x5:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Short circuit supply sensor",
                                        Explanation = "Check sensors",
                                        Category = ErrorFlagCategory.SensorOutOfRange,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x6:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Interruption supply sensor",
                                        Explanation = "Check sensors",
                                        Category = ErrorFlagCategory.SensorOutOfRange,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x7:
                                    // Code 7 is the only low-nibble code with category PowerLow
                                    // and severity Warning.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Battery voltage",
                                        Explanation = "Exchange device",
                                        Category = ErrorFlagCategory.PowerLow,
                                        Severity = ErrorFlagSeverity.Warning,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x8:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Hardware error",
                                        Explanation = "Exchange device",
                                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x9:
                                    // Code 9 adds the same text, category and severity as code 8,
                                    // so either value gives one "Hardware error" entry.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Hardware error",
                                        Explanation = "Exchange device",
                                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                // A zero nibble means no fault here and adds nothing.
                                case 0x0: break;
                                default:
                                    // Example: a low nibble of 0xC lands here and gives one
                                    // "Unknown error" entry; the value is not split into bits.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Unknown error",
                                        Explanation = "Error unlisted in documentation",
                                        Category = ErrorFlagCategory.Other,
                                        Severity = ErrorFlagSeverity.Unknown,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;
                            }
                            // Second nibble: measuring-system and flow codes. Example: 0x0030
                            // yields "Reverse water flow detected".
                            switch ((f.Value & 0xF0) >> 4)
                            {
                                case 0x1:
                                    // Example: for 0x9035 this nibble is (0x30) >> 4 = 3, so only
                                    // the reverse-flow entry below is added from it.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Error in the measuring system",
                                        Explanation = "Exchange device",
                                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x2:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "No water in measuring tube",
                                        Explanation = "Check operating pressure",
                                        Category = ErrorFlagCategory.Dry,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x3:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Reverse water flow detected",
                                        Explanation = "Check installation position",
                                        Category = ErrorFlagCategory.ReverseFlow,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x4:
                                    // Code 4 is the only Warning in this nibble; the other mapped
                                    // codes are Error or Alarm.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Air inside the medium",
                                        Explanation = "Vent system",
                                        Category = ErrorFlagCategory.FlowSensingError,
                                        Severity = ErrorFlagSeverity.Warning,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x5:
                                    // Code 5 has severity Alarm and category Overflow, unlike the
                                    // hardware and flow codes above it.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Measured value outside overload range",
                                        Explanation = "Check dimensioning",
                                        Category = ErrorFlagCategory.Overflow,
                                        Severity = ErrorFlagSeverity.Alarm,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                // Values 6 to 15 of this nibble fall to the default entry.
                                case 0x0: break;
                                default:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Unknown error",
                                        Explanation = "Error unlisted in documentation",
                                        Category = ErrorFlagCategory.Other,
                                        Severity = ErrorFlagSeverity.Unknown,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;
                            }
                            // Third nibble: only codes 1 and 8 have a meaning. Any other non-zero
                            // value is reported as unknown.
                            switch ((f.Value & 0xF00) >> 8)
                            {
                                case 1:
                                    // Example: 0x0100 gives this Hardware error from the third
                                    // nibble alone, with the other nibbles zero.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Hardware error",
                                        Explanation = "Exchange device",
                                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x8:
                                    // 0x0800 selects this entry. Codes 2 to 7 and 9 to 15 go to
                                    // default.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Wireless interface",
                                        Explanation = "Exchange device",
                                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x0: break;
                                default:
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Unknown error",
                                        Explanation = "Error unlisted in documentation",
                                        Category = ErrorFlagCategory.Other,
                                        Severity = ErrorFlagSeverity.Unknown,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;
                            }
                            // Only three bits (0x7000) are taken here, because bit 15 is decoded
                            // on its own below. Codes 3..7 are reported as unknown.
                            switch ((f.Value & 0x7000) >> 12)
                            {
                                case 1:
                                    // Example: 0x1000 gives code 1. 0x9000 gives this entry and
                                    // also Firmware error, because bit 15 is tested separately
                                    // below.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Status end of battery",
                                        Explanation = "Exchange device respectively battery",
                                        Category = ErrorFlagCategory.PowerFault,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x2:
                                    // 0x2000 gives code 2.
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Status initial verification expired",
                                        Explanation = "Exchange device",
                                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                                        Severity = ErrorFlagSeverity.Error,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;

                                case 0x0: break;
                                default:
                                    // 0x3000 to 0x7000 land here as "Unknown error".
                                    frame.ErrorFlagList.Add(new ErrorFlag()
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Unknown error",
                                        Explanation = "Error unlisted in documentation",
                                        Category = ErrorFlagCategory.Other,
                                        Severity = ErrorFlagSeverity.Unknown,
                                        TimeStamp = f.TimeStamp
                                    });
                                    break;
                            }
                            // Example 0x9035 traced through all five checks: low nibble 5 gives
                            // short circuit supply sensor, second nibble 3 gives reverse flow,
                            // third nibble 0 gives nothing, top code 1 gives end of battery, and
                            // this bit adds Firmware error, four entries in total.
                            if ((0x8000 & f.Value) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Firmware error",
                                    Explanation = "Exchange device",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }
                            // This field is fully handled, so it must not reach the other
                            // manufacturer checks below.
                            continue;
                        }

                        // BMP uses a 16-bit single-bit layout. Bit 0x400 has no entry, so that bit
                        // produces nothing. These entries set no Severity, so they keep the
                        // ErrorFlag default.
                        if(frame.Manufacturer == "BMP")
                        {
                            // The same fallback chain as the ZRI branch. Only a 16-bit BMP field
                            // is decoded with the BMP text table.
                            var f = field as MeterBus.Field<ushort>;
                            if (f == null)
                            {
                                var f2 = field as MeterBus.Field<BigInteger>;
                                if (f2 != null)
                                {
                                    HandleMfrSpecificErrorFlags(frame, f2.Value, f2.TimeStamp);
                                }
                                else
                                {
                                    MeterBus.Field<ulong>? f3 = field as MeterBus.Field<ulong>;
                                    if (f3 != null)
                                    {
                                        HandleMfrSpecificErrorFlags(frame, f3.Value, f3.TimeStamp);
                                    }
                                    else
                                    {
                                        MeterBus.Field<uint>? f4 = field as MeterBus.Field<uint>;
                                        if (f4 != null)
                                        {
                                            HandleMfrSpecificErrorFlags(frame, f4.Value, f4.TimeStamp);
                                        }
                                        else
                                        {
                                            MeterBus.Field<byte>? f5 = field as MeterBus.Field<byte>;
                                            if (f5 != null)
                                            {
                                                HandleMfrSpecificErrorFlagsByte(frame, f5.Value, 0, f5.TimeStamp);
                                            }
                                        }
                                    }
                                }
                                // Ends this iteration after the generic decoding. Without it the
                                // IMT, LGZ and default blocks below would be tried next, and the
                                // default block would decode the same field a second time.
                                continue;
                            }

                            // Example: 0x0101 gives the default-parameters entry and the
                            // case-opening entry. Each bit is tested on its own, so any mix of
                            // bits gives one entry per set bit.
                            if ((f.Value & 1) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "The default value of characteristic parameters",
                                    Explanation = "Unprogrammed device or lost data from flash memory; flag deleted automatically after the programming process characteristic parameters",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 2) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Malfunction of the crystal oscillator",
                                    Explanation = "E.g. due to condensation of water vapor; temporarily replaced RC oscillator with less accuracy, flag deleted automatically after the restoration of proper working conditions oscillator",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 4) > 0)
                            {
                                // Bit 0x04 and bit 0x200 are the only BMP bits filed as
                                // SensorOutOfRange.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Malfunction of temperature measurement",
                                    Explanation = "E.g. due to condensation of water vapor; flag deleted automatically after the restoration of proper working conditions of the measuring system",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 8) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Incorrect calibration data",
                                    Explanation = "lack of real-time base correction and radio frequency; flag deleted automatically after the calibration process",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x10) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Lost data characteristics",
                                    Explanation = "Restored to the default values; flag deleted automatically after the programming process characteristic parameters",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x20) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Damaged archive data caches",
                                    Explanation = "daily backup; at least one write operation failed",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x40) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Damaged archive telemetry data",
                                    Explanation = "monthly archiving and completion of the settlement period; at least one write operation failed",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x80) > 0)
                            {
                                // Bit 0x80 is the only BMP bit with category PowerLow.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Exceeded the device's operation time – battery depleted",
                                    Explanation = "The operation time, counted in years from the operation commencement date DRP, has been exceeded ; event verified at 00:00",
                                    Category = ErrorFlagCategory.PowerLow,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x100) > 0)
                            {
                                // Bit 0x100 is the only BMP bit filed as Tamper.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Registered the event of case opening",
                                    Explanation = "recorded the date of the first occurrence; delete this flag resets the date of occurrence; flag can be reset automatically in the event of the first closing of the case after updating characteristic parameters",
                                    Category = ErrorFlagCategory.Tamper,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x200) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Exceeded the range of values of the collector's correlated temperature",
                                    Explanation = "permitted temperature range: 5°C..95°C",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x800) > 0)
                            {
                                // This check follows 0x200 directly; a value of 0x0400 alone
                                // therefore gives no entry at all.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Errors connected with the control/management of the radio transceiver",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x1000) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Registered event of malfunction of temperature measurement",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x2000) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Registered improper operation of the crystal oscillator",
                                    Explanation = " improper time base; flag deleted automatically after the update of the time/date",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }
                            if ((f.Value & 0x4000) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Restart the system",
                                    Explanation = "a system reset; no data lost",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x8000) > 0)
                            {
                                // This is the highest bit of the 16-bit word and uses category
                                // PowerFault. A value of 0xFFFF gives fifteen entries, one for
                                // each mapped bit.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Temporary or lasting power supply interruption",
                                    Explanation = "system reset; restored archived data (provided it has not been damaged)",
                                    Category = ErrorFlagCategory.PowerFault,
                                    TimeStamp = f.TimeStamp
                                });
                            }
                            // Stops the field from also being decoded generically after the BMP
                            // table.
                            continue;
                        }

                        // IMT 16-bit flags: one entry per set bit, bits 0 to 13. Bits 14 and 15
                        // are not mapped and produce nothing.
                        if(frame.Manufacturer == "IMT")
                        {
                            // The same width fallback as ZRI and BMP. Only a 16-bit IMT field uses
                            // the table below.
                            var f = field as MeterBus.Field<ushort>;
                            if (f == null)
                            {
                                var f2 = field as MeterBus.Field<BigInteger>;
                                if (f2 != null)
                                {
                                    HandleMfrSpecificErrorFlags(frame, f2.Value, f2.TimeStamp);
                                }
                                else
                                {
                                    MeterBus.Field<ulong>? f3 = field as MeterBus.Field<ulong>;
                                    if (f3 != null)
                                    {
                                        HandleMfrSpecificErrorFlags(frame, f3.Value, f3.TimeStamp);
                                    }
                                    else
                                    {
                                        MeterBus.Field<uint>? f4 = field as MeterBus.Field<uint>;
                                        if (f4 != null)
                                        {
                                            HandleMfrSpecificErrorFlags(frame, f4.Value, f4.TimeStamp);
                                        }
                                        else
                                        {
                                            MeterBus.Field<byte>? f5 = field as MeterBus.Field<byte>;
                                            if (f5 != null)
                                            {
                                                HandleMfrSpecificErrorFlagsByte(frame, f5.Value, 0, f5.TimeStamp);
                                            }
                                        }
                                    }
                                }
                                continue;
                            }

                            if ((f.Value & 1) > 0)
                            {
                                // Bit 0 is reported with message "Reserved" and severity Unknown
                                // instead of being ignored, so a set bit 0 is still visible.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Reserved",
                                    Category = ErrorFlagCategory.Other,
                                    Severity = ErrorFlagSeverity.Unknown,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 2) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Air bubbles",
                                    Category = ErrorFlagCategory.FlowSensingError,
                                    Severity = ErrorFlagSeverity.Warning,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 4) > 0)
                            {
                                // Example: 0x000C sets Burst and Leak, which gives two Leakage
                                // entries with severity Alarm.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Burst",
                                    Category = ErrorFlagCategory.Leakage,
                                    Severity = ErrorFlagSeverity.Alarm,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 8) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Leak",
                                    Category = ErrorFlagCategory.Leakage,
                                    Severity = ErrorFlagSeverity.Alarm,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x10) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Frost",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x20) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Heat",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x40) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Over temperature",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x80) > 0)
                            {
                                // "No consumption" is an Alarm, filed as NoFlow.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "No consumption",
                                    Category = ErrorFlagCategory.NoFlow,
                                    Severity = ErrorFlagSeverity.Alarm,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x100) > 0)
                            {
                                // This is the only IMT bit with category PowerLow.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Low battery",
                                    Category = ErrorFlagCategory.PowerLow,
                                    Severity = ErrorFlagSeverity.Warning,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x200) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Reverse flow",
                                    Category = ErrorFlagCategory.ReverseFlow,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x400) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Overflow",
                                    Category = ErrorFlagCategory.Overflow,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x800) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Dry",
                                    Category = ErrorFlagCategory.Dry,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x1000) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Limit minimum water temperature",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            if ((f.Value & 0x2000) > 0)
                            {
                                // This is the highest mapped bit. A value of 0x3FFF gives fourteen
                                // entries.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Limit maximum water temperature",
                                    Category = ErrorFlagCategory.SensorOutOfRange,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = f.TimeStamp
                                });
                            }

                            // Ends the iteration, so bits 14 and 15 of a 16-bit IMT field are not
                            // decoded generically either.
                            continue;
                        }

                        // Only LGZ version 0x00 with a 32-bit field takes this path. The value is
                        // compared whole, not bit by bit. 0x1B matches both checks and so gives
                        // two entries.
                        if (frame.Manufacturer == "LGZ" && frame.Version == 0x00 &&
                            field is MeterBus.Field<uint> lgzFlags)
                        {
                            // Records whether either exact value matched, so that the generic
                            // fallback below runs only for unmatched values.
                            bool handled = false;
                            // Example: 0x0B adds only this entry, while 0x1B also matches the
                            // tamper check below.
                            if (lgzFlags.Value == 0x0B || lgzFlags.Value == 0x1B)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Measure error or firmware fault",
                                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = lgzFlags.TimeStamp
                                });
                                handled = true;
                            }

                            if (lgzFlags.Value == 0x13 || lgzFlags.Value == 0x1B)
                            {
                                // Added for 0x13 and for 0x1B, with category Tamper and severity
                                // Alarm.
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Cover open or magnetic tamper detected",
                                    Category = ErrorFlagCategory.Tamper,
                                    Severity = ErrorFlagSeverity.Alarm,
                                    TimeStamp = lgzFlags.TimeStamp
                                });
                                handled = true;
                            }

                            // Any other non-zero value goes to the generic per-bit decoding, so
                            // unknown combinations still show up as numbered flags.
                            if (!handled && lgzFlags.Value > 0)
                            {
                                // Example: 0x03 matches neither check, so byte 0x03 becomes
                                // numbers 4 and 5. LGZ has no table in BuildManufacturerFlag, so
                                // both get the generic text with source ErrorFlagsField.
                                HandleMfrSpecificErrorFlags(frame, lgzFlags.Value, lgzFlags.TimeStamp);
                            }
                            // Ends the iteration for every uint field of LGZ version 0x00,
                            // including a value of zero. LGZ fields of another type or version
                            // skip this block and reach the generic decoding below.
                            continue;
                        }

                        {
                            // Default for all other manufacturers: try the widest field types
                            // first and decode every byte generically. Bit k of byte j becomes
                            // flag number 8*j + k + 4. A zero value adds nothing.
                            if (field is MeterBus.Field<BigInteger> f2b)
                            {
                                // A BigInteger can be wider than 64 bits. Each further non-zero
                                // byte continues the numbering, so flag numbers above 67 can
                                // appear.
                                HandleMfrSpecificErrorFlags(frame, f2b.Value, f2b.TimeStamp);
                            }
                            else
                            {
                                MeterBus.Field<ulong>? f3 = field as MeterBus.Field<ulong>;
                                if (f3 != null)
                                {
                                    // A full ulong gives numbers up to 67, which is bit 7 of byte
                                    // 7 plus the offset of 4.
                                    HandleMfrSpecificErrorFlags(frame, f3.Value, f3.TimeStamp);
                                }
                                else
                                {
                                    MeterBus.Field<uint>? f4 = field as MeterBus.Field<uint>;
                                    if (f4 != null)
                                    {
                                        HandleMfrSpecificErrorFlags(frame, f4.Value, f4.TimeStamp);
                                    }
                                    else
                                    {
                                        MeterBus.Field<ushort>? f5 = field as MeterBus.Field<ushort>;
                                        if (f5 != null)
                                        {
                                            // Example: 0x0102 gives byte 0 = 0x02, whose bit 1 is
                                            // number 5, and byte 1 = 0x01, whose bit 0 is number
                                            // 12. Each number is then looked up in
                                            // BuildManufacturerFlag.
                                            HandleMfrSpecificErrorFlags(frame, f5.Value, f5.TimeStamp);
                                        }
                                        else
                                        {
                                            MeterBus.Field<byte>? f6 = field as MeterBus.Field<byte>;
                                            if (f6 != null)
                                            {
                                                // A byte field keeps index 0, which gives numbers 4
                                                // to 11.
                                                HandleMfrSpecificErrorFlagsByte(frame, f6.Value, 0, f6.TimeStamp);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (frame.Manufacturer == "EFE" && field.Description == "Status")
                {
                    // Only EFE frames reach this branch, and only a byte-wide Status field is
                    // decoded; other widths add nothing.
                    var f = field as MeterBus.Field<byte>;
                    if (f != null)
                    {
                        // All eight bits are mapped. Example: 0x41 gives the memory error entry
                        // and Reset from WDT.
                        if ((f.Value & 0x01) > 0)
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Memory error, during access data store an error as occured",
                                Category = ErrorFlagCategory.HardwareOrSofwareError,
                                Severity = ErrorFlagSeverity.Error,
                                TimeStamp = f.TimeStamp
                            });
                        }

                        if ((f.Value & 0x02) > 0)
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Unexpected reset from POR, RAM-Parity, access violation",
                                Category = ErrorFlagCategory.HardwareOrSofwareError,
                                Severity = ErrorFlagSeverity.Error,
                                TimeStamp = f.TimeStamp
                            });
                        }

                        if ((f.Value & 0x04) > 0)
                        {
                            // Bit 0x04 is reported with category LifetimeExceeded and severity
                            // Information, not as an error.
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Working period > 10 years",
                                Category = ErrorFlagCategory.LifetimeExceeded,
                                Severity = ErrorFlagSeverity.Information,
                                TimeStamp = f.TimeStamp
                            });
                        }

                        if ((f.Value & 0x08) > 0)
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Sabotage contact released, drop detected",
                                Category = ErrorFlagCategory.Tamper,
                                Severity = ErrorFlagSeverity.Error,
                                TimeStamp = f.TimeStamp
                            });
                        }

                        if ((f.Value & 0x10) > 0)
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Break of one sensor",
                                Category = ErrorFlagCategory.SensorOutOfRange,
                                Severity = ErrorFlagSeverity.Error,
                                TimeStamp = f.TimeStamp
                            });
                        }

                        if ((f.Value & 0x20) > 0)
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Short cut of one sensor",
                                Category = ErrorFlagCategory.SensorOutOfRange,
                                Severity = ErrorFlagSeverity.Error,
                                TimeStamp = f.TimeStamp
                            });
                        }

                        if ((f.Value & 0x40) > 0)
                        {
                            // The watchdog reset is a Warning, while the other reset cause at bit
                            // 0x02 is an Error.
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Reset from WDT",
                                Category = ErrorFlagCategory.HardwareOrSofwareError,
                                Severity = ErrorFlagSeverity.Warning,
                                TimeStamp = f.TimeStamp
                            });
                        }

                        if ((f.Value & 0x80) > 0)
                        {
                            // Bit 0x80 is informational only: it reports a connected remote sensor
                            // under category Other.
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Remote sensor is connected",
                                Category = ErrorFlagCategory.Other,
                                Severity = ErrorFlagSeverity.Information,
                                TimeStamp = f.TimeStamp
                            });
                        }

                    }

                }
                else if (frame.Manufacturer == "LUG" && (frame.Version == 0x0A || frame.Version == 0x07) &&
                    field.Description == "Manufacturer specific data" &&
                    field is MeterBus.Field<byte[]?> f && f.Value?.Length >= 3)
                {
                    // LUG versions 0x0A and 0x07 put flags in a manufacturer data block of at
                    // least 3 bytes. Bytes 0, 1 and 2 are decoded bit by bit, and the length check
                    // guards the indexing.
                    if ((f.Value[0] & 0x01) > 0)
                    {
                        // Byte 0, bit 0. Numbered generically, this bit would be number 4, which
                        // the LUG version 0x07 table in BuildManufacturerFlag gives the same text.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "F0 pre-warning",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Warning,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    if ((f.Value[0] & 0x02) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Low battery",
                            Category = ErrorFlagCategory.PowerLow,
                            Severity = ErrorFlagSeverity.Warning,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    if ((f.Value[0] & 0x04) > 0)
                    {
                        // Bits 0x04 and 0x08 are the only LUG entries here with category
                        // ServiceRequired, apart from the 8-hour error in byte 1.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Incorrect installation of sensor",
                            Category = ErrorFlagCategory.ServiceRequired,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    if ((f.Value[0] & 0x08) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Incorrect installation of volume measuring unit",
                            Category = ErrorFlagCategory.ServiceRequired,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    if ((f.Value[0] & 0x10) > 0)
                    {
                        // Bits 0x10 and 0x20 both use category ReverseFlow. Bit 0x40 of byte 0 is
                        // not tested.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Negative temperature difference",
                            Category = ErrorFlagCategory.ReverseFlow,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    if ((f.Value[0] & 0x20) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Negative flow rate",
                            Category = ErrorFlagCategory.ReverseFlow,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    // Bit 7 of byte 0 is no error. It alters the device description, swapping
                    // "return" for "flow", and adds no flag.
                    if((f.Value[0] & 0x80) > 0)
                    {
                        // Replace with a comparison type substitutes every case-sensitive
                        // occurrence of "return". The change is made to the frame's own
                        // description, and no flag is added for this bit.
                        frame.DeviceDescription = frame.DeviceDescription.Replace("return", "flow", StringComparison.InvariantCulture);
                    }

                    // word 2

                    if ((f.Value[1] & 0x01) > 0)
                    {
                        // Byte 1 is read only at bits 0 and 1; bits 2 to 7 are ignored.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "8-hour error (F8)",
                            Explanation = "Errors F1, F2, F3, F5 or F6 for longer than 8 hours, recognition of attempts to manipulate",
                            Category = ErrorFlagCategory.ServiceRequired,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    if ((f.Value[1] & 0x02) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Error in internal communication (F9)",
                            Category = ErrorFlagCategory.HardwareOrSofwareError,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }

                    // word 3

                    if ((f.Value[2] & 0x01) > 0)
                    {
                        // Byte 2 is fully mapped, bits 0 to 7 to codes F0 to F7. Example: 0x22
                        // gives F1 and F5, the two hot-side sensor faults.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Flow error (F0)",
                            Category = ErrorFlagCategory.FlowSensingError,
                            Severity = ErrorFlagSeverity.Warning,
                            TimeStamp = f.TimeStamp
                        });
                    }
                    if ((f.Value[2] & 0x02) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Interruption in hot side temperature sensor (F1)",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }
                    if ((f.Value[2] & 0x04) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Interruption in cold side temperature sensor (F2)",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }
                    if ((f.Value[2] & 0x08) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Electronics for temperature evaluation defective (F3)",
                            Category = ErrorFlagCategory.HardwareOrSofwareError,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }
                    if ((f.Value[2] & 0x10) > 0)
                    {
                        // F4 in byte 2 has severity Error, while the low-battery bit in byte 0 is
                        // only a Warning.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Battery flat (F4)",
                            Category = ErrorFlagCategory.PowerLow,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }
                    if ((f.Value[2] & 0x20) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Short-circuit hot side temperature sensor (F5)",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }
                    if ((f.Value[2] & 0x40) > 0)
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Short-circuit cold side temperature sensor (F6)",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }
                    if ((f.Value[2] & 0x80) > 0)
                    {
                        // Bit 7 of byte 2 is the last bit read. Bytes beyond index 2 are ignored
                        // even when the block is longer.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Error in internal memory holding (F7)",
                            Category = ErrorFlagCategory.HardwareOrSofwareError,
                            Severity = ErrorFlagSeverity.Error,
                            TimeStamp = f.TimeStamp
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Sharky-style status: bits 2..7 together form one error code, not independent flags. Only
        /// the exact combinations listed match. Any other combination, including zero, adds
        /// nothing. It always returns true, so the Mfr fallback is suppressed even when no code
        /// matched.
        /// </summary>
        static bool HandleDMESharky(Frame frame, StatusByte sb)
        {
            // B0/B1 are masked off because they carry the standard application state already
            // reported above.
            switch (sb & (StatusByte.Mfr3 | StatusByte.Mfr2 | StatusByte.Mfr1 | StatusByte.TemporaryError | StatusByte.PermanentError | StatusByte.LowPower))
            {
                // Only PermanentError is set within the mask. Because the whole masked value must
                // equal a case, PermanentError together with Mfr2, for example, matches nothing
                // and adds no entry here.
                case StatusByte.PermanentError:
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "Basic parameter error in flash or RAM (C-1)",
                        Explanation = "Meter must be replaced",
                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.LowPower:
                    // LowPower alone. With Mfr3 also set, the E-9 case below is chosen instead,
                    // and the standard "Power low" entry from the first stage stays beside it.
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "No primary power supply (E-8)",
                        Explanation = "Supply via backup battery",
                        Category = ErrorFlagCategory.PowerFault,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.Mfr1 | StatusByte.PermanentError:
                    // Mfr1 with PermanentError. Setting B0 as well makes no difference, because
                    // the mask has already removed it.
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "Hardware error US measurement (E-4)",
                        Explanation = "E.g. transducer or control defective or short circuit",
                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.Mfr2 | StatusByte.TemporaryError:
                    // Mfr2 with TemporaryError. Adding Mfr1 selects E-7 below, and adding Mfr3
                    // selects E-6, so each exact combination has one meaning.
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "Temperature range outside [-19.9 °C...199.9 °C] (E-1)",
                        Explanation = "Possible sensor short-circuit or sensor break",
                        Category = ErrorFlagCategory.SensorOutOfRange,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.Mfr2 | StatusByte.Mfr1 | StatusByte.TemporaryError:
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "No plausible ultrasound receiver signal (E-7)",
                        Explanation = "Possible air in the measuring pipe",
                        Category = ErrorFlagCategory.FlowSensingError,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.Mfr3 | StatusByte.LowPower:
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "Battery nearly discharged (E-9)",
                        Explanation = "Design lifetime reached",
                        Category = ErrorFlagCategory.PowerLow,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.Mfr3 | StatusByte.Mfr1 | StatusByte.TemporaryError:
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "Forward and return sensor reversed (E-3)",
                        Category = ErrorFlagCategory.SensorOutOfRange,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.Mfr3 | StatusByte.Mfr2 | StatusByte.TemporaryError:
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "Flow direction of flow meter incorrect (E-6)",
                        Category = ErrorFlagCategory.ReverseFlow,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;

                case StatusByte.Mfr3 | StatusByte.Mfr2 | StatusByte.Mfr1 | StatusByte.TemporaryError:
                    // All three Mfr bits plus TemporaryError form the leak code. It is the only
                    // Sharky entry with severity Alarm.
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "Leak error",
                        Explanation = "See meter display for more detail",
                        Category = ErrorFlagCategory.Leakage,
                        Severity = ErrorFlagSeverity.Alarm,
                    });
                    break;

                case StatusByte.TemporaryError:
                    // TemporaryError alone. Every other case that contains TemporaryError also
                    // needs at least one Mfr bit.
                    frame.ErrorFlagList.Add(new ErrorFlag()
                    {
                        Source = ErrorSource.ManufacturerSpecific,
                        Message = "(E-5)",
                        Category = ErrorFlagCategory.HardwareOrSofwareError,
                        Severity = ErrorFlagSeverity.Error,
                    });
                    break;
            }

            // The entries from the standard first stage stay in the list beside any entry added
            // here.
            return true;
        }
        /// <summary>
        /// Hydrus: the status byte is decoded only when no "Error flags" field exists or that field
        /// is a 16-bit zero. A non-zero field, or a field of another width, suppresses this. Then
        /// the field-level decoding in Analyze is the only source.
        /// </summary>
        static bool HandleDMEHydrus(Frame frame, StatusByte sb)
        {
            // Only the first field with this description is examined.
            var f = frame.Fields.FirstOrDefault(f => f.Description == "Error flags");
            // A missing field or a 16-bit zero lets the status byte be decoded. A field of any
            // other width, even one holding zero, makes the cast yield null, and null == 0 is
            // false, so the status is skipped.
            if (f == null || (f as MeterBus.Field<ushort>)?.Value == 0)
            {
                // Bits 4..7 are read as one code with B4 always set. Values without B4 match no
                // case.
                switch (sb & (StatusByte.Mfr3 | StatusByte.Mfr2 | StatusByte.Mfr1 | StatusByte.TemporaryError))
                {
                    case StatusByte.TemporaryError:
                        // TemporaryError alone. LowPower and PermanentError fall outside the mask,
                        // so they do not change which case is chosen.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Sensor Error (E1 or E4)",
                            Category = ErrorFlagCategory.HardwareOrSofwareError,
                            Severity = ErrorFlagSeverity.Error
                        });
                        break;

                    case StatusByte.Mfr1 | StatusByte.TemporaryError:
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Air in pipe (E7)",
                            Category = ErrorFlagCategory.FlowSensingError,
                            Severity = ErrorFlagSeverity.Error
                        });
                        break;

                    case StatusByte.Mfr2 | StatusByte.Mfr1 | StatusByte.TemporaryError:
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Temporary sensor readout error (A4)",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Alarm
                        });
                        break;

                    case StatusByte.Mfr3 | StatusByte.TemporaryError:
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Consumption alarm (A5 or A3)",
                            Category = ErrorFlagCategory.Other,
                            Severity = ErrorFlagSeverity.Alarm
                        });
                        break;

                    case StatusByte.Mfr3 | StatusByte.Mfr1 | StatusByte.TemporaryError:
                        // Mfr3, Mfr1 and TemporaryError. This reverse-flow code is filed under
                        // Other, while the field table for version 0x70 files its reverse flow
                        // under ReverseFlow.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Reverse flow (A1)",
                            Category = ErrorFlagCategory.Other,
                            Severity = ErrorFlagSeverity.Alarm
                        });
                        break;

                    case StatusByte.Mfr3 | StatusByte.Mfr2 | StatusByte.TemporaryError:
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Temperature below 3°C (A6)",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Alarm
                        });
                        break;

                    case StatusByte.Mfr3 | StatusByte.Mfr2 | StatusByte.Mfr1 | StatusByte.TemporaryError:
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Air in pipe (A7)",
                            Category = ErrorFlagCategory.FlowSensingError,
                            Severity = ErrorFlagSeverity.Alarm
                        });
                        break;
                }
            }

            // The standard status entries from the first stage remain whether or not a code was
            // added here.
            return true;
        }
        /// <summary>
        /// MEH versions 0x21 and 0x26 redefine every status bit, so the standard entries added
        /// earlier in Analyze are discarded. Anything already in the list from elsewhere is lost as
        /// well. Other versions return false and leave the list alone.
        /// </summary>
        static bool HandleMEH(Frame frame, StatusByte sb)
        {
            // Only these two versions are claimed. Any other version returns false, and Analyze
            // goes on with its normal manufacturer switch and generic fallback.
            if (frame.Version != 0x21 && frame.Version != 0x26)
            {
                return false;
            }

            // Cleanup earlier processing
            frame.ErrorFlagList.Clear();

            // Only the combined B0+B1 code has a meaning here. Single B0 or B1 adds nothing.
            if(sb.HasFlag(StatusByte.B0) && sb.HasFlag(StatusByte.B1))
            {
                // Example: a status with B0, B1 and Mfr2 set gives Broken pipe and Leakage. The
                // standard "Alarm" entry from the first stage has already been cleared.
                frame.ErrorFlagList.Add(new ErrorFlag() { Source = ErrorSource.ManufacturerSpecific, Message = "Broken pipe", Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm });
            }
            
            // LowPower and TemporaryError both produce "Battery low". With both bits set, two such
            // entries appear, one Error and one Warning.
            if (sb.HasFlag(StatusByte.LowPower)) // bit 2
            {
                frame.ErrorFlagList.Add(new ErrorFlag() { Source = ErrorSource.ManufacturerSpecific, Message = "Battery low", Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Error });
            }
            
            if (sb.HasFlag(StatusByte.PermanentError)) // bit 3
            {
                frame.ErrorFlagList.Add(new ErrorFlag() { Source = ErrorSource.ManufacturerSpecific, Message = "System error", Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error });
            }
            
            if (sb.HasFlag(StatusByte.TemporaryError)) // bit 4
            {
                frame.ErrorFlagList.Add(new ErrorFlag() { Source = ErrorSource.ManufacturerSpecific, Message = "Battery low", Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning });
            }
            
            if (sb.HasFlag(StatusByte.Mfr1)) // bit 5
            {
                frame.ErrorFlagList.Add(new ErrorFlag() { Source = ErrorSource.ManufacturerSpecific, Message = "Tamper", Category = ErrorFlagCategory.Tamper, Severity = ErrorFlagSeverity.Error });
            }
            
            if (sb.HasFlag(StatusByte.Mfr2)) // bit 6
            {
                frame.ErrorFlagList.Add(new ErrorFlag() { Source = ErrorSource.ManufacturerSpecific, Message = "Leakage", Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm });
            }
            
            if (sb.HasFlag(StatusByte.Mfr3)) // bit 7
            {
                frame.ErrorFlagList.Add(new ErrorFlag() { Source = ErrorSource.ManufacturerSpecific, Message = "Backflow", Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Alarm });
            }

            // The fields stage runs after this returns, so entries from the data records are added
            // after the Clear and are kept.
            return true;
        }

        /// <summary>
        /// Splits the value into bytes, least significant first, with byte index n becoming
        /// manufacturer index n. The loop ends once the remaining value is zero, so high zero bytes
        /// cost nothing and a zero value adds no flags. Negative values add nothing either.
        /// </summary>
        private static void HandleMfrSpecificErrorFlags(Frame frame, BigInteger x, DateTime? timeStamp)
        {
            // n counts the bytes consumed and becomes the manufacturer byte index.
            int n = 0;
            // Example: 0x010000 runs three times. The first two bytes are zero and return at once
            // in the byte handler, and the third gives number 20.
            while (x > 0)
            {
                byte b = (byte)(x & 0xFF);
                HandleMfrSpecificErrorFlagsByte(frame, b, n, timeStamp);
                // Dropping the handled byte moves the next one into the low position. For a
                // positive value the loop ends once no set bits remain.
                x >>= 8;
                ++n;
            }
        }

        /// <summary>
        /// Same byte walk as the BigInteger overload, for ulong. A uint or ushort argument is
        /// widened to this overload.
        /// </summary>
        private static void HandleMfrSpecificErrorFlags(Frame frame, ulong x, DateTime? timeStamp)
        {
            int n = 0;
            // At most eight passes. Example: 0x8000 gives byte 0x00 at index 0 and 0x80 at index
            // 1, so number 8 + 7 + 4 = 19.
            while (x > 0)
            {
                byte b = (byte)(x & 0xFF);
                HandleMfrSpecificErrorFlagsByte(frame, b, n, timeStamp);
                x >>= 8;
                ++n;
            }
        }

        /// <summary>
        /// Turns byte index v of the manufacturer area into flag numbers 8*v+4 to 8*v+11. Example:
        /// v = 1 with bit 2 set gives number 14. The offset of 4 keeps numbers 1..3 free for the
        /// status-byte Mfr bits.
        /// </summary>
        private static void HandleMfrSpecificErrorFlagsByte(Frame frame, byte b, int v, DateTime? timeStamp)
        {
            // Zero bytes return at once, which is why zero gaps in a value cost no lookups and add
            // nothing.
            if (b == 0)
            {
                return;
            }

            // Example: v = 2 gives c = 20, so bit 3 of that byte becomes number 23.
            int c = (8 * v) + 4;
            for (int i = 0; i < 8; ++i)
            {
                // Bits are tested from 0 upward, so the entries for one byte are added in rising
                // number order.
                if ((b & (1 << i)) > 0)
                {
                    // Each set bit gets its own ErrorFlag instance, so setting the time stamp does
                    // not affect other entries.
                    ErrorFlag f = BuildManufacturerFlag(frame.Manufacturer, frame.Version, frame.Device, i + c);
                    f.TimeStamp = timeStamp;
                    frame.ErrorFlagList.Add(f);
                }
            }   
        }

        /// <summary>
        /// Looks up flag number N for a manufacturer and model. 1..3 are status-byte Mfr bits and 4
        /// upward are error-flag field bits. Every unmatched path jumps to NonSpecificError, so a
        /// flag is always returned and never null.
        /// </summary>
        private static ErrorFlag BuildManufacturerFlag(string manufacturer, int? version, int? device, int number)
        {
            // Every branch either assigns f and breaks, or jumps to NonSpecificError, which also
            // assigns it. So f is always assigned at the return.
            ErrorFlag f;
            switch (manufacturer)
            {
                case "SET":
                    switch(number)
                    {
                        // SET maps only numbers 4 to 9, which are bits 0 to 5 of the first
                        // manufacturer byte, whatever the device or version.
                        case 4:
                            f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Dry pipe", Category = ErrorFlagCategory.Dry, Severity = ErrorFlagSeverity.Warning };
                            break;

                        case 5:
                            f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Meterological hardware error", Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 6:
                            f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Frost risk", Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Warning };
                            break;

                        case 7:
                            f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Leak detection", Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                            break;

                        case 8:
                            f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Backflow", Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Alarm };
                            break;

                        case 9:
                            f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Battery", Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning };
                            break;

                        default:
                            goto NonSpecificError;
                    }
                    break;

                case "GAV":
                    // GAV knows only electricity meters (device 2). Every other GAV device gets
                    // the generic text.
                    if (device == 2)
                    {
                        // Device 2 uses the shared electricity table. Its fallback text is
                        // produced inside that method rather than at NonSpecificError.
                        f = HandleGavElectricityFlags(number);
                    }
                    else
                    {
                        goto NonSpecificError;
                    }
                    break;

                // KAM electricity meters (device 2) share the GAV table. Other KAM devices use the
                // heat-meter numbering below.
                case "KAM":
                    if(device == 2)
                    {
                        f = HandleGavElectricityFlags(number);
                    }
                    else
                    {
                        // KAM heat-meter numbering: number 4 is byte 0 bit 0, and number 5 has no
                        // entry and gets the generic text. Example: a field value of 0x0004 gives
                        // number 6, the t2 entry.
                        switch (number)
                        {
                            case 4:
                                f = new() { Message = "Supply voltage interrupted", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.PowerFault, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 6:
                                f = new() { Message = "t2 outside measuring range, switched off, or short-circuited", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 7:
                                f = new() { Message = "t1 outside measuring range, switched off, or short-circuited", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 8:
                                f = new() { Message = "V1 communication error", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 9:
                                f = new() { Message = "t3 outside measuring range, switched off, or short-circuited", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 10:
                                f = new() { Message = "Leak in cold water system", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                                break;

                            case 11:
                                f = new() { Message = "V2 wrong pulse figure", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 12:
                                f = new() { Message = "Leak in heating system", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                                break;

                            case 13:
                                f = new() { Message = "Burst in heating system", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                                break;

                            case 14:
                                f = new() { Message = "V2 communication error", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 15:
                                f = new() { Message = "V1 wrong pulse figure", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 16:
                                // Numbers 16 to 19 come from bits 4 to 7 of the second
                                // manufacturer byte. Example: 0x1000 has byte 1 bit 4 set, which
                                // is number 16, "V1 air".
                                f = new() { Message = "V1 air", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Dry, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 17:
                                f = new() { Message = "V2 air", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Dry, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 18:
                                f = new() { Message = "V1 wrong flow direction", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Error };
                                break;

                            case 19:
                                f = new() { Message = "V2 wrong flow direction", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Error };
                                break;

                            default:
                                goto NonSpecificError;
                        }
                    }
                    break;

                case "ZRI":
                    // The ZRI table applies only to device 0x07. Version 0x88 words are decoded by
                    // nibble in Analyze and never reach here.
                    if(device != 0x07)
                    {
                        goto NonSpecificError;
                    }
                    // For ZRI device 0x07, number 4 (byte 0 bit 0) has no entry and gets the
                    // generic text; numbers 5 to 19 are mapped.
                    switch (number)
                    {
                        case 5:
                            f = new() { Message = "Abnormal condition", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 6:
                            f = new() { Message = "Battery EOL", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning };
                            break;

                        case 7:
                            f = new() { Message = "Permanent error", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 8:
                            f = new() { Message = "Smart function connection error", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 9:
                            f = new() { Message = "Leak detected in past", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Warning };
                            break;

                        case 10:
                            f = new() { Message = "Tamper detected in past", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Tamper, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 11:
                            f = new() { Message = "Module removed in past", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Tamper, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 12:
                            // An oversized meter is filed as Underflow, and the undersized case
                            // below as Overflow.
                            f = new() { Message = "Meter oversized", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Underflow, Severity = ErrorFlagSeverity.Alarm };
                            break;

                        case 13:
                            f = new() { Message = "Meter undersized", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                            break;

                        case 14:
                            f = new() { Message = "Meter blocked in past", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowBlocked, Severity = ErrorFlagSeverity.Warning };
                            break;

                        case 15:
                            f = new() { Message = "Backflow", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Alarm };
                            break;

                        case 16:
                            f = new() { Message = "Backflow in past", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Warning };
                            break;

                        case 17:
                            f = new() { Message = "Leak detected", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                            break;

                        case 18:
                            f = new() { Message = "Module removal from meter", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Tamper, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 19:
                            f = new() { Message = "Burst", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                            break;

                        default:
                            goto NonSpecificError;
                    }
                    break;

                case "LAS":
                    // Needs both version 0x28 and device 0x1B. Number 2 is the status-byte Mfr2
                    // bit, not an error-flag field bit.
                    if(version != 0x28 || device != 0x1B)
                    {
                        goto NonSpecificError;
                    }
                    // Only number 2 is mapped for this model; every other number goes to the
                    // generic text.
                    switch(number)
                    {
                        case 2:
                            f = new() { Message = "Sabotage enclosure", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Tamper, Severity = ErrorFlagSeverity.Error };
                            break;

                        default:
                            goto NonSpecificError;
                    }
                    break;

                case "LUG":
                    // Numbers differ between LUG versions. For 0x07, numbers 4..27 map bytes 0..2
                    // of the manufacturer area and match the byte[] decoding in Analyze. Version
                    // 20 also needs device 13.
                    switch(version)
                    {
                        case 0x04:
                            // Version 0x04 maps numbers 4 to 17, which is all of byte 0 plus bits
                            // 0 to 5 of byte 1.
                            switch (number)
                            {
                                case 4:
                                    f = new() { Message = "Flow measurement not possible (F0)", Explanation = "E.g. air in measurement pipe", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 5:
                                    f = new() { Message = "Interruption hot side temperature sensor (F1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 6:
                                    f = new() { Message = "Interruption cold side temperature sensor (F2)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 7:
                                    f = new() { Message = "Electronics for temperature evaluation defective (F3)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 8:
                                    f = new() { Message = "Power low (F4)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 9:
                                    f = new() { Message = "Short circuit hot side temperature sensor (F5)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 10:
                                    f = new() { Message = "Short circuit cold side temperature sensor (F6)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 11:
                                    f = new() { Message = "Data storage defective (F7)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 12:
                                    f = new() { Message = "Temperature sensor error > 8 hours (F8)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Other, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 13:
                                    f = new() { Message = "Internal communication error (F9)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 14:
                                    f = new() { Message = "Soiling prewarning", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Other, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 15:
                                    f = new() { Message = "Recoverable error in internal memory", Explanation = "Recoverable error in EP area of EEPROM or error in non-EP area of EEPROM", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 16:
                                    f = new() { Message = "Device time differs from NTA", Explanation = "Set if in NTA mode the device time (meter) differs by more than 60 seconds from the time in the NTA time setting command", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ClockOutOfSync, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 17:
                                    f = new() { Message = "Leakage", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                default:
                                    goto NonSpecificError;
                            }
                            break;

                        case 0x07:
                            // Version 0x07 leaves out 10, 11 and 14 to 19. These are the same bits
                            // the byte[] decoding in Analyze either ignores or uses for the
                            // description change.
                            switch (number)
                            {
                                case 4:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "F0 pre-warning", Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 5:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Low battery", Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 6:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Incorrect installation of sensor", Category = ErrorFlagCategory.ServiceRequired, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 7:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Incorrect installation of volume measuring unit", Category = ErrorFlagCategory.ServiceRequired, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 8:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Negative temperature difference", Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 9:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Negative flow rate", Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 12:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "8-hour error (F8)", Explanation = "Errors F1, F2, F3, F5 or F6 for longer than 8 hours, recognition of attempts to manipulate", Category = ErrorFlagCategory.ServiceRequired, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 13:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Error in internal communication (F9)", Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 20:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Flow error (F0)", Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 21:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Interruption in hot side temperature sensor (F1)", Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 22:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Interruption in cold side temperature sensor (F2)", Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 23:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Electronics for temperature evaluation defective (F3)", Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 24:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Battery flat (F4)", Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 25:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Short-circuit hot side temperature sensor (F5)", Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 26:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Short-circuit cold side temperature sensor (F6)", Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 27:
                                    f = new() { Source = ErrorSource.ManufacturerSpecific, Message = "Error in internal memory holding (F7)", Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                default:
                                    goto NonSpecificError;
                            }
                            break;

                        case 20:
                            // Version 20 requires device 13; any other device goes straight to the
                            // generic text.
                            if(device != 13)
                            {
                                goto NonSpecificError;
                            }
                            // Numbers 4 to 27 cover three full bytes with no gaps.
                            switch (number)
                            {
                                case 4:
                                    f = new() { Message = "Flow measurement not possible (F0)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 5:
                                    f = new() { Message = "Interruption hot side temperature sensor (F1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 6:
                                    f = new() { Message = "Interruption cold side temperature sensor (F2)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 7:
                                    f = new() { Message = "Electronics for temperature evaluation defective (F3)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 8:
                                    f = new() { Message = "Battery must be replaced (status critical) (F4)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.PowerFault, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 9:
                                    f = new() { Message = "Short circuit hot side temperature sensor (F5)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 10:
                                    f = new() { Message = "Short circuit cold side temperature sensor (F6)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 11:
                                    f = new() { Message = "Data storage defective (F7)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 12:
                                    f = new() { Message = "Temperature sensor error > 8 hours (F8)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 13:
                                    f = new() { Message = "Internal communication error (F9)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 14:
                                    f = new() { Message = "Negative flow (E7)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 15:
                                    f = new() { Message = "Negative temperature difference (E8)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 16:
                                    f = new() { Message = "Soiling prewarning (W0)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Other, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 17:
                                    f = new() { Message = "COM IF module operational (E11)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Other, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 18:
                                    f = new() { Message = "Storage prewarning (F7V;W1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 19:
                                    f = new() { Message = "CMAC incorrect (F10)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 20:
                                    f = new() { Message = "Flow sensor mounted incorrectly (F11)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 21:
                                    f = new() { Message = "Temperature sensors mounted incorrectly (F12)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 22:
                                    f = new() { Message = "Mains operation (E0)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Other, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 23:
                                    f = new() { Message = "Pipe burst detected (W3)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 24:
                                    f = new() { Message = "Leakage detected (W4)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 25:
                                    f = new() { Message = "Temperature in the flow sensor above 130°C (E1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 26:
                                    f = new() { Message = "Temperature in the flow sensor below 5°C (E2)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 27:
                                    f = new() { Message = "Battery must be replaced (W2)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                default:
                                    goto NonSpecificError;
                            }
                            break;

                            // Any other LUG version, such as 0x0A, gets generic texts here. LUG
                            // 0x0A frames can still get specific texts from the byte[] branch in
                            // Analyze.
                            default: goto NonSpecificError;
                    }
                    break;

                case "DME":
                    // 112 is 0x70, the version that also selects the Hydrus status decoding. 99
                    // and 118 share a second numbering. Number 27 is absent there and falls to the
                    // generic text.
                    switch (version)
                    {
                        case 112:
                            // Example: a field value of 0x0008 on version 112 sets byte 0 bit 3,
                            // which is number 7, "No flow (A3)". Numbers 9 and 10 are absent and
                            // fall to the generic text.
                            switch (number)
                            {
                                case 4:
                                    f = new() { Message = "Air in pipe (A7)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 5:
                                    f = new() { Message = "Temperature below 3°C (A6)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 6:
                                    f = new() { Message = "Low battery (A9)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 7:
                                    f = new() { Message = "No flow (A3)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.NoFlow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 8:
                                    f = new() { Message = "Reverse flow (A1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 11:
                                    f = new() { Message = "Temporary sensor readout error (A4)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 12:
                                    f = new() { Message = "Meter mounted backwards", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 13:
                                    f = new() { Message = "Basic parameters in flash or RAM destroyed (C1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 14:
                                    f = new() { Message = "Ultrasonic sensor error (E4)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 15:
                                    f = new() { Message = "Bad temperature measurement (E1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 16:
                                    f = new() { Message = "Air in pipe (E7)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 17:
                                    f = new() { Message = "Too frequent readout (E5)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 18:
                                    f = new() { Message = "Temperature sensor defect", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 19:
                                    f = new() { Message = "Leakage alarm (A5)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                default:
                                    goto NonSpecificError;
                            }
                            break;

                        case 99:
                        case 118:
                            // Versions 99 and 118 map 4 to 31, except 27. A 32-bit value reaches
                            // 31 through byte 3 bit 3.
                            switch (number)
                            {
                                case 4:
                                    f = new() { Message = "Checksum error (A1)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 5:
                                    f = new() { Message = "Hardware error (A4)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 6:
                                    f = new() { Message = "Hardware temperature (A2)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 7:
                                    f = new() { Message = "Leakage (A5)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 8:
                                    f = new() { Message = "Underdimensioned meter (A11)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 9:
                                    f = new() { Message = "Reverse flow (A6)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 10:
                                    f = new() { Message = "Fallback mode (A17)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 11:
                                    f = new() { Message = "Measurement error (A22)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 12:
                                    f = new() { Message = "Risk of frost (A14)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 13:
                                    f = new() { Message = "High average temperature (A13)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 14:
                                    f = new() { Message = "Underdimensioned meter (E11)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 15:
                                    f = new() { Message = "Air in pipe (E7)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 16:
                                    f = new() { Message = "No consumption (E12)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.NoFlow, Severity = ErrorFlagSeverity.Alarm };
                                    break;

                                case 17:
                                    f = new() { Message = "Risk of frost (E14)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 18:
                                    f = new() { Message = "High average temperature (E13)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 19:
                                    f = new() { Message = "Too frequent readout (E0)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 20:
                                    f = new() { Message = "Metrology log access error (E18)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Error };
                                    break;

                                case 21:
                                    f = new() { Message = "Low battery (E9)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.PowerLow, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 22:
                                    f = new() { Message = "Historical hardware error (H4)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 23:
                                    f = new() { Message = "Historical leakage (H5)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Leakage, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 24:
                                    f = new() { Message = "Historical underdimensioned meter (H11)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 25:
                                    f = new() { Message = "Historical reverse flow (H6)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.ReverseFlow, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 26:
                                    f = new() { Message = "Historical fallback mode (H17)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.HardwareOrSofwareError, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 28:
                                    f = new() { Message = "Historical no consumption (H12)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.NoFlow, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 29:
                                    f = new() { Message = "Historical measurement error (H22)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.FlowSensingError, Severity = ErrorFlagSeverity.Warning };
                                    break;

                                case 30:
                                    f = new() { Message = "Historical risk of frost (H14)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Information };
                                    break;

                                case 31:
                                    f = new() { Message = "Historical high average temperature (H13)", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Information };
                                    break;

                                default:
                                    goto NonSpecificError;
                            }
                            break;

                        default:
                            // Any other DME version gets the generic text for every number.
                            goto NonSpecificError;
                    }
                    break;

                case "EYE":
                    // EYE device 0x1B uses numbers 1..3, i.e. the status-byte Mfr bits, not field
                    // bits.
                    if (device != 0x1B)
                    {
                        goto NonSpecificError;
                    }
                    // Numbers 4 and above, which come from error-flag fields, get the generic text
                    // for EYE.
                    switch (number)
                    {
                        case 1:
                            f = new() { Message = "Temperature sensor error", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 2:
                            f = new() { Message = "Humidity sensor error", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Error };
                            break;

                        case 3:
                            f = new() { Message = "Demounting detected", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Tamper, Severity = ErrorFlagSeverity.Error };
                            break;

                        default:
                            goto NonSpecificError;
                    }
                    break;

                // Reached for manufacturers without a table, and by goto from any table branch
                // that found no match.
                default:
                // Generic fallback. Numbers 1..3 come from the link-layer status byte and are
                // marked Fixed. Higher numbers come from error-flag fields and are marked
                // Standard.
                NonSpecificError:
                    f = number <= 3 ? new()
                    {
                        Source = ErrorSource.Status,
                        Message = $"Manufacturer specific status flag {number}",
                        Category = ErrorFlagCategory.Other,
                        Severity = ErrorFlagSeverity.Unknown
                    } :
                    new()
                    {
                        Source = ErrorSource.ErrorFlagsField,
                        Message = $"Manufacturer specific status flag {number}",
                        Category = ErrorFlagCategory.Other,
                        Severity = ErrorFlagSeverity.Unknown
                    };
                    break;
            }
            // Each call builds a new instance, so callers can set TimeStamp on it without touching
            // other entries.
            return f;
        }

        /// <summary>
        /// Shared by GAV and KAM electricity meters. Numbers 4..10 are the mapped field bits, and
        /// anything else gets the generic text with source Standard.
        /// </summary>
        private static ErrorFlag HandleGavElectricityFlags(int number)
        {
            ErrorFlag f;

            // Example: a field byte of 0x08 gives number 7, "I1 overflow". Numbers 1 to 3 from the
            // status-byte fallback also land in default here and get source ErrorFlagsField.
            switch (number)
            {
                case 4:
                    f = new ErrorFlag() { Message = "V1N overflow", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                    break;

                case 5:
                    f = new ErrorFlag() { Message = "V2N overflow", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                    break;

                case 6:
                    f = new ErrorFlag() { Message = "V3N overflow", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                    break;

                case 7:
                    f = new ErrorFlag() { Message = "I1 overflow", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                    break;

                case 8:
                    f = new ErrorFlag() { Message = "I2 overflow", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                    break;

                case 9:
                    f = new ErrorFlag() { Message = "I3 overflow", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.Overflow, Severity = ErrorFlagSeverity.Alarm };
                    break;

                case 10:
                    f = new ErrorFlag() { Message = "Frequency out of range", Source = ErrorSource.ManufacturerSpecific, Category = ErrorFlagCategory.SensorOutOfRange, Severity = ErrorFlagSeverity.Alarm };
                    break;

                default: 
                    f = new ErrorFlag()
                    {
                        Source = ErrorSource.ErrorFlagsField,
                        Message = $"Manufacturer specific status flag {number}",
                        Category = ErrorFlagCategory.Other,
                        Severity = ErrorFlagSeverity.Unknown
                    };
                    break;
            }

            // Like BuildManufacturerFlag, this builds a new instance on every call.
            return f;
        }

        /// <summary>
        /// Decodes the standard EF1 to EF3 chain from the low bytes and returns how many bytes it
        /// used. 1 means only EF1, 2 means EF1 and EF2, 3 means all three, and 4 means EF3 also set
        /// More. Example: 0x00000280 gives EF1 = 0x80 with More set and EF2 = 0x02 without it, so 2
        /// is returned and bytes 2 and 3 are manufacturer bits.
        /// </summary>
        private static int HandleStandardInteger(Frame frame, uint f, DateTime? timeStamp)
        {
            // Each following byte is read only if the byte before it had bit 7 set. The chain has
            // to be walked in order.
            bool more = HandleStandardEF1(frame, (byte)(f & 0xFF), timeStamp);

            // EF2 is read only when EF1 returned true.
            if (more)
            {
                more = HandleStandardEF2(frame, (byte)((f >> 8) & 0xFF), timeStamp);
            }
            else
            {
                // EF1 alone. The caller treats byte 1 and the bytes above it as manufacturer
                // bytes.
                return 1;
            }

            if (more)
            {
                more = HandleStandardEF3(frame, (byte)((f >> 16) & 0xFF), timeStamp);
            }
            else
            {
                return 2;
            }

            // 3 means EF3 ended the chain, and 4 means EF3 also had More set, even though no
            // fourth standard byte is decoded.
            return more ? 4 : 3;
        }

        /// <summary>
        /// Bit 7 is not reported as an error. It is only returned to tell the caller that EF2
        /// follows.
        /// </summary>
        private static bool HandleStandardEF1(Frame f, byte v, DateTime? timeStamp)
        {
            // The byte is cast to the flags enum and each bit is tested with HasFlag. Every set
            // bit adds one entry, in bit order.
            EF1Byte b = (EF1Byte)v;
            if (b.HasFlag(EF1Byte.MechanicalTamper))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Mechanical tamper",
                    Explanation = "For example opening the meter or dismounting the module",
                    Category = ErrorFlagCategory.Tamper,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF1Byte.BatteryLow))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Battery low",
                    Category = ErrorFlagCategory.PowerLow,
                    Severity = ErrorFlagSeverity.Warning,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF1Byte.ExternalAlarm))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "External alarm",
                    Explanation = "Critical error provided by external input",
                    Category = ErrorFlagCategory.Other,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF1Byte.BatteryCut))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Battery cut or disconnected",
                    Category = ErrorFlagCategory.PowerFault,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF1Byte.HardwareSoftwareError))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Hardware or software error",
                    Explanation = "For example Checksum error of memory chip, watchdog timer, stack overflow, etc.",
                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF1Byte.ConnectionInterrupt))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Connection interrupt",
                    Explanation = "If an adapter is used check connection between adapter and meter",
                    Category = ErrorFlagCategory.HardwareOrSofwareError,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF1Byte.MagneticTamper))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Magnetic tamper",
                    Explanation = "Meter detected external magnetic source appearing like manipulation attempt",
                    Category = ErrorFlagCategory.Tamper,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }

            // For example, 0x80 on its own adds no entry and returns true.
            return b.HasFlag(EF1Byte.More);
        }
        /// <summary>
        /// Bit 7 is returned so the caller knows whether EF3 follows.
        /// </summary>
        private static bool HandleStandardEF2(Frame f, byte v, DateTime? timeStamp)
        {
            // Example: byte 0x0C gives Leakage and No flow, both Alarm. More is not set, so false
            // is returned.
            EF2Byte b = (EF2Byte)v;
            if (b.HasFlag(EF2Byte.UnauthorizedAccess))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Unauthorized access attempt",
                    Explanation = "Local or remote interface access attempted without correct credentials",
                    Category = ErrorFlagCategory.Other,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF2Byte.CreditLimitExceeded))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Credit limit exceeded",
                    Explanation = "Communication credit limit reached",
                    Category = ErrorFlagCategory.Other,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF2Byte.Leakage))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Leakage",
                    Explanation = "Recognized continuous flow for a longer time",
                    Category = ErrorFlagCategory.Leakage,
                    Severity = ErrorFlagSeverity.Alarm,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF2Byte.NoFlow))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "No flow",
                    Explanation = "Recognized no flow for a longer time",
                    Category = ErrorFlagCategory.NoFlow,
                    Severity = ErrorFlagSeverity.Alarm,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF2Byte.ConsumptionOutOfRange))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Consumption out of range",
                    Explanation = "Overflow or underflow with respect to meter limit specifications",
                    Category = ErrorFlagCategory.Other,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF2Byte.SensorOutOfRange))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Sensor out of range",
                    Explanation = "Possible wrong installation of meter, e.g. a sensor detecting wrong input values like backward flow or too high temperature",
                    Category = ErrorFlagCategory.SensorOutOfRange,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF2Byte.ClockSyncError))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Clock sync error",
                    Explanation = "Missing synchronisation event or receiving unexpected big correction value",
                    Category = ErrorFlagCategory.ClockOutOfSync,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }

            // Returning false makes HandleStandardInteger report 2 used bytes.
            return b.HasFlag(EF2Byte.More);
        }
        /// <summary>
        /// A set More bit here makes HandleStandardInteger return 4, which leaves no manufacturer
        /// byte in a 32-bit field.
        /// </summary>
        private static bool HandleStandardEF3(Frame f, byte v, DateTime? timeStamp)
        {
            // Example: byte 0x30 gives Historical leakage and Historical no flow, both Warning.
            EF3Byte b = (EF3Byte)v;
            if (b.HasFlag(EF3Byte.HistoricalMechanicalTamper))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Historical mechanical tamper",
                    Category = ErrorFlagCategory.Tamper,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF3Byte.HistoricalMagneticTamper))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Historical magnetic tamper",
                    Category = ErrorFlagCategory.Tamper,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF3Byte.HistoricalConnectionInterrupt))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Historical connection interrupt",
                    Category = ErrorFlagCategory.Other,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF3Byte.HistoricalExternalAlarm))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Historical external alarm",
                    Category = ErrorFlagCategory.Other,
                    Severity = ErrorFlagSeverity.Error,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF3Byte.HistoricalLeakage))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Historical leakage",
                    Category = ErrorFlagCategory.Leakage,
                    Severity = ErrorFlagSeverity.Warning,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF3Byte.HistoricalNoFlow))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Historical no flow",
                    Category = ErrorFlagCategory.NoFlow,
                    Severity = ErrorFlagSeverity.Warning,
                    TimeStamp = timeStamp
                });
            }
            if (b.HasFlag(EF3Byte.HistoricalSensorOutOfRange))
            {
                f.ErrorFlagList.Add(new ErrorFlag()
                {
                    Source = ErrorSource.ErrorFlagsField,
                    Message = "Historical sensor out of range",
                    Category = ErrorFlagCategory.SensorOutOfRange,
                    Severity = ErrorFlagSeverity.Warning,
                    TimeStamp = timeStamp
                });
            }

            // Returning true here makes the caller report all four bytes as standard.
            return b.HasFlag(EF3Byte.More);
        }
        /// <summary>
        /// Lansen: returns true only for the device/version pairs listed, and then its meanings
        /// replace the generic Mfr entries. Unknown models return false.
        /// </summary>
        private static bool HandleLansen(Frame frame, StatusByte sb)
        {
            // The device is checked first, then the version. A device outside these five leaves
            // the switch and returns false.
            switch (frame.Device)
            {
                case 0x00:
                    // For device 0x00, only version 0x14 is handled. Mfr2 means enclosure tamper,
                    // and Mfr1 and Mfr3 are not reported at all because true is returned.
                    if (frame.Version == 0x14)
                    {
                        if (sb.HasFlag(StatusByte.Mfr2))
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Enclosure tamper",
                                Category = ErrorFlagCategory.Tamper,
                                Severity = ErrorFlagSeverity.Error
                            });
                        }
                        return true;
                    }
                    break;

                case 0x1B:
                    {
                        // Versions 0x07 and 0x28 of device 0x1B share the temperature-sensor
                        // layout at label T28C. Other versions break out and return false.
                        switch (frame.Version)
                        {
                            case 0x07:
                                // Both versions jump to the shared label, so device 0x1B needs no
                                // second copy of the table.
                                goto T28C;
                            case 0x28:
                                goto T28C;
                        }
                        break;
                    }

                case 0x1E:
                    {
                        switch (frame.Version)
                        {
                            case 0x07:
                            case 0x0B:
                            case 0x32:
                                {
                                    // Mfr1 signals a leak. The port is named only when a 16-bit
                                    // "Leakage detection" field is present, and otherwise a
                                    // general leak entry is added. No leak entry is ever added
                                    // without Mfr1.
                                    if (sb.HasFlag(StatusByte.Mfr1))
                                    {
                                        // Only the first field named "Leakage detection" is read.
                                        // A field of another width is treated like a missing one
                                        // and gives the general entry.
                                        IField? f = frame.Fields.FirstOrDefault(f => f.Description == "Leakage detection");
                                        if(f != null && f is MeterBus.Field<ushort> f1)
                                        {
                                            // Example: a value of 0x0003 adds entries for both
                                            // ports. A value of 0 adds nothing, even though Mfr1
                                            // is set.
                                            if ((f1.Value & 1) > 0)
                                            {
                                                frame.ErrorFlagList.Add(new ErrorFlag()
                                                {
                                                    Source = ErrorSource.ManufacturerSpecific,
                                                    Message = "Leakage detected on port 1",
                                                    Category = ErrorFlagCategory.Leakage,
                                                    Severity = ErrorFlagSeverity.Alarm
                                                });
                                            }

                                            if ((f1.Value & 2) > 0)
                                            {
                                                frame.ErrorFlagList.Add(new ErrorFlag()
                                                {
                                                    Source = ErrorSource.ManufacturerSpecific,
                                                    Message = "Leakage detected on port 2",
                                                    Category = ErrorFlagCategory.Leakage,
                                                    Severity = ErrorFlagSeverity.Alarm
                                                });
                                            }
                                        }
                                        else
                                        {
                                            frame.ErrorFlagList.Add(new ErrorFlag()
                                            {
                                                Source = ErrorSource.ManufacturerSpecific,
                                                Message = "Leakage detected",
                                                Category = ErrorFlagCategory.Leakage,
                                                Severity = ErrorFlagSeverity.Alarm
                                            });
                                        }
                                    }
                                    // Returns true even when Mfr1 is clear, so Mfr2 and Mfr3 are
                                    // never reported for these versions.
                                    return true;
                                }
                        }
                        break;
                    }

                case 0x1D:
                    if (frame.Version == 0x07)
                    {
                        // Looked up even when Mfr1 is clear, because the digital-input bits are
                        // decoded on their own.
                        IField? f = frame.Fields.FirstOrDefault(f => f.Description == "Digital input");
                        MeterBus.Field<ushort>? digiInput = f as MeterBus.Field<ushort>;
                        if (sb.HasFlag(StatusByte.Mfr1))
                        {
                            // Skips the status-byte alarm when digital input bit 0x04 is set,
                            // because that bit adds the same "Alarm" text with a time stamp below.
                            // The alarm is not listed twice.
                            if (digiInput == null || (digiInput.Value & 0x04) == 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Alarm",
                                    Explanation = "Internal magnet or external cable triggered",
                                    Category = ErrorFlagCategory.Other,
                                    Severity = ErrorFlagSeverity.Alarm
                                });
                            }
                        }
                        // The digital-input entries carry the field's TimeStamp, unlike the
                        // entries built from the status byte.
                        if (digiInput != null)
                        {
                            // 0x11 means both bits 0 and 4 are set and gives "Internal sabotage".
                            // Bit 0 alone gives plain "Sabotage". Checking the pair first keeps a
                            // single entry.
                            if ((digiInput.Value & 0x11) == 0x11)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Internal sabotage",
                                    Category = ErrorFlagCategory.Tamper,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = digiInput.TimeStamp
                                });
                            }
                            else if ((digiInput.Value & 0x01) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Sabotage",
                                    Category = ErrorFlagCategory.Tamper,
                                    Severity = ErrorFlagSeverity.Error,
                                    TimeStamp = digiInput.TimeStamp
                                });
                            }

                            if ((digiInput.Value & 0x04) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Alarm",
                                    Explanation = "Internal magnet or external cable triggered",
                                    Category = ErrorFlagCategory.Other,
                                    Severity = ErrorFlagSeverity.Alarm,
                                    TimeStamp = digiInput.TimeStamp
                                });
                            }
                            if ((digiInput.Value & 0x80) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "Internal magnet alarm active",
                                    Category = ErrorFlagCategory.Other,
                                    Severity = ErrorFlagSeverity.Alarm,
                                    TimeStamp = digiInput.TimeStamp
                                });
                            }
                            if ((digiInput.Value & 0x80) > 0)
                            {
                                frame.ErrorFlagList.Add(new ErrorFlag()
                                {
                                    Source = ErrorSource.ManufacturerSpecific,
                                    Message = "External cable alarm active",
                                    Category = ErrorFlagCategory.Other,
                                    Severity = ErrorFlagSeverity.Alarm,
                                    TimeStamp = digiInput.TimeStamp
                                });
                            }
                        }

                        // Mfr2 here is enclosure tamper, the same text as for device 0x00.
                        if (sb.HasFlag(StatusByte.Mfr2))
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Enclosure tamper",
                                Category = ErrorFlagCategory.Tamper,
                                Severity = ErrorFlagSeverity.Error
                            });
                        }
                        // Mfr3 is not decoded for this model, and true suppresses its generic
                        // entry.
                        return true;
                    }
                    break;

                case 0x2A:
                    if (frame.Version == 0x03)
                    {
                        // For device 0x2A version 0x03, Mfr1 and Mfr3 are mapped and Mfr2 is not
                        // reported.
                        if (sb.HasFlag(StatusByte.Mfr1))
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "Calibration not yet done",
                                Explanation = "CO2 sensor results are unreliable",
                                Category = ErrorFlagCategory.NotCalibrated,
                                Severity = ErrorFlagSeverity.Warning
                            });
                        }
                        if (sb.HasFlag(StatusByte.Mfr3))
                        {
                            frame.ErrorFlagList.Add(new ErrorFlag()
                            {
                                Source = ErrorSource.ManufacturerSpecific,
                                Message = "CO2: External sensor error",
                                Category = ErrorFlagCategory.SensorOutOfRange,
                                Severity = ErrorFlagSeverity.Error
                            });
                        }
                        return true;
                    }
                    break;

// Reached only by goto from device 0x1B. A "break" in the cases above leaves the switch and never
// falls into this label.
T28C:                    
                    if (sb.HasFlag(StatusByte.Mfr1))
                    {
                        // Mfr3 is not tested at this label, so it adds nothing for device 0x1B.
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "External temperature sensor failure",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Error
                        });
                    }
                    if (sb.HasFlag(StatusByte.Mfr2))
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Enclosure tamper",
                            Category = ErrorFlagCategory.Tamper,
                            Severity = ErrorFlagSeverity.Error
                        });
                    }
                    return true;
            }

            // Reached for an unknown device or version. Analyze then adds the generic Mfr entries.
            return false;
        }

        /// <summary>
        /// Sontex: only version 0x46 has Mfr meanings. Other versions return false and get the
        /// generic entries.
        /// </summary>
        private static bool HandleSontex(Frame frame, StatusByte sb)
        {
            switch (frame.Version)
            {
                case 0x46:
                    // All three Mfr bits are mapped, each to its own entry.
                    if (sb.HasFlag(StatusByte.Mfr1))
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Flow in saturation",
                            Category = ErrorFlagCategory.Overflow,
                            Severity = ErrorFlagSeverity.Error
                        });
                    }
                    if (sb.HasFlag(StatusByte.Mfr2))
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Temperature",
                            Category = ErrorFlagCategory.SensorOutOfRange,
                            Severity = ErrorFlagSeverity.Error
                        });
                    }
                    if (sb.HasFlag(StatusByte.Mfr3))
                    {
                        frame.ErrorFlagList.Add(new ErrorFlag()
                        {
                            Source = ErrorSource.ManufacturerSpecific,
                            Message = "Case is open",
                            Category = ErrorFlagCategory.Tamper,
                            Severity = ErrorFlagSeverity.Error
                        });
                    }
                    return true;
            }

            // Any version other than 0x46 is left to the generic entries.
            return false;
        }

        /// <summary>
        /// BMT devices 6 and 7 share one water-meter decoder. The return value of the delegate
        /// decides whether the generic Mfr entries are skipped.
        /// </summary>
        private static bool HandleBMT(Frame frame, StatusByte sb)
        {
            switch (frame.Device)
            {
                case 6:
                    // Devices 6 and 7 go to the same water-meter method, and its result is passed
                    // straight back.
                    return BMTStatusHandler.HandleWaterMeter(frame, sb);

                case 7:
                    return BMTStatusHandler.HandleWaterMeter(frame, sb);

                case 0x1B:
                    // Device 0x1B uses a separate method. Its return value likewise decides
                    // whether the generic Mfr entries follow.
                    return BMTStatusHandler.HandleAMBRFM(frame, sb);
            }

            // Any other BMT device gets the generic entries.
            return false;
        }
    }
}
