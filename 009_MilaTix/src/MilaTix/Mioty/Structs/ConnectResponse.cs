using MessagePack;
using System;
using System.Diagnostics.CodeAnalysis;

namespace MilaTix.Mioty.Structs
{
  [MessagePackObject]
  public record ConnectResponse : IMPCommand
  {
    /// <summary>
    /// "conRsp" must match the string CommandFromString maps to ConnectResponse.
    /// </summary>
    [Key("command")]
    public string Command => "conRsp";

    [Key("opId")]
    public long OperationId { get; init; }

    [Key("opAck")]
    public bool OperationAcknowledge { get; init; }

    [Key("snResume")]
    public bool ResumeSession { get; init; }

    [Key("snMacUuid")]
    public Guid SessionMACGuid { get; init; }
  }
}
