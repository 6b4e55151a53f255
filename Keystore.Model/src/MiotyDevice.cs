using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Keystore.Model
{
    /// <summary>
    /// Keys for a device using the MIoTy protocol.
    /// </summary>
    public class MiotyDevice
    {
        /// <summary>
        /// Normal DB key - not really used in this context
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Short address of the device.
        /// </summary>
        public string ShortAddress { get; set; }

        /// <summary>
        /// Extended address of the device.
        /// </summary>
        public string EUI { get; set; }

        /// <summary>
        /// Key for the network layer encryption of packets
        /// </summary>
        public string CipherNetwork { get; set; }

        /// <summary>
        /// Key for encrypting the payload of the packet
        /// </summary>
        public string CipherApp { get; set; }

        /// <summary>
        /// No IV really needed when using fixed key stuff.
        /// </summary>
        public string IVNetwork { get; set; }

        /// <summary>
        /// No IV really needed when using fixed key stuff.
        /// </summary>
        public string IVApp { get; set; }

        /// <summary>
        /// This defines what key set should be used.
        /// </summary>
        public string TypeEUI { get; set; }
    }
}
