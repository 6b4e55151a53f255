/*
 * Holds an uplink's payload, timing, radio measurements and CRC bytes as a MessagePack record. The
 * string Key attributes make it serialize as a map under those short names. It implements
 * IMPCommand with a fixed command tag.
 */
using MessagePack;
using System.Collections.Generic;

namespace MilaTix.Mioty.Structs
{
    [MessagePackObject]
    public record Uplink : IMPCommand
    {
        /// <summary>
        /// Always "ul" for every instance, because the property has no setter and cannot be
        /// changed.
        /// </summary>
        [Key("command")]
        public string Command => "ul";

        /// <summary>
        /// Marked required, so object initializers must set it together with Payload and Crcs.
        /// </summary>
        [Key("opId")]
        public required long OperationId { get; set; }

        [Key("payload")]
        public required IReadOnlyList<byte> Payload { get; set; }

        [Key("trxTime")]
        public ulong TranscieverTime { get; set; }

        [Key("sysTime")]
        public ulong ReceptionTime { get; set; }

        [Key("bandFreq")]
        public float BandFrequency { get; set; }

        [Key("freqOff")]
        public float FrequencyOffset { get; set; }

        [Key("snr")]
        public float SNR { get; set; }

        [Key("rssi")]
        public float RSSI { get; set; }

        [Key("eqSnr")]
        public float EquivalentSNR { get; set; }

        [Key("subpackets")]
        public Subpackets Subpackets { get; set; }

        [Key("macMode")]
        public byte MACMode { get; set; }

        [Key("carrSpace")]
        public byte CarrierSpacing { get; set; }

        [Key("pattGrp")]
        public byte PatternGroup { get; set; }

        [Key("pattNum")]
        public int PatternNumber { get; set; }

        [Key("crc")]
        public required IReadOnlyList<byte> Crcs { get; set; }
    }
}
