using System.Windows.Input;

namespace EN13757SnifferWindows;

/// <summary>
/// Routed commands of the main window; the parameter says which export is meant.
/// </summary>
public static class Commands
{
    public static readonly RoutedUICommand ExportReadings = new("Export readings", nameof(ExportReadings), typeof(Commands));
}
