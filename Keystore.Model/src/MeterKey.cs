using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Keystore.Model
{
    /// <summary>
    /// One stored key per meter, matching the MeterKeys table. Serial is nullable here to match the
    /// schema after MakeSerialOptional; a non-nullable Serial would fail on rows saved without one.
    /// </summary>
    public class MeterKey
    {
        /// <summary>
        /// Normal DB key
        /// </summary>

        public int Id { get; set; }

        /// <summary>
        /// EAX-ES can have 5 different manufacuter ids.  This is defined for the <b>Meter</b> property class.
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// The network ID of the meter
        /// </summary>
        public int? Serial { get; set; }

        /// <summary>
        /// Version of the AMI for the system.  This only really matters when it is 1 and we have a Long-I2C device.
        /// </summary>
        public int? Version { get; set; }

        /// <summary>
        /// Shortened name for the device.  This is used when we are talking on Long-I2C links.
        /// </summary>
        public int? Device { get; set; }

        /// <summary>
        /// Key data
        /// </summary>
        public string Cipher { get; set; }

        /// <summary>
        /// note, this is really the AAD and not the IV.
        /// IV is just expanded from Manufacturer, Serial and version
        /// </summary>
        public string IV { get; set; }

        /// <summary>
        /// Retrieve a previously saved key to verify that we have the right Keystore.
        /// </summary>
        public string KeyId { get; set; }
    }
}
