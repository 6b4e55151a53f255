/*
 * Fatal-category exception deriving from BaseFatalException. It only forwards the message and
 * inner exception to the base constructors.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class BadTransportLayerException : BaseFatalException
    {
        public BadTransportLayerException() { }

        public BadTransportLayerException(string message)
            : base(message) { }

        public BadTransportLayerException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
