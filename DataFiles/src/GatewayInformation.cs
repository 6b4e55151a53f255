/*
 * Plain mutable holder for gateway identity values; StatusData cannot be replaced, but its
 * key-value entries remain editable.
 */
namespace DataFiles;

public class GatewayInformation
{
    public string? Description { get; set; }

    public string? Tag { get; set; }

    public string? FirmwareVersion { get; set; }

    public string? IP { get; set; }

    public string? IMEI { get; set; }

    public string? ICCID { get; set; }

    public string? IMSI { get; set; }

    public Dictionary<string, string> StatusData { get; } = new();
}
