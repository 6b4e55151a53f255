using CsvHelper.Configuration;

namespace EN13757SnifferWindows.Models;

/// <summary>
/// Columns of the meter list. Header names match in any case; Notes and the radio address may be
/// left out.
/// </summary>
internal sealed class MeterMap : ClassMap<Meter>
{
    public MeterMap()
    {
        // Three letters in either case; the loader upper-cases the code afterwards.
        Map(m => m.Manufacturer).Name("Manufacturer")
            .Validate(args => args.Field.Length == 3 && args.Field.All(char.IsAsciiLetter));
        Map(m => m.Serial).Name("Serial");
        Map(m => m.Notes).Name("Notes").Optional();
        Map(m => m.RadioManufacturer).Name("RadioManufacturer").Optional();
        Map(m => m.RadioSerial).Name("RadioSerial").Optional();
    }
}
