/*
 * BaseFieldException subtype with no fieldName constructor, so Field stays null unless
 * Data["Field"] is set elsewhere.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class BadDateFormatException : BaseFieldException
    {
        public BadDateFormatException() { }

        public BadDateFormatException(string message) : base(message) { }

        public BadDateFormatException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
