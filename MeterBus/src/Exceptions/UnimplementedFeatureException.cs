/*
 * Fatal-category exception deriving from BaseFatalException. Its constructors only forward the
 * message and inner exception.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class UnimplementedFeatureException : BaseFatalException
    {
        public UnimplementedFeatureException() { }

        public UnimplementedFeatureException(string message) : base(message) { }

        public UnimplementedFeatureException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
