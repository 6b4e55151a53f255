namespace EN13757SnifferWindows.Models;

/// <summary>
/// A meter key belongs to one serial; a manufacturer key serves every serial of its maker.
/// </summary>
internal enum KeyType
{
    Meter,
    Manufacturer
}
