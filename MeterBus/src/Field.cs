/*
 * Holds one decoded meter value together with its description, unit, storage, tariff, function and
 * value extensions, and gives it text forms, cloning and value equality. Extensions are kept in a
 * sorted set, so input order and duplicates make no difference. Equality compares the extensions
 * as sets and compares array values element by element. FieldClone goes through the int-function
 * constructor, fills each omitted argument from this field, and then copies the timestamp and
 * flags.
 */
namespace MeterBus;

using MeterBus.Types;
using MilaTix.PayloadPluginBase.DataTypes;
using DataConverters;
using System.Globalization;
using System.Linq;

public class Field<TValue> : IField, IEquatable<Field<TValue>>
{
	/// <summary>
	/// A sorted set enumerates in a fixed order, so GetHashCode gives equal hashes for equal sets
	/// whatever order the caller passed.
	/// </summary>
	private readonly SortedSet<ValueExtension> _extensions;
	private readonly bool _isbitfield;
	/// <summary>
	/// IsCompactProfile is true as soon as any one of these three extensions is present.
	/// </summary>
	private static readonly ValueExtension[] compactExtensions = [ValueExtension.CompactProfile, ValueExtension.CompactProfileInverse, ValueExtension.CompactProfileWithRegisters];

	public TValue Value { get; set; }
	public string Description { get; }
	public string Unit { get; }
	public int SubUnit { get; }
	public long Storage { get; set; }
	public int Index { get; set; }
	public decimal Multiplier { get; set; } = 1m;
	public int Tariff { get; }
	public FieldFunction Function { get; }
	public bool HasExtension(ValueExtension ext) => _extensions.Contains(ext);
	public void RemoveExtension(ValueExtension ext) => _extensions.Remove(ext);
	public IReadOnlyCollection<ValueExtension> ValueExtensions => _extensions;
	/// <summary>
	/// TextRepresentation wins over the value when set; a byte array goes through Encode16; a null
	/// value yields an empty string.
	/// </summary>
	public string ValueString => this switch { { TextRepresentation: var representation } when representation is not null => representation, { Value: byte[] arr } => arr.Encode16(), _ => Value?.ToString() ?? "", };
	/// <summary>
	/// As ValueString, but formattable values use the invariant culture.
	/// </summary>
	public string InvariantValueString => this switch { { TextRepresentation: var representation } when representation is not null => representation, { Value: byte[] arr } => arr.Encode16(), { Value: IFormattable f } => f.ToString(null, CultureInfo.InvariantCulture), _ => Value?.ToString() ?? "", };
	/// <summary>
	/// Any function outside these four cases, including unnamed casts from int, prints as "Unknown
	/// value".
	/// </summary>
	public string FunctionString => Function switch { FieldFunction.Instantaneous => "Instantaneous value", FieldFunction.Maximum => "Maximum value", FieldFunction.Minimum => "Minimum value", FieldFunction.ValueDuringErrorState => "Value during error state", _ => "Unknown value" };
	public bool IsCurrentValue { get; set; }
	public bool IsDueDate { get; set; }
	public DateTime? TimeStamp { get; set; }
	public object ValueObject => Value;
	public IPayloadTimeSpan Offset { get; set; }
	public bool IsCompactProfile => _extensions.Intersect(compactExtensions).Any();
	public bool IsBitfield => _isbitfield;
	public string TextRepresentation { get; set; }

	/// <summary>
	/// The int function is cast to FieldFunction without a range check. A null extensions array
	/// gives an empty set.
	/// </summary>
	public Field(TValue value = default, string description = null, string unit = null, int subUnit = 0, long storage = 0, int index = 0, int tariff = 0, int function = 0, decimal multiplier = 1, ValueExtension[] extensions = null, EN13757TimeSpan offset = null, bool bitfield = false)
	{
		Value = value;
		Description = description;
		Unit = unit;
		SubUnit = subUnit;
		Storage = storage;
		Index = index;
		Tariff = tariff;
		Multiplier = multiplier;
		// Copies the array into a new set, so later changes to the caller's array don't reach this
		// field.
		_extensions = extensions is not null ? [.. extensions] : [];
		Function = (FieldFunction)function;
		Offset = offset;
		_isbitfield = bitfield;
	}

