/*
 * BaseFieldException subtype that only forwards the message and inner exception. It takes no field
 * name, so Field stays null.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class BadVifException : BaseFieldException
    {
        public BadVifException() { }

        public BadVifException(string message)
            : base(message) { }

        public BadVifException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
