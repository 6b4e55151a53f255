namespace DataFiles;

/// <summary>
/// Represents errors that occur while reading a raw data file.
/// </summary>
/// <remarks>
/// The inner exception holds the failure of the line or the read task, or is null when the read
/// was cancelled.
/// </remarks>
[Serializable]
public class DataFileReadException : Exception
{
    public DataFileReadException(string message, Exception? innerException) : base(message, innerException)
    {

    }
}
