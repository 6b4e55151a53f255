/*
 * Reads semicolon-separated lines into MeterKey records whose manufacturer is fixed to "IST".
 * ParseAddress takes the serial from each line's first field. Every following field becomes a key
 * with hyphens removed, so one line can add several keys to Keys.
 */
using System.Text.RegularExpressions;

namespace KeyFiles;

public class IstFileReader : IKeyFileReader
{
	private readonly string _manufacturer;
	private readonly char[] _seperator;

	public IReadOnlyList<MeterKey> Keys => _keys;

	public bool Encrypted => false;

	private readonly List<MeterKey> _keys = [];

	public IstFileReader()
	{
		_manufacturer = "IST";
		_seperator = [';'];
	}

	public bool Decrypt(string password)
	{
		return true;
	}

	public void ReadStream(Stream input)
	{
		using var sr = new StreamReader(input);

		string? line = sr.ReadLine();

		while (line is not null)
		{
			string[] ops = line.Split(_seperator);
			int serial = ParseAddress(ops[0]);

			foreach (var key in ops.Skip(1))
			{
				var k = new MeterKey
				{
					Manufacturer = _manufacturer,
					Serial = serial,
					HexKey = key.Replace("-", "", StringComparison.InvariantCulture),
				};
				_keys.Add(k);
			}

			line = sr.ReadLine();
		}
	}

	private static int ParseAddress(string v)
	{
		// Five leading digits are ignored and the last eight form the serial, so "0000112345678"
		// gives 12345678; any other shape, a blank line included, throws.
		var rex = new Regex("^[0-9]{5}(?<serial>[0-9]{8})$");
		int serial;
		if (rex.IsMatch(v))
		{
			// full address
			serial = int.Parse(rex.Match(v).Groups["serial"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
		}
		else
		{
			throw new NotImplementedException($"Unsupported address in CSV keyfile");
		}

		return serial;
	}
}
