/*
 * Gives each plugin extension three read-only text identifiers, which IColumnExtension inherits.
 */
namespace MilaTix.PayloadPluginBase.CollectorExtensions
{
    public interface IPluginExtension
    {
        string BaseName { get; }
        string Description { get; }
        string Name { get; }
    }
}
