/*
 * Fatal-category exception deriving from BaseFatalException. It only forwards the message and
 * inner exception.
 */
using System;

namespace MeterBus.Exceptions
{
    public class UnfinishedFrameException : BaseFatalException
    {
        public UnfinishedFrameException(string message)
            : base(message) { }

        public UnfinishedFrameException() { }

        public UnfinishedFrameException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
