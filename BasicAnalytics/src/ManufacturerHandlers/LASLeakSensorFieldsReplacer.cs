/*
 * Renames leak-sensor fields on sub-units 0 and 1 and adds a readable leak status, re-adding every
 * other field unchanged in its original order.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System.Collections.Generic;
using System.Linq;

namespace BasicAnalytics.ManufacturerHandlers;

/// <summary>
/// DIVECE-5909:
/// LAS has encoded Leak Detection as custom VIFs
/// we remap their storages to a more descriptive value
/// </summary>
internal sealed class LASLeakSensorFieldsReplacer
	: IFieldsReplacer
{
	public void HandleFrame(Frame frame)
	{
		var oldFields = frame.Fields.ToList();

		frame.Clear();
		foreach (var field in oldFields)
		{
			switch (field.Description)
			{
				case "Digital input" when field.SubUnit == 0:
					// Only ushort and byte inputs get the status text; fields of other types are
					// kept as they are.
					if (field is Field<ushort> ushortField)
					{
						var newField = ushortField.FieldClone("Leakage detection");
						// Only storage 0 is marked as the current value.
						newField.IsCurrentValue = field.Storage == 0;
						newField.TextRepresentation = StringFromValueLeak(ushortField.Value);
						frame.Add(newField);
					}
					else if (field is Field<byte> byteField)
					{
						var newField = byteField.FieldClone("Leakage detection");
						newField.IsCurrentValue = field.Storage == 0;
						newField.TextRepresentation = StringFromValueLeak(byteField.Value);
						frame.Add(newField);
					}
					else
					{
						frame.Add(field);
					}
					break;

				case "Dimensionless" when field.SubUnit == 0:
					if (field is Field<short> shortField)
					{
						var newField = shortField.FieldClone("Leakage value");
						frame.Add(newField);
					}
					else
					{
						frame.Add(field);
					}
					break;

				// Sub-unit 1 receives the same description as sub-unit 0.
				case "Dimensionless" when field.SubUnit == 1:
					if (field is Field<short> shortField2)
					{
						var newField = shortField2.FieldClone("Leakage value");
						frame.Add(newField);
					}
					else
					{
						frame.Add(field);
					}
					break;

				default:
					frame.Add(field);
					break;
			}
		}
	}

	/// <summary>
	/// Values above 3 are decoded by bit position, e.g. 5 (binary 101) gives "Leak on port 1, 3".
	/// </summary>
	private static string StringFromValueLeak(ulong value)
		=> value switch
		{
			0 => "No leak",
			1 => "Leak on port 1",
			2 => "Leak on port 2",
			3 => "Leak on port 1, 2",
			_ => "Leak on port " + string.Join(", ", Bitsplit(value)),
		};

	/// <summary>
	/// Yields the 1-based positions of set bits, lowest first, shifting until no bits remain; 0
	/// yields nothing.
	/// </summary>
	private static IEnumerable<int> Bitsplit(ulong val)
	{
		int i = 1;
		for (var t = val; t > 0; t >>= 1)
		{
			if ((t & 1) > 0)
			{
				yield return i;
			}

			i++;
		}
	}
}
