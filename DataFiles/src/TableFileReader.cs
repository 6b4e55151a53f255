using System.Globalization;
using DataConverters;

namespace DataFiles;

/// <summary>
/// Kinds of table-like text files the TableFileReader reads
/// </summary>
public enum TableFileType { Csv }

/// <summary>
/// Reads telegrams from a text file with table-like structure. The first line names the columns and
/// sets the separator (semicolon, tab or comma). Columns are found by name, case-insensitively:
/// the telegram in hex (Telegram, Raw, Data or Hex), its time (Time or Timestamp, invariant culture,
/// e.g. 2024-05-01 12:30:00) and optionally the RSSI in dBm (RSSI). Other columns are ignored.
/// </summary>
public sealed class TableFileReader : IDisposable
{
    private static readonly string[] _dataNames = { "telegram", "raw", "data", "hex" };
    private static readonly string[] _timeNames = { "time", "timestamp" };

    private readonly StreamReader _reader;
    private readonly List<Telegram> _telegrams = new();

    public TableFileReader(Stream input, TableFileType type)
    {
        _reader = new StreamReader(input, leaveOpen: true);
    }

    /// <summary>
    /// Telegrams of the file, complete once ReadDataAsync has finished
    /// </summary>
    public IReadOnlyList<Telegram> Telegrams => _telegrams;

    /// <summary>
    /// Reads the whole file. A header without telegram or time column, or a malformed row, throws.
    /// </summary>
    public async Task ReadDataAsync()
    {
        var header = await _reader.ReadLineAsync().ConfigureAwait(false) ?? "";
        var separator = header.Contains(';') ? ';' : header.Contains('\t') ? '\t' : ',';
        var names = header.Split(separator).Select(n => n.Trim().ToLowerInvariant()).ToList();
        var dataColumn = names.FindIndex(_dataNames.Contains);
        var timeColumn = names.FindIndex(_timeNames.Contains);
        var rssiColumn = names.IndexOf("rssi");
        if (dataColumn < 0 || timeColumn < 0)
            throw new FormatException("No telegram or time column in the header line");

        var line = 1;
        string? row;
        while ((row = await _reader.ReadLineAsync().ConfigureAwait(false)) != null)
        {
            line++;
            if (row.Trim().Length == 0)
                continue;

            try
            {
                var fields = row.Split(separator);
                var time = DateTime.Parse(fields[timeColumn], CultureInfo.InvariantCulture);
                var data = Base.Decode16(fields[dataColumn]);
                // Without an RSSI column the telegram gets no radio level
                _telegrams.Add(rssiColumn < 0
                    ? new Telegram(time, data, 0, SignalType.Percent)
                    : new Telegram(time, data, int.Parse(fields[rssiColumn], CultureInfo.InvariantCulture), SignalType.RSSI));
            }
            catch (Exception e)
            {
                throw new DataFileReadException($"Error in line {line}", e);
            }
        }
    }

    public void Dispose() => _reader.Dispose();
}
