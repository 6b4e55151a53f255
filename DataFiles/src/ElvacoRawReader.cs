/*
 * Reads semicolon-separated gateway exports line by line and turns the hex in the fifth field of
 * each line into a framed wired telegram, timed from the third field. ReadFrom is a lazy iterator
 * that does the work. ReadFile and ReadFromAsync materialise it with ToList, so the stream is
 * fully read before it is disposed.
 */
using DataConverters;
using MilaTix.PayloadPluginBase;
using MilaTix.PayloadPluginBase.DataTypes;

namespace DataFiles;

/// <summary>
/// Raw value report CSV from Elvaco Gateway
/// </summary>
public class ElvacoRawReader : IRawTelegramReader
{
    private static readonly string[] _fileTypeDescriptions = { "Elvaco 3102 raw valuereport|*.csv" };

    /// <summary>
    /// File type description
    /// </summary>
    public IReadOnlyCollection<string> FileTypeDescriptions => _fileTypeDescriptions;

    /// <summary>
    /// Reader description
    /// </summary>
    public string Description => "Reader for raw valuereport number 3102 from Elvaco Gateways";

    /// <summary>
    /// Read file synchronously
    /// </summary>
    public IEnumerable<ITelegram> ReadFile(string filename)
    {
        using var file = File.OpenRead(filename);
        // ToList is needed here because ReadFrom is deferred; without it the using would close the
        // file before any line is read.
        return ReadFrom(file).ToList();
    }

    /// <summary>
    /// Read file asynchronously
    /// </summary>
    public async Task<IEnumerable<ITelegram>> ReadFileAsync(string filename)
    {
        using var file = File.OpenRead(filename);
        return await ReadFromAsync(file).ConfigureAwait(false);
    }

    /// <summary>
    /// Read from stream asynchronously
    /// </summary>
    public Task<IEnumerable<ITelegram>> ReadFromAsync(Stream input) => Task.Run<IEnumerable<ITelegram>>(()=>ReadFrom(input).ToList());

    /// <summary>
    /// Read from stream synchronously
    /// </summary>
    public IEnumerable<ITelegram> ReadFrom(Stream input)
    {
        using var sr = new StreamReader(input);
        var line = 1;
        while (!sr.EndOfStream)
        {
            var fields = sr.ReadLine()!.Split(';');

            // Declared outside the try because C# forbids yield return inside a try block that has
            // a catch clause.
            Telegram t;
            try
            {
                var dat = DataConverters.Base.Decode16(fields[4]);

                // Adds four header bytes and two trailer bytes around the payload; e.g. a 3-byte
                // payload 01 02 FF gives a 9-byte array with both length bytes 3 and checksum
                // (1+2+255)&0xff = 2.
                var content = new byte[dat.Length + 6];
                content[0] = 0x68;
                content[1] = (byte)dat.Length;
                content[2] = (byte)dat.Length;
                content[3] = 0x68;
                dat.CopyTo(content, 4);
                content[^2] = (byte)(dat.Sum(n=>n)&0xff);
                content[^1] = 0x16;

                if (!DateTime.TryParseExact(fields[2], "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out var timestamp))
                    timestamp = DateTime.UtcNow;

                t = new(timestamp, content, 0, SignalType.Percent)
                    {
                        FrameFormat = FrameFormat.Wired,
                        WrittenFormat = FrameFormat.Wired
                    };
                
            }
            catch (Exception e)
            {
                // Any failure, including a line with fewer than five fields, is rethrown with the
                // 1-based line number.
                throw new DataFileReadException($"Error in line {line}", e);
            }

            yield return t;
            line++;
        }
    }
}
