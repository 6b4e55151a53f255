/*
 * Derives from BaseFatalException and only forwards the message and inner exception, so catch
 * blocks for the fatal base also catch it.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class BadCrcException : BaseFatalException
    {
        public BadCrcException() { }

        public BadCrcException(string message)
            : base(message) { }

        public BadCrcException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
