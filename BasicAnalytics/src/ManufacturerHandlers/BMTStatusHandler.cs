/*
 * Turns the bits of a meter status byte into entries on the frame's ErrorFlagList, with one method
 * for a water meter and one for a humidity-reporting device. Each method first removes flags whose
 * source is Status, then adds one flag for each recognised bit that is set. The water-meter method
 * takes a timestamp from a dated field when one is present. Each method finishes with summary
 * "Permanent error" and "Alarm" flags when any contributing bit was seen, and returns true on
 * every path.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using MeterBus.Types;

namespace BasicAnalytics.ManufacturerHandlers;

public static class BMTStatusHandler
{
    /// <summary>
    /// Dates are found by exact field description and must be Field&lt;EN13757DateTime&gt;; if no
    /// field matches or the type differs, the cast yields null and TimeStamp stays null.
    /// </summary>
    internal static bool HandleWaterMeter(Frame frame, StatusByte sb)
    {
        // Only Status-sourced flags are removed here; flags with ManufacturerSpecific source stay
        // in the list.
        frame.ErrorFlagList.RemoveAll(ef => ef.Source == ErrorSource.Status);

        // These two booleans collect which bits call for the summary flags added at the end of the
        // method.
        var anyPermanentErrors = false;
        var anyAlarms = false;

        // byte 2
        if (sb.HasFlag(StatusByte.Mfr1))
        {
            // Magnetic fraud counts toward the permanent-error summary, not the alarm summary.
            anyPermanentErrors = true;

            // sabotage
            // magnetic fraud
            var date = frame.Fields.FirstOrDefault(f => f.Description == "Date of first fraud attempt") as Field<EN13757DateTime>;

            frame.ErrorFlagList.Add(new ErrorFlag
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Magnetic fraud attempt",
                                        TimeStamp = date?.Value.ToDateTime(),
                                        Category = ErrorFlagCategory.Tamper,
                                        Severity = ErrorFlagSeverity.Information
                                    });
        }

        // Backward flow is the first of three conditions that raise the alarm summary.
        if (sb.HasFlag(StatusByte.Mfr2))
        {
            anyAlarms = true;
            // backward flow above threshold
            // backflow alarm marker
            var date = frame.Fields.FirstOrDefault(f => f.Description == "Date of backward flow threshold detected") as Field<EN13757DateTime>;

            frame.ErrorFlagList.Add(new ErrorFlag
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Backward flow above threshold",
                                        TimeStamp = date?.Value.ToDateTime(),
                                        Category = ErrorFlagCategory.ReverseFlow,
                                        Severity = ErrorFlagSeverity.Warning
                                    });

        }
        
        // This bit has no matching date field, so its flag carries no timestamp.
        if (sb.HasFlag(StatusByte.Mfr3))
        {
            // flow above Qmax for at least 10 min
            // over flow alarm marker
            anyAlarms = true;

            frame.ErrorFlagList.Add(new ErrorFlag
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Flow bigger than Qmax for at least 10 min",
                                        Category = ErrorFlagCategory.Overflow,
                                        Severity = ErrorFlagSeverity.Warning
                                    });
        }

        // A leak is reported only when B0 and B1 are both set; either bit alone adds nothing in
        // this method.
        if (sb.HasFlag(StatusByte.B0) && sb.HasFlag(StatusByte.B1))
        {
            // leak alarm message
            anyAlarms = true;
            var date = frame.Fields.FirstOrDefault(f => f.Description == "Date of water loss detected") as Field<EN13757DateTime>;

            frame.ErrorFlagList.Add(new ErrorFlag
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Water leak",
                                        TimeStamp = date?.Value.ToDateTime(),
                                        Category = ErrorFlagCategory.Leakage,
                                        Severity = ErrorFlagSeverity.Warning
                                    });
        }

        // Low power sets neither summary boolean, and its Status source means the next call
        // removes it at the start.
        if (sb.HasFlag(StatusByte.LowPower))
        {
            // battery low message
            var date = frame.Fields.FirstOrDefault(f => f.Description == "Date of battery low detected") as Field<EN13757DateTime>;

            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.Status,
                Message = "Power low",
                Explanation = "Interruption in external power supply or battery near end of life",
                TimeStamp = date?.Value.ToDateTime(),
                Category = ErrorFlagCategory.PowerLow,
                Severity = ErrorFlagSeverity.Error
            });
        }

        // byte 1
        if (sb.HasFlag(StatusByte.TemporaryError))
        {
            // Here the TemporaryError bit is read as optical fraud and counts toward the
            // permanent-error summary.
            anyPermanentErrors = true;
            // optical fraud
            var date = frame.Fields.FirstOrDefault(f => f.Description == "Date of first fraud attempt") as Field<EN13757DateTime>;

            frame.ErrorFlagList.Add(new ErrorFlag
                                    {
                                        Source = ErrorSource.ManufacturerSpecific,
                                        Message = "Optical fraud attempt",
                                        TimeStamp = date?.Value.ToDateTime(),
                                        Category = ErrorFlagCategory.Tamper,
                                        Severity = ErrorFlagSeverity.Information
                                    });
        }

        if (sb.HasFlag(StatusByte.PermanentError))
        {
            // Module removal uses the same fraud date field as both fraud flags, so all three can
            // carry the same timestamp.
            anyPermanentErrors = true;
            // module removed
            var date = frame.Fields.FirstOrDefault(f => f.Description == "Date of first fraud attempt") as Field<EN13757DateTime>;

            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.ManufacturerSpecific,
                Message = "Module removed",
                TimeStamp = date?.Value.ToDateTime(),
                Category = ErrorFlagCategory.Tamper,
                Severity = ErrorFlagSeverity.Information
            });
        }

        // Only one summary flag is added however many bits contributed; Mfr1 and PermanentError
        // together give two tamper flags plus one "Permanent error".
        if (anyPermanentErrors)
        {
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.Status,
                Message = "Permanent error",
                Explanation = "Device has failed and onsite service is required to restore normal operation",
                Category = ErrorFlagCategory.ServiceRequired,
                Severity = ErrorFlagSeverity.Information
            });
        }

        // The Alarm summary sets no Category, unlike every other flag added here.
        if (anyAlarms)
        {
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.Status,
                Message = "Alarm",
                Explanation = "Abnormal condition for working device",
                Severity = ErrorFlagSeverity.Warning
            });
        }

        return true;
    }

    /// <summary>
    /// Follows the same shape as HandleWaterMeter but looks up no dates, so none of its flags carry
    /// a timestamp.
    /// </summary>
    internal static bool HandleAMBRFM(Frame frame, StatusByte sb)
    {
        frame.ErrorFlagList.RemoveAll(ef => ef.Source == ErrorSource.Status);

        var anyPermanentErrors = false;
        var anyAlarms = false;

        // Byte0:
        if (sb.HasFlag(StatusByte.Mfr1))
        {
            // sensor OR0
            anyAlarms = true;
            // Mfr1 and Mfr2 produce identical message and category, so the list does not show
            // which bit was set; with both set, two identical flags appear.
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.ManufacturerSpecific,
                Message = "Last humidity measurement out of range",
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Warning
            });
        }
        if (sb.HasFlag(StatusByte.Mfr2))
        {
            // sensor UR0
            anyAlarms = true;
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.ManufacturerSpecific,
                Message = "Last humidity measurement out of range",
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Warning
            });
        }

        // Byte1:
        if (sb.HasFlag(StatusByte.LowPower))
        {
            // This flag has no Explanation and does not feed either summary.
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.Status,
                Message = "battery charge less than 1 year",
                Category = ErrorFlagCategory.PowerLow,
                Severity = ErrorFlagSeverity.Error
            });
        }
        if (sb.HasFlag(StatusByte.TemporaryError))
        {
            // Unlike the water meter, TemporaryError here means a sensor read error and counts
            // toward the alarm summary.
            anyAlarms = true;
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.ManufacturerSpecific,
                Message = "Error during reading from the sensor",
                Category = ErrorFlagCategory.SensorOutOfRange,
                Severity = ErrorFlagSeverity.Warning
            });
        }
        if (sb.HasFlag(StatusByte.PermanentError))
        {
            // PermanentError is the only bit that raises the permanent-error summary for this
            // device.
            anyPermanentErrors = true;
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.ManufacturerSpecific,
                Message = "Module removed",
                Category = ErrorFlagCategory.Tamper,
                Severity = ErrorFlagSeverity.Information
            });
        }

        // As in the water-meter method, one summary flag is added regardless of how many bits
        // contributed.
        if (anyPermanentErrors)
        {
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.Status,
                Message = "Permanent error",
                Explanation = "Device has failed and onsite service is required to restore normal operation",
                Category = ErrorFlagCategory.ServiceRequired,
                Severity = ErrorFlagSeverity.Information
            });
        }

        if (anyAlarms)
        {
            frame.ErrorFlagList.Add(new ErrorFlag
            {
                Source = ErrorSource.Status,
                Message = "Alarm",
                Explanation = "Abnormal condition for working device",
                Severity = ErrorFlagSeverity.Warning
            });
        }
        // The result is true whatever the status byte held, including when no bit was set.
        return true;
    }
}
