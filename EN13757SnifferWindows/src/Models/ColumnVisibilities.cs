namespace EN13757SnifferWindows.Models;

/// <summary>
/// Column visibility settings of the telegram view; it holds none yet.
/// </summary>
internal sealed class ColumnVisibilities
{
}
