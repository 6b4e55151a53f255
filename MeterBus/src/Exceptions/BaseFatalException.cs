/*
 * Common base for the fatal-category exceptions. It is separate from BaseFieldException, so
 * callers can catch the two groups apart.
 */
using System;

namespace MeterBus.Exceptions
{
    public class BaseFatalException : Exception
    {
        public BaseFatalException() { }

        public BaseFatalException(string message)
            : base(message) { }

        public BaseFatalException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
