/*
 * Enriches a decoded M-Bus frame in place: fields get absolute timestamps, delta-encoded values
 * become absolute, the current and due-date readings are flagged, and an on-time field from the
 * extended link layer is appended. DecorateFields is the entry point. It first calls
 * FixTimeStampsAndDeltas, which dates fields by storage number and profile offsets and rewrites
 * decimal deltas. It then builds its own storage-to-timestamp map, filling gaps with
 * manufacturer-specific synthetic dates. A replacer from GetReplacer runs over the frame; each
 * field without a timestamp then takes one from the map when its storage has an entry, and is
 * offered to a handler from GetHandler before the default flagging.
 */
using BasicAnalytics.ManufacturerHandlers;
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using MeterBus.APL;
using MeterBus.Types;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Field = MeterBus.Field<MeterBus.Types.EN13757DateTime>;

namespace BasicAnalytics;

/// <summary>
/// Stateless: each call builds its own maps and new handler and replacer instances, so nothing is
/// carried from one frame to the next.
/// </summary>
public static class FieldsDecorator
{
    /// <summary>
    /// timezone is a time zone id, passed to EN13757DateTime conversion and to
    /// TimeZoneInfo.FindSystemTimeZoneById; with null, dates are used as the date type converts
    /// them, and with an id they are stored as UTC.
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S1192:String literals should not be duplicated", Justification = "Legacy naming")]
    public static void DecorateFields(Frame frame, string? timezone)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Descriptions of the main registers per device code; only fields with one of these
        // descriptions are candidates for IsCurrentValue or IsDueDate below, and unknown codes get
        // an empty list, so default flagging never fires for them.
        string[] valueDescriptions = frame.Device switch
        {
            0x01 => ["Volume"],
            0x02 => ["Energy", "Energy (backward flow only accumulation)"],
            0x03 => ["Volume"],
            0x04 => ["Energy", "Volume"],
            0x05 => ["Volume"],
            0x06 => ["Volume"],
            0x07 => ["Volume"],
            0x08 => ["Units for H.C.A."],
            0x0A => ["Energy", "Volume"],
            0x0B => ["Energy", "Volume"],
            0x0C => ["Energy", "Volume"],
            0x0D => ["Energy", "Volume", "Energy (backward flow only accumulation)"],
            0x10 => ["Volume"],
            0x15 => ["Volume"],
            0x16 => ["Volume"],
            0x17 => ["Volume"],
            0x1B => ["Relative humidity", "External temperature"],
            _ => [],
        };

        // Must run first: it sets timestamps, rewrites delta values and can change a field's
        // Storage, all of which the map and flagging below read.
        FixTimeStampsAndDeltas(frame, timezone);

        // Storage number to timestamp, from instantaneous date fields; later date fields overwrite
        // earlier ones for the same storage, while the synthetic fills below use TryAdd or
        // ContainsKey so they never replace a date read from the frame.
        Dictionary<long, DateTime?> timeStamps = [];
        foreach (var field in frame)
        {
            if (field.Function != FieldFunction.Instantaneous)
            {
                continue;
            }

            // Only EN13757DateTime fields feed this map; plain DateTime fields only affect
            // timestamps through FixTimeStampsAndDeltas.
            if (field is Field dt)
            {
                // Mirrors the pre-2020 filter at the end of FixTimeStampsAndDeltas, so such dates
                // from this meter type are not used as storage anchors here either.
                if (frame.Manufacturer == "LGZ" && frame.Device == 2 && frame.Version == 0 && dt.Value.Year < 2020)
                {
                    continue;
                }

                if (timezone == null)
                {
                    timeStamps[field.Storage] = dt.Value.ToDateTime();
                }
                else
                {
                    // A date that cannot be converted in the given zone leaves its storage without
                    // a map entry.
                    var ts = dt.Value.ToDateTime(timezone);
                    if (ts.HasValue)
                    {
                        timeStamps[field.Storage] = ts.Value.UtcDateTime;
                    }
                }
            }
        }

