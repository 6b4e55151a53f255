using DataConverters;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL;

/// <summary>
/// Security Mode 5
/// Dynamic Long Transport  header for encutrued transport
/// </summary>
public class RealDataTransport : Mode5Data
{
    /// <summary>
    /// Big endian of manufacturer code, version and device bytes.
    /// </summary>
    public uint A { get; set; }

    public uint B { get; set; }

    /// <summary>
    /// Big endian of the CI, ACC, status and config low byte.
    /// </summary>
    public uint C { get; set; }

    public RealDataTransport() : base()
    {
    }
}
