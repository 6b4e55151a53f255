/*
 * Defines MessagePack map records for command messages that share the IMPCommand contract. Each
 * record carries a "command" name and an "opId" operation id, and each property is written under
 * the string key in its Key attribute. EmptyCommand takes its command name from the caller, while
 * StatusResponse and Downlink return a fixed name. Subpackets holds lists of floats and does not
 * implement IMPCommand.
 */
using MessagePack;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MilaTix.Mioty.Structs
{
	/// <summary>
	/// Carries nothing beyond a command name and an operation id. The name comes from the
	/// positional constructor argument, and OperationId is required, so it must still be set in an
	/// object initializer.
	/// </summary>
	[MessagePackObject(false)]
	public record EmptyCommand(string Command)
	: IMPCommand
	{
		[Key("command")]
		public string Command { get; init; } = Command;

		[Key("opId")]
		public required long OperationId { get; set; }
	}

	[MessagePackObject(false)]
	public record StatusResponse : IMPCommand
	{
		/// <summary>
		/// Getter-only, so every StatusResponse reports "statusRsp" as its command, however it was
		/// built.
		/// </summary>
		[Key("command")]
		public string Command { get => "statusRsp"; }

		[Key("opId")]
		public required long OperationId { get; set; }

		[Key("code")]
		public required int StatusCode { get; set; }

		[Key("message")]
		public required string Message { get; set; }

		[Key("time")]
		public required ulong Time { get; set; }

		[Key("dutyCycle")]
		public required float DutyCycle { get; set; }

		/// <summary>
		/// This and the three properties after it are nullable and not required, so they may be
		/// left unset, unlike the required fields above.
		/// </summary>
		[Key("uptime")]
		public ulong? Uptime { get; set; }

		[Key("temp")]
		public float? SystemTemperature { get; set; }

		[Key("cpuLoad")]
		public float? CpuLoad { get; set; }

		[Key("memLoad")]
		public float? MemoryLoad { get; set; }
	}

	[MessagePackObject(false)]
	public record Downlink : IMPCommand
	{
		[Key("command")]
		public string Command { get => "dl"; }

		[Key("opId")]
		public required long OperationId { get; set; }

		/// <summary>
		/// The list properties here are not required and have no initializer, so they stay null
		/// unless assigned.
		/// </summary>
		[Key("payload")]
		public IReadOnlyList<byte> Payload { get; set; }

		[Key("trxTime")]
		public ulong TranscieverTime { get; set; }

		[Key("sysTime")]
		public ulong ReceptionTime { get; set; }

		[Key("freqOffset")]
		public float FrequencyOffset { get; set; }

		[Key("ulSnr")]
		public float UplinkSNR { get; set; }

		[Key("ulRssi")]
		public float UplinkRSSI { get; set; }

		[Key("macMode")]
		public byte MACMode { get; set; }

		[Key("carrOffRange")]
		public byte CarrierOffsetRange { get; set; }

		[Key("carrSpace")]
		public byte CarrierSpacing { get; set; }

		[Key("ulCrc")]
		public IReadOnlyList<byte> Crcs { get; set; }

		[Key("syncBurst")]
		public bool SyncBurst { get; set; }

		[Key("dualChan")]
		public bool DualChannel { get; set; }

		[Key("repetition")]
		public bool CoreFrameRepetition { get; set; }

		[Key("longBlkDist")]
		public bool LongBlockDistance { get; set; }

		[Key("sync")]
		public IReadOnlyList<byte> SyncSequence { get; set; }
	}

	/// <summary>
	/// Holds four separate lists of floats; nothing here checks that they have equal lengths.
	/// </summary>
	[MessagePackObject(false)]
	public record Subpackets(IReadOnlyList<float> SNRs, IReadOnlyList<float> RSSIs, IReadOnlyList<float> FrequencyOffsets, IReadOnlyList<float> Phases)
	{
		[Key("snr")]
		public IReadOnlyList<float> SNRs { get; init; } = SNRs;

		[Key("rssi")]
		public IReadOnlyList<float> RSSIs { get; init; } = RSSIs;

		[Key("freqOff")]
		public IReadOnlyList<float> FrequencyOffsets { get; init; } = FrequencyOffsets;

		[Key("phase")]
		public IReadOnlyList<float> Phases { get; init; } = Phases;
	}
}
