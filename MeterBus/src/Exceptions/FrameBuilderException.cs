/*
 * Derives directly from Exception, so catch blocks for BaseFatalException or BaseFieldException do
 * not see it.
 */
using System;

namespace MeterBus.Exceptions
{
    [Serializable]
    public class FrameBuilderException : Exception
    {
        public FrameBuilderException() { }

        public FrameBuilderException(string message) : base(message) { }

        public FrameBuilderException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
