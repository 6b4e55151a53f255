using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus;

/// <summary>
/// Identity of the radio module when a telegram carries two addresses: the link layer one
/// (the module) and the one of a later long header (the meter).
/// </summary>
public class RadioModule : IRadioModule
{
    public int Serial { get; set; }
    public string Manufacturer { get; set; } = "";
    public bool UniqueAddress { get; set; }
    public int Version { get; set; }
    public int Device { get; set; }
}