	public Field(TValue value, string description, string unit, int subUnit, long storage, int index, int tariff, FieldFunction function, decimal multiplier = 1, ValueExtension[] extensions = null, EN13757TimeSpan offset = null, bool bitfield = false)
		: this(value, description, unit, subUnit, storage, index, tariff, (int)function, multiplier, extensions, offset, bitfield)
	{
	}

	/// <summary>
	/// Passed extensions replace the current set rather than merging with it. An Offset that is not
	/// an EN13757TimeSpan becomes null in the clone. Value is passed as is, so an array value is
	/// shared by both fields. TextRepresentation is not carried over.
	/// </summary>
	public Field<TValue> FieldClone(string description = null, string unit = null, int? subUnit = null, long? storage = null, int? index = null, int? tariff = null, int? function = null, decimal? multiplier = null, ValueExtension[] extensions = null, EN13757TimeSpan offset = null) => new(Value, description ?? Description, unit ?? Unit, subUnit ?? SubUnit, storage ?? Storage, index ?? Index, tariff ?? Tariff, function ?? (int)Function, multiplier ?? Multiplier, extensions ?? [.. _extensions], offset ?? Offset as EN13757TimeSpan, IsBitfield)
	{
		TimeStamp = TimeStamp,
		IsCurrentValue = IsCurrentValue,
		IsDueDate = IsDueDate,
	};

	public override bool Equals(object obj) => Equals(obj as Field<TValue>);
	/// <summary>
	/// Multiplier, TimeStamp, IsCurrentValue, IsDueDate, TextRepresentation and the bitfield flag
	/// are not compared. Value uses structural comparison, so byte[]{1,2} equals a separate
	/// byte[]{1,2}. Offsets count only as EN13757TimeSpan; any other type compares as null.
	/// </summary>
	public bool Equals(Field<TValue> other) => other is not null && System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(Value, other.Value) && Description == other.Description && Unit == other.Unit && SubUnit == other.SubUnit && Storage == other.Storage && Index == other.Index && Tariff == other.Tariff && Offset as EN13757TimeSpan == other.Offset as EN13757TimeSpan && Function == other.Function && _extensions?.SetEquals(other.ValueExtensions) == true;

	public override int GetHashCode()
	{
		var hash = new HashCode();
		// The structural hash keeps equal arrays hashing alike, which matches Equals.
		hash.Add(System.Collections.StructuralComparisons.StructuralEqualityComparer.GetHashCode(Value));
		hash.Add(Description);
		hash.Add(Unit);
		hash.Add(SubUnit);
		hash.Add(Storage);
		hash.Add(Index);
		hash.Add(Tariff);
		hash.Add(Function);
		// Adding the extensions in sorted-set order keeps the hash consistent with the order-free
		// SetEquals check.
		foreach (var extension in _extensions)
			hash.Add(extension);
		hash.Add(Offset as EN13757TimeSpan);
		return hash.ToHashCode();
	}

	/// <summary>
	/// The bracketed extension list appears only when the set is non-empty. The unit is added in
	/// brackets only when it is not blank.
	/// </summary>
	public override string ToString()
		=> _extensions.Count > 0 ? $"Field<{Value?.GetType()}>: '{Description}' = {ValueString}{(string.IsNullOrWhiteSpace(Unit) ? "" : $"[{Unit}]")} ({FunctionString}, {SubUnit}, {Tariff}, {Storage}, [{string.Join(';', _extensions.Select(ve => ve.ToExpandedString()))}])" : $"Field<{Value?.GetType()}>: '{Description}' = {ValueString}{(string.IsNullOrWhiteSpace(Unit) ? "" : $"[{Unit}]")} ({FunctionString}, {SubUnit}, {Tariff}, {Storage})";

	/// <summary>
	/// The default comparer treats two nulls as equal and one null as unequal before calling
	/// Equals(Field).
	/// </summary>
	public static bool operator ==(Field<TValue> field1, Field<TValue> field2) => EqualityComparer<Field<TValue>>.Default.Equals(field1, field2);
	public static bool operator !=(Field<TValue> field1, Field<TValue> field2) => !(field1 == field2);
}
