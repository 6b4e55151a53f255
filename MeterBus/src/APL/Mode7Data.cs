/*
 * Holds parsed header values and the raw header bytes for one message. Flags are taken from Parent
 * when one is set, and otherwise from the local HopCount, RepeatedAcc, Synchron and BiDir values.
 * KeyVersion, MessageCounter and the header bytes can be set only from inside the assembly.
 */
using System;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL {
    public class Mode7Data : ITransportData {
        public int Acc                                      { get; set; }
        public int Status                                   { get; set; }
        public uint Config                                  { get; set; }
        public ushort EncryptedBlocks                       { get; set; }
        public uint HopCount                                { get; set; }
        public bool RepeatedAcc                             { get; set; }
        public bool Synchron                                { get; set; }
        public bool BiDir                                   { get; set; }

        public byte? KeyVersion                             { get; internal set; }
        public int? MessageCounter                          { get; internal set; }

        byte[] _headerBytes;
        /// <summary>
        /// The array converts implicitly to ReadOnlyMemory, so callers cannot write through it.
        /// While no bytes have been set it reads as empty.
        /// </summary>
        public ReadOnlyMemory<byte> HeaderBytes {
            get => _headerBytes;
        }
        internal void SetHeaderBytes(byte[] value) => _headerBytes = value;

        public ITransportData Parent                        { get; set; }

        public bool Repeated                                => Parent?.Repeated        ?? HopCount != 0;
        public bool RepeatedAccess                          => Parent?.RepeatedAccess  ?? RepeatedAcc;
        public bool Synchronized                            => Parent?.Synchronized    ?? Synchron;
        public bool BiDirectional                           => Parent?.BiDirectional   ?? BiDir;
    }
}
