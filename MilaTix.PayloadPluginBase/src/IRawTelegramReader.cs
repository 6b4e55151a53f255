/*
 * Reads stored telegrams into ITelegram sequences from a named file or an open stream, each in a
 * synchronous and a Task-returning form; Description and FileTypeDescriptions describe the reader.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MilaTix.PayloadPluginBase
{
    public interface IRawTelegramReader
    {
        IReadOnlyCollection<string> FileTypeDescriptions { get; }
        string Description { get; }
        Task<IEnumerable<ITelegram>> ReadFileAsync(string filename);
        IEnumerable<ITelegram> ReadFile(string filename);
        Task<IEnumerable<ITelegram>> ReadFromAsync(Stream input);
        IEnumerable<ITelegram> ReadFrom(Stream input);

    }
}
