using MilaTix.PayloadPluginBase;
using MilaTix.PayloadPluginBase.DataTypes;

namespace DataFiles;

/// <summary>
/// Class to handle reading of flexible CSV files
/// </summary>
public class CsvRawReader : IRawTelegramReader
{
    /// <summary>
    ///  CSV files
    /// </summary>
    public IReadOnlyCollection<string> FileTypeDescriptions => new[] { "CSV files|*.csv","MBWUSB output files|*.txt" };

    /// <summary>
    /// Description
    /// </summary>
    public string Description => "Flexible reader for various text based raw data files with table-like structure";

    /// <summary>
    /// Read CSV file synchronously 
    /// </summary>
    public IEnumerable<ITelegram> ReadFile(string filename)
    {
        using var file = File.OpenRead(filename);
        return ReadFrom(file);
    }

    /// <summary>
    /// Read CSV file asynchronously
    /// </summary>
    public async Task<IEnumerable<ITelegram>> ReadFileAsync(string filename)
    {
        using var file = File.OpenRead(filename);
        return await ReadFromAsync(file).ConfigureAwait(false);
    }

    /// <summary>
    /// Read data from stream of CSV like content synchronously
    /// </summary>
    public IEnumerable<ITelegram> ReadFrom(Stream input)
    {
        // Blocks until the async read finishes, so the caller's stream must stay open only for the
        // duration of this call.
        var t = ReadFromAsync(input);
        // The fault is swallowed here so that it can be rethrown below as a DataFileReadException
        // carrying the AggregateException.
        try { t.Wait(); } catch (AggregateException) { }
        if (t.IsCompletedSuccessfully)
            return t.Result;

        // Reached on fault or cancellation. t.Exception is null when the task was cancelled.
        throw new DataFileReadException("Error loading data", t.Exception);
    }

    /// <summary>
    /// Read data from stream of CSV like content asynchronously
    /// </summary>
    public async Task<IEnumerable<ITelegram>> ReadFromAsync(Stream input)
    {
        // The reader is disposed on return. The Telegrams collection must therefore already be
        // filled by ReadDataAsync.
        using var reader = new TableFileReader(input, TableFileType.Csv);

        await reader.ReadDataAsync().ConfigureAwait(false);

        return reader.Telegrams;
    }
}