        // some broken EFE meters fail to add time_point field
        if (frame.Manufacturer == "EFE")
        {
            // Fills storages 2 to 31 from the storage-0 date, alternating the 15th of a month with
            // the last second of the previous month and stepping back one month per pair; storage
            // 1 is never filled here.
            if (timeStamps.TryGetValue(0, out var ts) && ts.HasValue)
            {
                // Day and month come from the value as stored in the map, so from UTC when a zone
                // was given; the rebuilt first-of-month has Unspecified kind.
                var tsm = (DateTime)ts;
                int day = tsm.Day;
                tsm = new DateTime(tsm.Year, tsm.Month, 1);

                if (day > 15)
                {
                    // Example for 2024-03-20: storage 2 = 2024-03-15, 3 = 2024-02-29 23:59:59, 4 =
                    // 2024-02-15, 5 = 2024-01-31 23:59:59.
                    timeStamps.TryAdd(2, tsm.AddDays(14));
                    for (int i = 3; i <= 31; i++)
                    {
                        if (i % 2 == 0)
                        {
                            tsm = tsm.AddMonths(-1);
                            timeStamps.TryAdd(i, tsm.AddDays(14));
                        }
                        else
                        {
                            timeStamps.TryAdd(i, tsm.AddSeconds(-1));
                        }
                    }
                }
                else
                {
                    // Example for 2024-03-10: storage 2 = 2024-02-29 23:59:59, 3 = 2024-02-15, 4 =
                    // 2024-01-31 23:59:59, 5 = 2024-01-15.
                    for (int i = 2; i <= 31; i++)
                    {
                        if (i % 2 == 1)
                        {
                            tsm = tsm.AddMonths(-1);
                            timeStamps.TryAdd(i, tsm.AddDays(14));
                        }
                        else
                        {
                            timeStamps.TryAdd(i, tsm.AddSeconds(-1));
                        }
                    }
                }
            }
        }

        IFieldsHandler? handler = GetHandler(frame.Manufacturer);
        IFieldsReplacer? replacer = GetReplacer(frame.Manufacturer, frame.Device, frame.Version, frame.Radio?.Device, frame.Radio?.Version);

