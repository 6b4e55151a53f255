/*
 * Rewrites a meter frame in place, replacing some manufacturer-specific and ambiguous fields with
 * renamed or rescaled ones while keeping every other field in its original order. HandleFrame
 * first snapshots the fields. It then looks up the instantaneous Volume field on sub-unit 0,
 * tariff 0 to derive a scale factor. Finally it empties the frame and re-adds each field, either
 * converted or as is. FieldClone makes type-dependent copies that carry a new description.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System.Linq;

namespace BasicAnalytics.ManufacturerHandlers;

// Added as fields requested it
internal sealed class KAMFieldsReplacer
	: IFieldsReplacer
{
	public void HandleFrame(Frame frame)
	{
		var temperatureMultiplier = 100;
		// ToList materialises the fields before frame.Clear, so the loop below still has them to
		// re-add.
		var oldFields = frame.Fields.ToList();
		var volume = oldFields.Find(
			f => f.Description == "Volume" && f.SubUnit == 0 && f.Tariff == 0 && f.Function == FieldFunction.Instantaneous)
			as Field<decimal>;

		// The multiplication binds before ??, so a missing volume gives 1 rather than 100; a
		// volume multiplier of 0.01 gives 100 × 0.01 = 1.
		var volumeMultiplier = (decimal)temperatureMultiplier * volume?.Multiplier ?? 1m;

		frame.Clear();
		foreach (var field in oldFields)
		{
			// Cases are tried in order and the first match wins; a field whose guard fails,
			// including every volume-based case when no volume field exists, falls to default and
			// is kept unchanged.
			switch (field.Description)
			{
				// The raw count is scaled here, e.g. 250 × factor 1 = 250 m3*˚C, so the new field
				// carries multiplier 1.
				case "Manufacturer specific VIF: 0x07" when field.SubUnit == 0 && field is Field<uint> field1 && volume != null:
					frame.Add(new Field<decimal>(
						(field1.Value * volumeMultiplier),
						"Flow volume temperature product sum",
						"m3*˚C",
						subUnit: 0,
						field.Storage,
						index: 0,
						tariff: 0,
						function: field.Function,
						multiplier: 1
						));
					break;

				// Two cases share this description and are told apart by the temperature
				// extension; a field carrying both is treated as flow.
				case "Units for H.C.A." when field.SubUnit == 0 && field is Field<int> field2 && field.HasExtension(ValueExtension.FlowTemperatureSigned) && volume != null:
					frame.Add(new Field<decimal>(
						(field2.Value * volumeMultiplier),
						"Flow volume temperature product sum",
						"m3*˚C",
						subUnit: 0,
						field.Storage,
						index: 0,
						tariff: 0,
						function: field.Function,
						multiplier: 1
						));
					break;

				case "Manufacturer specific VIF: 0x08" when field.SubUnit == 0 && field is Field<uint> field3 && volume != null:
					frame.Add(new Field<decimal>(
						(field3.Value * volumeMultiplier),
						"Return volume temperature product sum",
						"m3*˚C",
						subUnit: 0,
						field.Storage,
						index: 0,
						tariff: 0,
						function: field.Function,
						multiplier: 1
						));
					break;

				case "Units for H.C.A." when field.SubUnit == 0 && field is Field<int> field4 && field.HasExtension(ValueExtension.ReturnTemperatureSigned) && volume != null:
					frame.Add(new Field<decimal>(
						(field4.Value * volumeMultiplier),
						"Return volume temperature product sum",
						"m3*˚C",
						subUnit: 0,
						field.Storage,
						index: 0,
						tariff: 0,
						function: field.Function,
						multiplier: 1
						));
					break;

				case "Manufacturer specific VIF: 0x16" when field.SubUnit == 0:
					frame.Add(FieldClone(field, "Module type / config number"));
					break;

				case "Manufacturer specific VIF: 0x1C" when field.SubUnit == 0:
					frame.Add(FieldClone(field, "Acoustic noise last day value"));
					break;

				case "Manufacturer specific VIF: 0x1B" when field.SubUnit == 0:
					frame.Add(FieldClone(field, "Acoustic noise"));
					break;

				// Keeps the value and unit but resets index and tariff to 0 and the multiplier to
				// 1.
				case "Energy" when field.SubUnit == 0 && field is Field<decimal> field5 && field.HasExtension(ValueExtension.EnergyBackwardAccumulation):
					frame.Add(new Field<decimal>(
						field5.Value,
						"Energy (backward flow only accumulation)",
						field.Unit,
						subUnit: 0,
						storage: field.Storage,
						index: 0,
						tariff: 0,
						function: field.Function,
						multiplier: 1
						));
					break;

				default:
					frame.Add(field);
					break;
			}
		}
	}

	/// <summary>
	/// Field types not listed here are returned as the same instance with their original
	/// description.
	/// </summary>
	private static IField FieldClone(IField field, string description = null) => field switch
	{
		Field<decimal> typedFied => typedFied.FieldClone(description),
		Field<byte> typedFied => typedFied.FieldClone(description),
		Field<uint> typedFied => typedFied.FieldClone(description),
		Field<ulong> typedFied => typedFied.FieldClone(description),
		Field<ushort> typedFied => typedFied.FieldClone(description),
		Field<sbyte> typedFied => typedFied.FieldClone(description),
		Field<int> typedFied => typedFied.FieldClone(description),
		Field<long> typedFied => typedFied.FieldClone(description),
		Field<short> typedFied => typedFied.FieldClone(description),

		_ => field,
	};
}
