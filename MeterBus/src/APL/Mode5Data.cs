/*
 * Holds parsed header values including an IV and a hop count. Each ITransportData flag comes from
 * Parent when one is set, and otherwise from this object's own fields.
 */
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL {
    public class Mode5Data : ITransportData {
        byte[] iV;

        public int Acc    { get; set; }
        public int Status { get; set; }
        public uint Config { get; set; }
        public ushort EncryptedBlocks { get; set; }

        public byte[] GetIV() => iV;

        public void SetIV(byte[] value) {
            iV = value;
        }

        public uint HopCount { get; set; }

        public ITransportData Parent { get; set; }

        /// <summary>
        /// With no Parent, Repeated is true for any nonzero HopCount, e.g. 1.
        /// </summary>
        public bool Repeated      => Parent?.Repeated      ?? HopCount != 0;
        public bool RepeatedAccess => Parent?.RepeatedAccess ?? RepeatedAcc;
        public bool Synchronized   => Parent?.Synchronized   ?? Synchron;
        public bool BiDirectional  => Parent?.BiDirectional  ?? BiDir;

        /// <summary>
        /// These three are read only while Parent is null; once it is set they are ignored.
        /// </summary>
        public bool RepeatedAcc { get; set; }
        public bool Synchron    { get; set; }
        public bool BiDir       { get; set; }
    }
}
