/*
 * Maps a connect response to a MessagePack map keyed by string, which Parse deserializes when the
 * "command" value is "conRsp".
 */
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

    /// <summary>
    /// Parse copies this value into the resulting PLMLIObject's OperationId.
    /// </summary>
    [Key("opId")]
    public long OperationId { get; set; }

    [Key("opAck")]
    public bool OperationAcknowledge { get; set; }

    [Key("snResume")]
    public bool ResumeSession { get; set; }

    [Key("snMacUuid")]
    public Guid SessionMACGuid { get; set; }
  }
}
