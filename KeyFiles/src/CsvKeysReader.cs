/*
 * Turns delimited text lines into MeterKey records appended to Keys, which keeps growing across
 * ReadStream calls. A first line containing ADDRESS, SERIAL or IDENTIFICATIONNUMBER is read as a
 * header that maps column positions. Otherwise it is data, with the address in column 0 and keys
 * from column 1. ParseAddress yields the serial and sometimes a manufacturer; a manufacturer
 * column overrides it, and the constructor's manufacturer fills it when still null.
 */
using System.Text.RegularExpressions;

namespace KeyFiles;

public partial class CsvKeysReader : IKeyFileReader
{
	private readonly string? _manufacturer;
	private readonly char[] _seperator;

	public CsvKeysReader(string? manufacturer = null, char seperator = ';') : this([seperator], manufacturer)
	{

	}

	public CsvKeysReader(char[] seperators, string? manufacturer = null)
	{
		_manufacturer = manufacturer;
		_seperator = seperators;
	}

	private readonly List<MeterKey> _keys = [];

	public IReadOnlyList<MeterKey> Keys => _keys;

	public bool Encrypted => false;

	public bool Decrypt(string password)
	{
		return true;
	}

	public void ReadStream(Stream input)
	{
		using var sr = new StreamReader(input);

		int lineno = 0;
		string? line = sr.ReadLine();

		// Defaults for headerless input; -1 marks an absent optional column.
		int ad_col = 0;
		int mfr_col = -1;
		int med_col = -1;
		int versioncol = -1;

		int key_col = 1;

		// Headerless lines yield one key per field from key_col on; with a header only the key_col
		// field is used.
		bool single = true;

		// The first line is read before the loop so it can be checked as a header; an empty stream
		// leaves it null and reads as no keys.
		var linetoupper = line?.ToUpperInvariant() ?? string.Empty;
		int col = 0;
		// This is a substring match, so a caption like SERIALNUMBER makes the line a header even
		// though no case below maps it, leaving ad_col at 0.
		if (CsvHeaderColumnRegex().IsMatch(linetoupper))
		{
			var items = linetoupper.Split(_seperator);
			for (int c = 0; c < items.Length; col++, c++)
			{
				switch (items[c])
				{
					case "ADDRESS":
					case "ADDR":
					case "ADR":
					case "SER":
					case "SERIAL":
					case "IDENTIFICATIONNUMBER":
						ad_col = col;
						break;
					case "KEY":
					case "HEXKEY":
						key_col = col;
						break;
					case "MFR":
					case "MANUFACTURER":
						mfr_col = col;
						break;
					case "TYPE":
					case "MED":
					case "MEDIUM":
					case "DEV":
					case "DEVICE":
					case "DEVICE TYPE":
						med_col = col;
						break;
					case "VERSION":
					case "VER":
					case "GEN":
					case "GENERATION":
						versioncol = col;
						break;
				}
			}
			// The header is consumed here, so lineno counts only the lines after it.
			line = sr.ReadLine();
			single = false;
		}

		while (line is not null)
		{
			lineno++;
			// Skipped lines still advance lineno.
			if (string.IsNullOrWhiteSpace(line) || line.StartsWith("Geraete-Funkadresse;", StringComparison.InvariantCulture))
			{
				line = sr.ReadLine();
				continue;
			}

			var ops = line.Split(_seperator);
			var (manufacturer, serial, version, device) = ParseAddress(ops[ad_col], lineno);

			if (mfr_col >= 0)
				manufacturer = ops[mfr_col];
			if (versioncol >= 0)
				version = int.Parse(ops[versioncol].Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture);
			if (med_col >= 0)
				device = int.Parse(ops[med_col].Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture);

			if (manufacturer == null)
				manufacturer = _manufacturer;
			// The manufacturer must be two uppercase letters then one letter of either case;
			// column values are not trimmed, so padding fails here.
			if (manufacturer is null || !ManucaturerRegex().IsMatch(manufacturer))
				throw new KeyFileReadException("Missing manufacturer for key", lineno);

			var rest = ops.Skip(key_col);
			if (!single)
				rest = rest.Take(1);
			foreach (var key in rest)
			{
				var k = new MeterKey
				{
					Manufacturer = manufacturer,
					Serial = serial,
					Version = version,
					Device = device,
					HexKey = key,
				};

				_keys.Add(k);
			}

			line = sr.ReadLine();
		}
	}

	/// <summary>
	/// Accepts a bare serial of one to eight digits, or a value like "12345678ABCDXYZ" giving
	/// serial 12345678 and manufacturer "XYZ" with the four hex characters ignored; other input
	/// throws. Version and device are never set here.
	/// </summary>
	private static (string? manufactor, int serial, int? version, int? device) ParseAddress(string? v, int lineno)
	{
		string? manufacturer = null;
		int? version = null;
		int? device = null;
		int serial;

		if (SerialRegex().IsMatch(v!))
		{
			// simple serial
			serial = int.Parse(v!, System.Globalization.CultureInfo.CurrentCulture);
		}
		else if (AddressRegextWithMfr().IsMatch(v!))
		{
			// full address
			var m = AddressRegextWithMfr().Match(v!);
			serial = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.CurrentCulture);
			manufacturer = m.Groups[2].Value;
		}
		else
		{
			throw new KeyFileReadException($"Unsupported address/serial format in CSV keyfile", lineno);
		}

		return (manufacturer, serial, version, device);
	}

	[GeneratedRegex("^[0-9]{1,8}$")]
	private static partial Regex SerialRegex();
	[GeneratedRegex("^([0-9]{8})[0-9a-fA-F]{4}([A-Z]{3})$")]
	private static partial Regex AddressRegextWithMfr();
	[GeneratedRegex("ADDRESS|SERIAL|IDENTIFICATIONNUMBER", RegexOptions.Multiline)]
	private static partial Regex CsvHeaderColumnRegex();
	[GeneratedRegex("^[A-Z]{2}[a-zA-Z]$")]
	private static partial Regex ManucaturerRegex();
}
