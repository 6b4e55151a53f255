/*
 * Holds one meter's key and identity fields, plus free-form string metadata kept in a dictionary.
 */
namespace KeyFiles;

public class MeterKey
{
	public string? HexKey { get; set; }
	public string? Manufacturer { get; set; }
	/// <summary>
	/// Serial, Version and Device stay null unless a reader sets them.
	/// </summary>
	public int? Serial { get; set; }
	public int? Version { get; set; }
	public int? Device { get; set; }

	public Dictionary<string, string> MetaData { get; }


	public MeterKey()
	{
		MetaData = [];
	}

	/// <summary>
	/// These named properties are views onto MetaData, keyed by the property name. Reading an
	/// absent entry returns null, and setting MeterNo stores MetaData["MeterNo"], so the value also
	/// appears when MetaData is enumerated.
	/// </summary>
	public string? MeterNo
	{
		get => MetaData.TryGetValue(nameof(MeterNo), out var m) ? m : null;
		set => MetaData[nameof(MeterNo)] = value!;
	}

	public string? MeterName
	{
		get => MetaData.TryGetValue(nameof(MeterName), out var m) ? m : null;
		set => MetaData[nameof(MeterName)] = value!;
	}

	public string? ConsumptionType
	{
		get => MetaData.TryGetValue(nameof(ConsumptionType), out var m) ? m : null;
		set => MetaData[nameof(ConsumptionType)] = value!;
	}
	public string? ConfigNo
	{
		get => MetaData.TryGetValue(nameof(ConfigNo), out var m) ? m : null;
		set => MetaData[nameof(ConfigNo)] = value!;
	}
	public string? ProgramNo
	{
		get => MetaData.TryGetValue(nameof(ProgramNo), out var m) ? m : null;
		set => MetaData[nameof(ProgramNo)] = value!;
	}
	public string? TypeNo
	{
		get => MetaData.TryGetValue(nameof(TypeNo), out var m) ? m : null;
		set => MetaData[nameof(TypeNo)] = value!;
	}
	public string? VendorId
	{
		get => MetaData.TryGetValue(nameof(VendorId), out var m) ? m : null;
		set => MetaData[nameof(VendorId)] = value!;
	}
}
