using System;

namespace MeterBus.Exceptions
{
    /// <summary>
    /// Exception thrown when Mode 10 encrypted telegram lacks secondary address.
    /// </summary>
    [Serializable]
    public class MissingAddressForMode10Exception : BaseFatalException
    {
        /// <summary>
        /// Fatal, because without the address the Mode 10 key and nonce cannot be formed.
        /// </summary>
        public MissingAddressForMode10Exception() { }

        public MissingAddressForMode10Exception(string message) : base(message) { }

        public MissingAddressForMode10Exception(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
