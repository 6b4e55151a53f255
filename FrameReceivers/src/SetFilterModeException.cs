/*
 * A serializable exception type whose three constructors pass their arguments straight to
 * Exception.
 */
using System;
namespace FrameReceivers;

[Serializable]
public class SetFilterModeException : Exception
{
    public SetFilterModeException()
    {
    }

    public SetFilterModeException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so the original cause and its stack trace
    /// stay available.
    /// </summary>
    public SetFilterModeException(string message, Exception innerException) : base(message, innerException)
    {

    }
}
