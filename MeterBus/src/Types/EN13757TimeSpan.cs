/*
 * A time span given as a count of spacing units, where two spans are equal only when both spacing
 * and count match.
 */
using System;
using System.Collections.Generic;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.Types;

public class EN13757TimeSpan : IEquatable<EN13757TimeSpan>, IPayloadTimeSpan
{
  public TimeSpacing Spacing { get; set; }
  public int Count { get; set; }

  /// <summary>
  /// Any object that is not an EN13757TimeSpan becomes null and compares unequal.
  /// </summary>
  public override bool Equals(object obj) => Equals(obj as EN13757TimeSpan);

  public bool Equals(EN13757TimeSpan other) =>
    other is not null && Spacing == other.Spacing && Count == other.Count;

  public override int GetHashCode() => HashCode.Combine(Spacing, Count);

  /// <summary>
  /// The default comparer treats two nulls as equal and one null as unequal.
  /// </summary>
  public static bool operator ==(EN13757TimeSpan left, EN13757TimeSpan right) =>
    EqualityComparer<EN13757TimeSpan>.Default.Equals(left, right);

  public static bool operator !=(EN13757TimeSpan left, EN13757TimeSpan right) => !(left == right);
}
