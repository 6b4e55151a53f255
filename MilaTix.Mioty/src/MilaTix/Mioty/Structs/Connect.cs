/*
 * Holds the MessagePack body of a PLMLI connect message, written as a map under the short string
 * keys below.
 */
using MessagePack;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MilaTix.Mioty.Structs
{
  [MessagePackObject]
  public record Connect : IMPCommand
  {
    /// <summary>
    /// Parse reads this key's string value to pick the body type, so "con" selects Connect.
    /// </summary>
    [Key("command")]
    public string Command => "con";

    [Key("opId")]
    public required long OperationId { get; init; }

    [Key("version")]
    public required string ProtocolVersion { get; init; }

    [Key("swVersion")]
    public string SoftwareVersion { get; set; }

    [Key("snPhyUuid")]
    public IReadOnlyList<byte> SessionUuid { get; set; }

    [Key("snPhyOpId")]
    public long? SessionPhyOperationId { get; set; }

    [Key("snMacOpId")]
    public long? SessionMacOperationId { get; set; }
  }
}
