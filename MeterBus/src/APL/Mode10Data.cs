/*
 * Holds parsed header values for one message: access number, status, configuration, key and length
 * fields, plus a nonce and an authentication tag kept as arrays behind get and set methods. The
 * four ITransportData flags are not stored here but read from Parent, and all of them read false
 * while Parent is null.
 */
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL {
    public class Mode10Data : ITransportData {
        byte[] nonce;
        byte[] authenticationTag;

        public byte Acc { get; set; }
        public byte Status { get; set; }
        public uint Config { get; set; }

        public ContentOfMessage Content { get; set; }

        public uint ContentIndex { get; set; }
        public uint AuthenticationTagSize { get; set; }
        public byte KeyID { get; set; }
        public KeyDerivation Kdf { get; set; }
        public byte? KeyVersion { get; set; }

        public ushort EncryptedLength { get; set; }
        public ushort UnencryptedLength { get; set; }
        public uint MessageCounter { get; set; }

        public byte[] GetNonce() => nonce;

        /// <summary>
        /// Stores the array it is given, not a copy, so later changes to that array show through
        /// GetNonce.
        /// </summary>
        public void SetNonce(byte[] value) {
            nonce = value;
        }

        public byte[] GetAuthenticationTag() => authenticationTag;

        public void SetAuthenticationTag(byte[] value) {
            authenticationTag = value;
        }

        public ITransportData Parent { get; set; }

        public bool Repeated        => Parent?.Repeated        ?? false;
        public bool RepeatedAccess  => Parent?.RepeatedAccess  ?? false;
        public bool Synchronized    => Parent?.Synchronized    ?? false;
        public bool BiDirectional   => Parent?.BiDirectional   ?? false;
    }
}
