/*
 * BaseFieldException subtype that only forwards the message and inner exception. It takes no field
 * name, so Field stays null.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class BadDifException : BaseFieldException
    {
        public BadDifException() { }

        public BadDifException(string message)
            : base(message) { }

        public BadDifException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
