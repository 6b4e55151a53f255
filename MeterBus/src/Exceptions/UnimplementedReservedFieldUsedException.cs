/*
 * Fatal-category exception deriving from BaseFatalException. Its constructors only forward the
 * message and inner exception to the base.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class UnimplementedReservedFieldUsedException : BaseFatalException
    {
        public UnimplementedReservedFieldUsedException() { }

        public UnimplementedReservedFieldUsedException(string message)
            : base(message) { }

        public UnimplementedReservedFieldUsedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
