/*
 * Base for field-level exceptions. It can attach a field name, which is stored in Exception.Data
 * so it travels with the exception, and Field reads it back.
 */
using System;

namespace MeterBus.Exceptions
{
    public class BaseFieldException : Exception
    {
        public BaseFieldException() { }

        public BaseFieldException(string message)
            : base(message) { }

        public BaseFieldException(string message, Exception innerException)
            : base(message, innerException) { }

        public BaseFieldException(string message, string fieldName, Exception innerException)
            : base(message, innerException)
        {
            // The name is stored in Data under "Field" instead of in a separate member.
            Data["Field"] = fieldName;
        }

        public BaseFieldException(string message, string fieldName)
            : base(message)
        {
            Data["Field"] = fieldName;
        }

        public string? Field
        {
            // Returns null when no name was stored, because Data's indexer gives null for a
            // missing key and "as string" turns any non-string into null.
            get { return Data["Field"] as string; }
        }
    }
}
