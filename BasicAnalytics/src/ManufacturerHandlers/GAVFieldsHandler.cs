/*
 * Turns a GAV byte field described as "Error flags" into entries on the frame's error flag list,
 * one entry for each recognised set bit. Unlike the replacers, it looks at a single field passed
 * in and leaves the field list alone. It returns true for any byte field, whether or not the
 * description matches, and false for every other type. The private ErrorFlags enum gives bits 0 to
 * 5 as overflow conditions and bit 6 as a frequency condition.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System;

namespace BasicAnalytics.ManufacturerHandlers
{
    /// <summary>
    /// Fields handler for GAV GasSafe gas meters.
    /// </summary>
    internal sealed class GAVFieldsHandler : IFieldsHandler
    {
        /// <inheritdoc/>
        public bool HandleField(Frame frame, IField field)
        {
            // A byte field with another description still returns true, even though no flags are
            // added for it.
            if (field is Field<byte> byteField)
            {
                if (field.Description == "Error flags")
                {
                    // The value comes from a byte, so the nullable is never null and the following
                    // .Value accesses succeed. For example, 0x45 = 69 = 64 + 4 + 1 adds "V1N
                    // overflow", "V3N overflow" and "Frequency out of range".
                    ErrorFlags? receivedFlags = (ErrorFlags?)byteField.Value;

                    // HasFlag tests one single-bit member at a time, and each of the seven checks
                    // runs whatever the result of the others.
                    if (receivedFlags!.Value.HasFlag(ErrorFlags.V1NOverflow))
                    {
                        frame.ErrorFlagList.Add(new()
                        {
                            Message = "V1N overflow",
                            Source = ErrorSource.ManufacturerSpecific,
                            Category = ErrorFlagCategory.Overflow,
                            Severity = ErrorFlagSeverity.Information
                        });
                    }

                    if (receivedFlags!.Value.HasFlag(ErrorFlags.V2NOverflow))
                    {
                        frame.ErrorFlagList.Add(new()
                        {
                            Message = "V2N overflow",
                            Source = ErrorSource.ManufacturerSpecific,
                            Category = ErrorFlagCategory.Overflow,
                            Severity = ErrorFlagSeverity.Information
                        });
                    }

                    if (receivedFlags!.Value.HasFlag(ErrorFlags.V3NOverflow))
                    {
                        frame.ErrorFlagList.Add(new()
                        {
                            Message = "V3N overflow",
                            Source = ErrorSource.ManufacturerSpecific,
                            Category = ErrorFlagCategory.Overflow,
                            Severity = ErrorFlagSeverity.Information
                        });
                    }

                    if (receivedFlags!.Value.HasFlag(ErrorFlags.I1Overflow))
                    {
                        frame.ErrorFlagList.Add(new()
                        {
                            Message = "I1 overflow",
                            Source = ErrorSource.ManufacturerSpecific,
                            Category = ErrorFlagCategory.Overflow,
                            Severity = ErrorFlagSeverity.Information
                        });
                    }

                    if (receivedFlags!.Value.HasFlag(ErrorFlags.I2Overflow))
                    {
                        frame.ErrorFlagList.Add(new()
                        {
                            Message = "I2 overflow",
                            Source = ErrorSource.ManufacturerSpecific,
                            Category = ErrorFlagCategory.Overflow,
                            Severity = ErrorFlagSeverity.Information
                        });
                    }

                    if (receivedFlags!.Value.HasFlag(ErrorFlags.I3Overflow))
                    {
                        frame.ErrorFlagList.Add(new()
                        {
                            Message = "I3 overflow",
                            Source = ErrorSource.ManufacturerSpecific,
                            Category = ErrorFlagCategory.Overflow,
                            Severity = ErrorFlagSeverity.Information
                        });
                    }

                    // This is the only flag placed in the Other category rather than Overflow.
                    if (receivedFlags!.Value.HasFlag(ErrorFlags.FrequenceOutOfRange))
                    {
                        frame.ErrorFlagList.Add(new()
                        {
                            Message = "Frequency out of range",
                            Source = ErrorSource.ManufacturerSpecific,
                            Category = ErrorFlagCategory.Other,
                            Severity = ErrorFlagSeverity.Information
                        });
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Each member is a distinct power of two, so each stands for exactly one bit of the
        /// received byte.
        /// </summary>
        [Flags]
        private enum ErrorFlags : int
        {
            V1NOverflow = 1,
            V2NOverflow = 2,
            V3NOverflow = 4,
            I1Overflow = 8,
            I2Overflow = 16,
            I3Overflow = 32,
            /// <summary>
            /// 64 is the highest member, so bit 7 (128) of the byte has no name and adds no flag.
            /// </summary>
            FrequenceOutOfRange = 64
        }
    }
}
