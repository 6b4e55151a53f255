/*
 * Rescales the flow and return volume-temperature product fields of a frame and keeps all other
 * fields in order. Unlike KAMFieldsReplacer, HandleFrame leaves the frame untouched when there is
 * no instantaneous Volume field on sub-unit 0, tariff 0. Every converting case can therefore rely
 * on the factor being present.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System.Linq;

namespace BasicAnalytics.ManufacturerHandlers;

// Added as fields requested it
internal sealed class KAMflowIQFieldsReplacer
	: IFieldsReplacer
{
	public void HandleFrame(Frame frame)
	{
		var oldFields = frame.Fields.ToList();
		var volume = oldFields.Find(
			f => f.Description == "Volume" && f.SubUnit == 0 && f.Tariff == 0 && f.Function == FieldFunction.Instantaneous)
			as Field<decimal>;

		// Returning before Clear leaves the original fields in place.
		if (volume == null)
		{
			return;
		}

		// A volume multiplier of 0.001 gives 100 × 0.001 = 0.1, so a raw value of 4200 becomes 420
		// m3*˚C.
		var volumeMultiplier = new decimal(100) * volume.Multiplier;

		frame.Clear();
		foreach (var field in oldFields)
		{
			// A field whose guard fails, such as a Units for H.C.A. field with neither temperature
			// extension, goes to default unchanged.
			switch (field.Description)
			{
				case "Manufacturer specific VIF: 0x07" when field.SubUnit == 0 && field is Field<uint> field1:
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

				case "Units for H.C.A." when field.SubUnit == 0 && field is Field<int> field2 && field.HasExtension(ValueExtension.FlowTemperatureSigned):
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

				case "Manufacturer specific VIF: 0x08" when field.SubUnit == 0 && field is Field<uint> field3:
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

				case "Units for H.C.A." when field.SubUnit == 0 && field is Field<int> field4 && field.HasExtension(ValueExtension.ReturnTemperatureSigned):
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

				default:
					frame.Add(field);
					break;
			}
		}
	}

}
