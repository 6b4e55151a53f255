/*
 * Reads the current worksheet of an Excel workbook through ExcelDataReader into MeterKey records
 * tagged with the constructor's manufacturer, after checking a fixed two-caption header row.
 */
using ExcelDataReader;

namespace KeyFiles;

public class XlsKeysReader : IKeyFileReader
{
	private readonly string _manufacturer;
	private readonly List<MeterKey> _keys = [];

	public IReadOnlyList<MeterKey> Keys => _keys;

	public bool Encrypted => false;

	public bool Decrypt(string password)
	{
		throw new NotImplementedException();
	}

	public XlsKeysReader(string manufacturer)
	{
		_manufacturer = manufacturer;
	}

	public void ReadStream(Stream input)
	{
		using var reader = ExcelReaderFactory.CreateReader(input);

		// Rows whose second and third cells are both empty are skipped; the first other row must
		// be the header, and running out of rows throws.
		do
		{
			if (!reader.Read())
				throw new BadKeyFileException("No header row");
		}
		while (reader.IsDBNull(1) && reader.IsDBNull(2));

		// Columns are zero-based, so the captions are expected in the second and third columns and
		// must match exactly.
		var col1 = reader.GetString(1);
		var col2 = reader.GetString(2);

		if (col1 != "Serial number")
			throw new BadKeyFileException("Bad data in first column: " + col1);
		if (col2 != "Encryption key")
			throw new BadKeyFileException("Bad data in second column: " + col2);

		while (reader.Read())
		{
			// Data rows missing either cell are skipped rather than rejected.
			if (reader.IsDBNull(1) || reader.IsDBNull(2))
				continue;
			// The cell may hold a number rather than text, so it is read as a value.
			var sno = int.Parse(Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture)!, System.Globalization.CultureInfo.InvariantCulture);
			var key = reader.GetString(2);

			var k = new MeterKey
			{
				Serial = sno,
				HexKey = key,
				Manufacturer = _manufacturer,
			};
			_keys.Add(k);
		}
	}
}
