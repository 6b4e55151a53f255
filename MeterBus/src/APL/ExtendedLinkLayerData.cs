/*
 * Holds the fields of an extended link layer header: a communication control flag byte, an access
 * number byte and optional SN, M2 and A2 values. SN is a packed 32-bit value that Session, Time
 * and Encryption unpack by shift and mask. The four boolean flags each read a single bit of CC.
 * Equality compares all five stored fields, and the hash code combines the same five, so equal
 * instances hash alike.
 */
using System;
using System.Collections.Generic;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL {
    public class ExtendedLinkLayerData : ITransportData, IEquatable<ExtendedLinkLayerData> {
        /// <summary>
        /// Each member is a single bit, so one CC byte can carry any combination, and HasFlag tests
        /// one bit at a time.
        /// </summary>
        [Flags]
        public enum CommunicationControl : byte {
            ExtendedDelay  = 0x01,
            RepeatedAccess = 0x02,
            Accessibility  = 0x04,
            Priority       = 0x08,
            HopCount       = 0x10,
            Synchronised   = 0x20,
            ResponseDelay  = 0x40,
            BiDirectional  = 0x80
        }

        public CommunicationControl CC  { get; set; }
        public byte                 ACC { get; set; }
        public int? SN { get; set; }
        public int? M2 { get; set; }
        public long? A2 { get; set; }
        
        /// <summary>
        /// Session is the low four bits of SN, 0 to 15; an absent SN reads as 0, which cannot be
        /// told apart from session 0.
        /// </summary>
        public int Session {
            get {
                if (!SN.HasValue) return 0;
                return SN.Value & 0b1111;
            }
        }
        
        /// <summary>
        /// Time is bits 4 to 28 of SN, 25 bits. For SN = 0x35 the result is 3.
        /// </summary>
        public int Time {
            get {
                if (!SN.HasValue) return 0;
                return (int)((SN.Value >> 4) & 0x1FFFFFF);
            }
        }
        
        /// <summary>
        /// Encryption is bits 29 to 31 of SN; for SN = 0x20000000 the result is 1. The mask keeps
        /// only three bits even for a negative SN, whose sign bits shift in above them.
        /// </summary>
        public int Encryption {
            get {
                if (!SN.HasValue) return 0;
                return (int)((SN.Value >> 29) & 0x7);
            }
        }

        /// <summary>
        /// Repeated is read from the HopCount bit, 0x10, not from the RepeatedAccess bit.
        /// </summary>
        public bool Repeated      => CC.HasFlag(CommunicationControl.HopCount);
        public bool RepeatedAccess => CC.HasFlag(CommunicationControl.RepeatedAccess);
        public bool Synchronized   => CC.HasFlag(CommunicationControl.Synchronised);
        public bool BiDirectional  => CC.HasFlag(CommunicationControl.BiDirectional);

        public bool Equals(ExtendedLinkLayerData other) {
            // The cast to object avoids calling the overloaded == here, which would loop back into
            // this method.
            if ((object)other == null) return false;
            return CC == other.CC && 
                   ACC == other.ACC && 
                   SN == other.SN &&
                   M2 == other.M2 &&
                   A2 == other.A2;
        }

        public override bool Equals(object obj) => Equals(obj as ExtendedLinkLayerData);

        public override int GetHashCode() => HashCode.Combine(CC, ACC, SN, M2, A2);
        
        /// <summary>
        /// The default comparer handles null on either side before calling Equals, so two nulls
        /// compare equal and a single null compares unequal.
        /// </summary>
        public static bool operator == (ExtendedLinkLayerData left, ExtendedLinkLayerData right) =>
            EqualityComparer<ExtendedLinkLayerData>.Default.Equals(left, right);

        public static bool operator != (ExtendedLinkLayerData left, ExtendedLinkLayerData right) => !(left == right);
    }
}
