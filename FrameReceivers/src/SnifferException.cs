using System;

namespace FrameReceivers;

/// <summary>
/// Represents errors that occur during Sniffer operations.
/// </summary>
/// <remarks>
/// The <see cref="SnifferException"/> class is used to indicate errors related to Sniffer operations, 
/// such as failures in reading, writing, or processing Sniffer data. This exception can be thrown by 
/// classes that interact with Sniffers or manage Sniffer data streams.
/// </remarks>
[Serializable]
public class SnifferException : Exception
{
    public SnifferException()
    {
    }

    public SnifferException(string message) : base(message)
    {
    }

    /// <summary>
    /// Use this overload when wrapping a lower-level failure, so the original exception and its
    /// stack trace stay reachable through InnerException.
    /// </summary>
    public SnifferException(string message, Exception innerException) : base(message, innerException)
    {

    }
}
