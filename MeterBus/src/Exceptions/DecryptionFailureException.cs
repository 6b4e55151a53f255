/*
 * Fatal-category exception. Decryptor throws it when a frame lacks its transport data or required
 * AFL fields, or when it selects an unsupported KDF.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class DecryptionFailureException : BaseFatalException
    {
        public DecryptionFailureException() { }

        public DecryptionFailureException(string message) : base(message) { }

        public DecryptionFailureException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