        // Storage number that may be flagged as due date; set to -1 when storage 1 gets a
        // synthetic date, so that synthetic date never turns storage 1 into a due-date reading.
        int firstField = 1;
        // Frame timestamps in year 1900 or earlier are treated as unset and add no synthetic
        // dates.
        if (frame.Timestamp != null && frame.Timestamp.Value.Year > 1900)
        {
            if (frame.Manufacturer == "KAM" || frame.Manufacturer == "KAW")
            {
                // Only when the frame has no storage-1 date: storage 1 gets midnight of the last
                // day of the month before the frame timestamp, e.g. frame 2024-03-10 gives
                // 2024-02-29 00:00.
                if (!timeStamps.ContainsKey(1))
                {
                    var temp = frame.Timestamp.Value;
                    if (timezone == null)
                    {
                        timeStamps[1] = new DateTime(temp.Year, temp.Month, 1, 0, 0, 0, DateTimeKind.Unspecified).AddDays(-1);
                    }
                    else
                    {
                        // Throws for an id the system does not know; the Unspecified midnight is
                        // read as wall-clock time in that zone and converted to UTC with the
                        // zone's offset at that moment.
                        var tz = TimeZoneInfo.FindSystemTimeZoneById(timezone);
                        DateTime localtime = new(temp.Year, temp.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
                        localtime = localtime.AddDays(-1);
                        DateTimeOffset dt = new(localtime, tz.GetUtcOffset(localtime));
                        timeStamps[1] = dt.UtcDateTime;
                    }
                    firstField = -1;
                }
            }

            // SET storage 1 becomes the last second of the previous month (frame 2024-03-10 gives
            // 2024-02-29 23:59:59), kept in the frame's clock without zone conversion.
            if (frame.Manufacturer == "SET" && !timeStamps.ContainsKey(1))
            {
                var temp = frame.Timestamp.Value;
                timeStamps[1] = new DateTime(temp.Year, temp.Month, 1, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(-1);
                firstField = -1;
            }
            // SET storage 4 becomes the last second of the previous day (frame 2024-03-10 gives
            // 2024-03-09 23:59:59); unlike storage 1 it does not disable due-date flagging.
            if (frame.Manufacturer == "SET" && !timeStamps.ContainsKey(4))
            {
                var temp = frame.Timestamp.Value;
                timeStamps[4] = new DateTime(temp.Year, temp.Month, temp.Day, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(-1);
            }
        }

        // Runs after the map is built but before it is applied, so fields the replacer adds or
        // renumbers still receive map timestamps and go through the flagging below.
        if (replacer != null)
        {
            replacer.HandleFrame(frame);
        }

        foreach (var field in frame)
        {
            // A timestamp already set by FixTimeStampsAndDeltas or the replacer takes precedence
            // over the map.
            if (!field.TimeStamp.HasValue)
            {
                if (timeStamps.TryGetValue(field.Storage, out DateTime? ts))
                {
                    field.TimeStamp = ts;
                }
            }

            // A handler returning true has fully processed the field and default flagging is
            // skipped; false, or no handler, falls through.
            if (handler == null || !handler.HandleField(frame, field))
            {
                if (field.Function == FieldFunction.Instantaneous &&
                    field.SubUnit == 0 &&
                    field.Tariff == 0 &&
                    valueDescriptions.Contains(field.Description))
                {
                    // Storage 0 is the current reading; a due-date candidate also needs a
                    // timestamp, so one whose storage has no date stays unflagged.
                    if (field.Storage == 0)
                    {
                        field.IsCurrentValue = true;
                    }
                    else if (field.Storage == firstField)
                    {
                        // first storage number may contain transported amount
                        // so it might not be historical value
                        if (field.TimeStamp.HasValue)
                        {
                            field.IsDueDate = true;
                        }
                    }
                }
            }
        }

        // For extended link layer data with an SN, bits 4 to 28 of SN (mask 0x1FFFFFF after the
        // shift) are appended as an On time field in minutes, e.g. SN 0x150 gives 21; it is added
        // after the loops, so it gets no timestamp or flag here.
        if (frame.TransportData is ExtendedLinkLayerData ell)
        {
            if (ell.SN != null)
            {
                uint minutes = (uint)((ell.SN >> 4) & 0x1FFFFFF);
                frame.Add(new Field<uint>(
                    minutes,
                    "On time",
                    "minutes",
                    0, 0,
                    0, 0,
                    0, 1,
                    null,
                    null,
                    false
                ));
            }
        }
    }

    /// <summary>
    /// With a zone, returns the converted date as UTC, or null when the conversion yields no value;
    /// without a zone, returns ToDateTime() as is.
    /// </summary>
    private static DateTime? TSfromField(EN13757DateTime dt, string? timezone)
    {
        if (timezone == null)
        {
            return dt.ToDateTime();
        }
        else
        {
            var ts = dt.ToDateTime(timezone);
            if (ts.HasValue)
            {
                return ts.Value.UtcDateTime;
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>Resolves absolute timestamps per storage number, derives the timestamps of
    /// profile fields from their offsets and applies value extensions that refer to
    /// previously read values.</summary>
    private static void FixTimeStampsAndDeltas(Frame result, string? timezone)
    {
        // Absolute timestamps with properties
        Dictionary<long, DateTime> timeStamps = [];
        // Base value per (storage, description) for delta-encoded fields; a missing key counts as
        // 0.
        Dictionary<(long Storage, string Desc), decimal> lastValues = [];
        // Keys that have a non-profile decimal value; used only to decide the index shift for LAS
        // and EYE profiles.
        HashSet<(long Storage, string Desc)> compactValues = [];

        foreach (var field in result)
        {
            // First pass collects an anchor per storage before any field is dated, so a profile
            // field can come before its anchor date in frame order.
            if (field is Field<DateTime> f)
            {
                if (f.Function != FieldFunction.Instantaneous)
                {
                    continue;
                }
                timeStamps[f.Storage] = f.Value;
            }
            else if (field is Field f2)
            {
                if (f2.Function != FieldFunction.Instantaneous)
                {
                    continue;
                }
                var ts = TSfromField(f2.Value, timezone);
                if (ts.HasValue)
                {
                    timeStamps[f2.Storage] = ts.Value;
                }
                else
                {
                    // An unconvertible, invalid date at storage 2 or above falls back to the frame
                    // timestamp; storages 0 and 1 get no entry.
                    if (f2.Storage > 1 && f2.Value.Valid == false)
                    {
                        if (result.Timestamp.HasValue)
                        {
                            timeStamps[f2.Storage] = result.Timestamp.Value;
                        }
                    }
                }
            }
            else if (field is Field<ushort> f3)
            {
                // Anchors its storage at the frame timestamp minus the duration, e.g. 90 minutes
                // before 12:00 gives 10:30; other units leave no entry, and unlike date fields the
                // function is not checked.
                if (f3.Description == "Duration since last readout")
                {
                    if (result.Timestamp != null)
                    {
                        switch (f3.Unit)
                        {
                            case "seconds":
                                timeStamps[f3.Storage] = result.Timestamp.Value.AddSeconds(-f3.Value);
                                break;
                            case "minutes":
                                timeStamps[f3.Storage] = result.Timestamp.Value.AddMinutes(-f3.Value);
                                break;
                            case "hours":
                                timeStamps[f3.Storage] = result.Timestamp.Value.AddHours(-f3.Value);
                                break;
                            case "days":
                                timeStamps[f3.Storage] = result.Timestamp.Value.AddDays(-f3.Value);
                                break;
                        }
                    }
                }
            }
            else if (field is Field<decimal> f4)
            {
                // Non-profile values seed lastValues; when several share a key, the last in frame
                // order wins.
                if (!f4.IsCompactProfile)
                {
                    var key = (f4.Storage, f4.Description);
                    lastValues[key] = f4.Value;
                    compactValues.Add(key);
                }
            }
        }

        foreach (var field in result)
        {
            // Index 0 becomes 1, so the first profile entry takes the offset path below instead of
            // copying the anchor; LAS and EYE shift only when a plain value with the same storage
            // and description exists.
            if (field.IsCompactProfile)
            {
                if (result.Manufacturer == "LAS" || result.Manufacturer == "EYE")
                {
                    if (compactValues.Contains((field.Storage, field.Description)))
                    {
                        field.Index += 1;
                    }
                }
                else
                {
                    field.Index += 1;
                }
            }

            // With an anchor for this storage, entries with positive Index and an offset are
            // placed Count*Index units from it; all others simply take the anchor.
            if (timeStamps.TryGetValue(field.Storage, out DateTime ts))
            {
                if (field.Index > 0 && field.Offset != null)
                {
                    var ts_local = ts;
                    bool last_day = false;
                    // Month steps keep month-end anchors at month end: 2024-02-29 with Count -1
                    // and Index 1 gives 2024-01-29 from AddMonths, then plus 2 days gives
                    // 2024-01-31.
                    if (ts_local.Day == DateTime.DaysInMonth(ts_local.Year, ts_local.Month))
                    {
                        last_day = true;
                    }

                    switch (field.Offset.Spacing)
                    {
                        case TimeSpacing.Days:
                            field.TimeStamp = ts_local.AddDays(field.Offset.Count * field.Index);
                            break;
                        case TimeSpacing.Hours:
                            field.TimeStamp = ts_local.AddHours(field.Offset.Count * field.Index);
                            break;
                        case TimeSpacing.Minutes:
                            field.TimeStamp = ts_local.AddMinutes(field.Offset.Count * field.Index);
                            break;
                        case TimeSpacing.Months:
                            field.TimeStamp = ts_local.AddMonths(field.Offset.Count * field.Index);
                            if (last_day)
                            {
                                field.TimeStamp = field.TimeStamp.Value.AddDays(DateTime.DaysInMonth(field.TimeStamp.Value.Year, field.TimeStamp.Value.Month) - field.TimeStamp.Value.Day);
                            }
                            break;
                        case TimeSpacing.Seconds:
                            field.TimeStamp = ts_local.AddSeconds(field.Offset.Count * field.Index);
                            break;
                        case TimeSpacing.HalfMonth:
                            // Half-month grid of the 1st and 15th: anchor after the 1st with Count
                            // 1 gives the 1st of the anchor month plus Index/2 months (integer
                            // division, Index 3 gives +1), other counts the 1st of that month;
                            // anchor on the 1st with Count 1 gives the 15th, other counts the 15th
                            // minus Index/2 months.
                            if (ts_local.Day > 1)
                            {
                                if (field.Offset.Count == 1)
                                {
                                    field.TimeStamp = new DateTime(ts_local.Year, ts_local.Month, 1).AddMonths(field.Index / 2);
                                }
                                else
                                {
                                    field.TimeStamp = new DateTime(ts_local.Year, ts_local.Month, 1);
                                }
                            }
                            else
                            {
                                if (field.Offset.Count == 1)
                                {
                                    field.TimeStamp = new DateTime(ts_local.Year, ts_local.Month, 15);
                                }
                                else
                                {
                                    field.TimeStamp = new DateTime(ts_local.Year, ts_local.Month, 15).AddMonths(-field.Index / 2);
                                }
                            }
                            break;
                    }
                }
                else
                {
                    // Replaces any timestamp the field already had with the storage anchor.
                    field.TimeStamp = ts;
                }
            }
            else if (field.Offset != null)
            {
                // No anchor for this storage but an offset: take one Count step from the previous
                // storage's anchor, ignoring Index, e.g. storage 2 at 2024-02-29 with offset -1
                // month gives 2024-01-29, with no month-end snapping.
                if (timeStamps.TryGetValue(field.Storage - 1, out DateTime ts_prev))
                {
                    switch (field.Offset.Spacing)
                    {
                        case TimeSpacing.Days:
                            field.TimeStamp = ts_prev.AddDays(field.Offset.Count);
                            break;
                        case TimeSpacing.Hours:
                            field.TimeStamp = ts_prev.AddHours(field.Offset.Count);
                            break;
                        case TimeSpacing.Minutes:
                            field.TimeStamp = ts_prev.AddMinutes(field.Offset.Count);
                            break;
                        case TimeSpacing.Months:
                            field.TimeStamp = ts_prev.AddMonths(field.Offset.Count);
                            break;
                        case TimeSpacing.Seconds:
                            field.TimeStamp = ts_prev.AddSeconds(field.Offset.Count);
                            break;
                        case TimeSpacing.HalfMonth:
                            // Same 1st/15th grid as above, one step only: after the 1st gives the
                            // 1st of the next month (Count 1) or of the same month; on the 1st
                            // gives the 15th of the same month (Count 1) or of the previous month.
                            if (ts_prev.Day > 1)
                            {
                                if (field.Offset.Count == 1)
                                {
                                    field.TimeStamp = new DateTime(ts_prev.Year, ts_prev.Month, 1).AddMonths(1);
                                }
                                else
                                {
                                    field.TimeStamp = new DateTime(ts_prev.Year, ts_prev.Month, 1);
                                }
                            }
                            else
                            {
                                if (field.Offset.Count == 1)
                                {
                                    field.TimeStamp = new DateTime(ts_prev.Year, ts_prev.Month, 15);
                                }
                                else
                                {
                                    field.TimeStamp = new DateTime(ts_prev.Year, ts_prev.Month, 15).AddMonths(-1);
                                }
                            }
                            break;
                    }
                }
            }

            // Delta extensions are resolved against lastValues and then removed, so the value is
            // no longer marked as a delta; Decrements and plain SignedDifference add (base 100,
            // value -5 gives 95), Increments and inverted SignedDifference subtract (base 100,
            // value 5 gives 95).
            if (field.HasExtension(ValueExtension.Decrements))
            {
                if (field is Field<decimal> f)
                {
                    f.Value += lastValues.GetValueOrDefault((f.Storage, f.Description), 0);
                    f.RemoveExtension(ValueExtension.Decrements);
                }
            }
            if (field.HasExtension(ValueExtension.SignedDifference))
            {
                if (field is Field<decimal> f)
                {
                    if (field.HasExtension(ValueExtension.VendorSpecific_AddInvertedValue))
                    {
                        f.Value = lastValues.GetValueOrDefault((f.Storage, f.Description), 0) - f.Value;
                    }
                    else
                    {
                        f.Value += lastValues.GetValueOrDefault((f.Storage, f.Description), 0);
                    }
                    f.RemoveExtension(ValueExtension.SignedDifference);
                }
            }
            if (field.HasExtension(ValueExtension.Increments))
            {
                if (field is Field<decimal> f)
                {
                    f.Value = lastValues.GetValueOrDefault((f.Storage, f.Description), 0) - f.Value;
                    f.RemoveExtension(ValueExtension.Increments);
                }
            }

            // update last value
            if (field is Field<decimal> fd)
            {
                // Every decimal field, delta or not, becomes the base for the next field with the
                // same key, so a chain of deltas accumulates in frame order.
                lastValues[(fd.Storage, fd.Description)] = fd.Value;
            }
            else if (field is Field fdt)
            {
                // Date fields met in this pass refresh their storage anchor for the fields after
                // them.
                var ts_local = TSfromField(fdt.Value, timezone);
                if (ts_local.HasValue)
                {
                    if (fdt.Function == FieldFunction.Instantaneous)
                    {
                        timeStamps[fdt.Storage] = ts_local.Value;
                    }
                }
            }

            if (field.HasExtension(ValueExtension.CompactProfileWithRegisters))
            {
                // Each entry moves to its own storage, e.g. storage 1 with Index 2 becomes 3; this
                // happens after dating, so the entry was dated from its original storage while
                // DecorateFields sees the new number.
                field.Storage += field.Index;
            }

            // drop time points before 2020 for LGZ meters
            if (result.Manufacturer == "LGZ" && result.Device == 2 && result.Version == 0)
            {
                // Clears early dates on this meter type; DecorateFields skips the same dates when
                // building its map.
                if (field.TimeStamp.HasValue && field.TimeStamp.Value.Year < 2020)
                {
                    field.TimeStamp = null;
                }
            }
        }
    }

    private static IFieldsReplacer? GetReplacer(string manufacturer, int? device, int? version, int? radiodevice, int? radioversion)
    {
        // First match wins, so the specific entries shadow the generic device-code fallbacks at
        // the end: EBZ device 0x02 gets EBZFieldsReplacer, while a manufacturer with no earlier
        // match and device 0x02 gets OMSBreakerFieldsReplacer; KAM gets a replacer for every
        // device, and ZRI is chosen by radio version, not meter version.
        return manufacturer switch
        {
            "LAS" when device is 0x32 && version is 0x0B => new LASRepeaterFieldsReplacer(),
            "LAS" when device is 0x32 && version is 0x0A => new LASRepeaterFieldsReplacer(),
            "LAS" when device is 0x2B && version is 0x01 => new LASSensorFieldsReplacer(),
            "LAS" when device is 0x2A && version is 0x03 => new LASSensorFieldsReplacer(),
            "LAS" when device is 0x1D && version is 0x07 => new LASWindowSensorFieldsReplacer(),
            "LAS" when device is 0x1E && version is 0x07 => new LASLeakSensorFieldsReplacer(),
            "LAS" when device is 0x1E && version is 0x08 => new LASLeakSensorFieldsReplacer(),
            "LAS" when device is 0x1E && version is 0x0B => new LASLeakSensorFieldsReplacer(),
            "LAS" when device is 0x1E && version is 0x32 => new LASLeakSensorFieldsReplacer(),
            "SET" when device is 0x07 && version is 0x00 => new SETInvalidHandler(),
            "EFE" when device is 0x08 => new EFEHCAFieldsReplacer(),
            "EYE" when device is 0x1B => new EYEFieldsReplacer(),
            "EBZ" when device is 0x02 => new EBZFieldsReplacer(),
            "ZRI" when device is 0x06 && radioversion is 24 => new ZRIBugFieldReplacer(),
            "ZRI" when device is 0x07 && radioversion is 24 => new ZRIBugFieldReplacer(),
            "ABB" when device is 0x02 && version is 0x20 => new ABBFieldsReplacer(),
            "KAM" => new KAMFieldsReplacer(),
            _ when device is 0x03 || device is 0x21 => new OMSValveFieldsReplacer(),
            _ when device is 0x02 || device is 0x20 => new OMSBreakerFieldsReplacer(),
            _ => null,
        };
    }

    private static IFieldsHandler? GetHandler(string manufacturer)
    {
        // KAM and KAW share one handler type; any other manufacturer gets null and relies on
        // default flagging.
        return manufacturer switch
        {
            "KAM" => new KAMFieldsHandler(),
            "KAW" => new KAMFieldsHandler(),
            "SON" => new SONFieldsHandler(),
            _ => null,
        };
    }
}
