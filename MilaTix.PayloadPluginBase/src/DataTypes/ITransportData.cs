/*
 * Four read-only flags on a frame's transport layer, reached through IFrame.TransportData.
 */
namespace MilaTix.PayloadPluginBase.DataTypes
{
    public interface ITransportData
    {
        bool Repeated { get; }
        bool RepeatedAccess { get; }
        bool Synchronized { get; }
        bool BiDirectional { get; }
    }
}
