/*
 * Collects column definitions; each Add method returns the configurator so calls chain, as in
 * config.AddColumn("A", "a").AddLedColumn("B", "b").
 */
namespace MilaTix.PayloadPluginBase.CollectorExtensions
{
    public interface IExtensionConfigurator
    {
        IExtensionConfigurator AddColumn(string header, string bindingName);
        IExtensionConfigurator AddLedColumn(string header, string bindingName);
    }
}
