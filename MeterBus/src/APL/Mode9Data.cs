/*
 * Holds parsed header values for one message, along with a nonce, an authentication tag and
 * associated data kept as arrays. Config and all three arrays can be set only from inside the
 * assembly, while callers read them through the get methods. The flags come from Parent and read
 * false while it is null.
 */
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL {
    public class Mode9Data : ITransportData {
        byte[] nonce;
        byte[] authenticationTag;
        byte[] associatedData;

        public byte Acc { get; set; }
        public byte Status { get; set; }
        public uint Config { get; internal set; }
        public uint AuthenticationTagSize { get; set; }
        public byte KeyID { get; set; }
        public KeyDerivation Kdf { get; set; }
        public byte? KeyVersion { get; set; }

        public ushort EncryptedLength { get; set; }
        public ushort UnencryptedLength { get; set; }
        public uint MessageCounter { get; set; }

        public byte[] GetNonce() => nonce;

        internal void SetNonce(byte[] value) {
            nonce = value;
        }

        public byte[] GetAuthenticationTag() => authenticationTag;

        internal void SetAuthenticationTag(byte[] value) {
            authenticationTag = value;
        }

        public byte[] GetAssociatedData() => associatedData;

        /// <summary>
        /// Keeps the reference it is given, so GetAssociatedData returns that same array instance,
        /// not a copy.
        /// </summary>
        internal void SetAssociatedData(byte[] value) {
            associatedData = value;
        }

        public ITransportData Parent { get; set; }

        public bool Repeated        => Parent?.Repeated        ?? false;
        public bool RepeatedAccess  => Parent?.RepeatedAccess  ?? false;
        public bool Synchronized    => Parent?.Synchronized    ?? false;
        public bool BiDirectional   => Parent?.BiDirectional   ?? false;
    }
}
