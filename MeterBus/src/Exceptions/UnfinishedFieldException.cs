/*
 * BaseFieldException subtype. Besides the message and inner-exception forms, it can carry a field
 * name that is readable through Field.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class UnfinishedFieldException : BaseFieldException
    {
        public UnfinishedFieldException() { }

        public UnfinishedFieldException(string message) : base(message) { }

        public UnfinishedFieldException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// These overloads pass fieldName on, and the base stores it in Data["Field"].
        /// </summary>
        public UnfinishedFieldException(string message, string fieldName)
            : base(message, fieldName) { }

        public UnfinishedFieldException(string message, string fieldName, Exception innerException)
            : base(message, fieldName, innerException) { }
    }
}
