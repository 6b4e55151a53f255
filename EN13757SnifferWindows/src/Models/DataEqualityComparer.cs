using BasicAnalytics;

namespace EN13757SnifferWindows.Models;

/// <summary>
/// Two export lines are equal when their data strings are, whatever their creation time.
/// </summary>
internal sealed class DataEqualityComparer : IEqualityComparer<MoMTelegramToWrite>
{
    public bool Equals(MoMTelegramToWrite? x, MoMTelegramToWrite? y)
        => string.Equals(x?.Datastring, y?.Datastring, StringComparison.Ordinal);

    public int GetHashCode(MoMTelegramToWrite obj)
        => obj.Datastring.GetHashCode(StringComparison.Ordinal);
}
