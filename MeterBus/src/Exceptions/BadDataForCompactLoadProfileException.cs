/*
 * Derives from BaseFieldException and only passes its arguments on. Handlers for that base can
 * read the field name through Field when one was given.
 */
using System;

namespace MeterBus.Exceptions
{
    public class BadDataForCompactLoadProfileException : BaseFieldException
    {
        public BadDataForCompactLoadProfileException() { }

        /// <summary>
        /// The fieldName overloads store the name in Exception.Data under "Field". The message-only
        /// overloads leave Field null.
        /// </summary>
        public BadDataForCompactLoadProfileException(string message, string fieldName)
            : base(message, fieldName) { }

        public BadDataForCompactLoadProfileException(string message, string fieldName, Exception innerException)
            : base(message, fieldName, innerException) { }

        public BadDataForCompactLoadProfileException(string message)
            : base(message) { }

        public BadDataForCompactLoadProfileException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
