/*
 * BaseFieldException subtype that can carry a field name. Handlers for either this type or the
 * field base can read the name through Field.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class UnimplementedFieldFeatureException : BaseFieldException
    {
        public UnimplementedFieldFeatureException() { }

        public UnimplementedFieldFeatureException(string message) : base(message) { }

        public UnimplementedFieldFeatureException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Both fieldName overloads store the name through the base, so Field returns it later. The
        /// other overloads leave Field null.
        /// </summary>
        public UnimplementedFieldFeatureException(string message, string fieldName, Exception innerException)
            : base(message, fieldName, innerException) { }

        public UnimplementedFieldFeatureException(string message, string fieldName)
            : base(message, fieldName) { }
    }
}
