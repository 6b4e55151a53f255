using System.Numerics;

namespace MeterBus.Types;

/// <summary>
/// Represents a relative DateTime, expressed as an amount of days, 
/// hours, seconds, nanoseconds etc.
/// 
/// An EN13757RelativeOrDateTime has a specific spacing, such as days and a count, given as (count/divisor).
/// It should not be cast to a DateTime as it can contain lots of edge cases that require specific handling.
/// </summary>
public class EN13757RelativeOrDateTime
{
  /// <summary>
  /// The number of steps, e.g. days
  /// </summary>
  public BigInteger count { get; private set; }

  /// <summary>
  /// A value used to create finer granularity steps on the count. the amount of days is given be count/divisor
  /// the divisor adds the additional granularity by splitting into partitions of the 'base' amount - e.g. days.
  /// </summary>
  public int divisor { get; private set; }
}
