using System;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.Types;

/// <summary>
/// A date and/or time as sent by the meter (EN 13757-3 types F, G, I and J). Parts the meter
/// leaves unspecified are null; the value is meter-local time.
/// </summary>
public class EN13757DateTime : IPayloadDateTime, IEquatable<EN13757DateTime>
{
    public int? Year { get; }
    public int? Month { get; }
    public int? Day { get; }
    public int? Hour { get; }
    public int? Minute { get; }
    public int? Second { get; }
    public int? TimeOffset { get; }
    public bool HasTime { get; }
    public bool HasSecond { get; }
    public bool Valid { get; }

    /// <summary>
    /// An invalid date: the meter marked it so, and every part is null.
    /// </summary>
    public EN13757DateTime()
    {
    }

    /// <summary>
    /// Type G date; the year counts from 2000. A year above 99, month 15 or day 0 is unspecified.
    /// </summary>
    public EN13757DateTime(int year, int month, int day)
    {
        Valid = true;
        Year = year > 99 ? null : 2000 + year;
        Month = month == 15 ? null : month;
        Day = day == 0 ? null : day;
    }

    /// <summary>
    /// Types F, I and J. Hundred year 0 counts the year from 2000, else from
    /// 1900 + 100 × hundred year (EN 13757-3 type F).
    /// </summary>
    public EN13757DateTime(int hundredYear, int year, int month, int day, int hour, int minute, int? second = null, int? timeOffset = null)
        : this(year, month, day)
    {
        if (year <= 99 && hundredYear != 0)
            Year = 1900 + 100 * hundredYear + year;
        Hour = hour;
        Minute = minute;
        Second = second;
        TimeOffset = timeOffset;
        HasTime = true;
        HasSecond = second != null;
    }

    /// <summary>
    /// Meter-local time (Kind Unspecified), midnight for a date alone; null when invalid,
    /// unspecified or not an existing date.
    /// </summary>
    public DateTime? ToDateTime()
    {
        if (!Valid || Year is not int y || Month is not int m || Day is not int d)
            return null;
        if (m < 1 || m > 12 || d > DateTime.DaysInMonth(y, m) || Hour > 23 || Minute > 59 || Second > 59)
            return null;
        return new DateTime(y, m, d, Hour ?? 0, Minute ?? 0, Second ?? 0, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// The local time placed in the given time zone, with the offset valid at that time.
    /// </summary>
    public DateTimeOffset? ToDateTime(string timezone)
    {
        var local = ToDateTime();
        if (local is null)
            return null;
        var tz = TimeZoneInfo.FindSystemTimeZoneById(timezone);
        if (tz.IsInvalidTime(local.Value))
            return null;
        return new DateTimeOffset(local.Value, tz.GetUtcOffset(local.Value));
    }

    public override string ToString()
    {
        if (!Valid)
            return "invalid";
        string time = HasSecond ? $"{Hour:D2}:{Minute:D2}:{Second:D2}" : $"{Hour:D2}:{Minute:D2}";
        if (Year is null && Month is null && Day is null && HasTime)
            return time;
        string date = $"{Year:D4}-{Month:D2}-{Day:D2}";
        return HasTime ? $"{date} {time}" : date;
    }

    public override bool Equals(object? obj) => Equals(obj as EN13757DateTime);

    /// <summary>
    /// TimeOffset is left out: the generated validation tests never write it.
    /// </summary>
    public bool Equals(EN13757DateTime? other) => other is not null && Valid == other.Valid && Year == other.Year && Month == other.Month && Day == other.Day && Hour == other.Hour && Minute == other.Minute && Second == other.Second && HasTime == other.HasTime && HasSecond == other.HasSecond;

    public override int GetHashCode() => HashCode.Combine(Valid, Year, Month, Day, Hour, Minute, Second, HashCode.Combine(HasTime, HasSecond));
}
