/*
 * Exception type deriving from BaseFatalException, so handlers that catch that base also catch it.
 * Its constructors only forward the message and inner exception.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class BadAuthenticationFragmentationLayerLengthException : BaseFatalException
    {
        public BadAuthenticationFragmentationLayerLengthException() { }

        public BadAuthenticationFragmentationLayerLengthException(string message)
            : base(message) { }

        public BadAuthenticationFragmentationLayerLengthException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
