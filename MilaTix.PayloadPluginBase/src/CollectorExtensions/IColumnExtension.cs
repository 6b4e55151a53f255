/*
 * Declares a plugin extension that produces one data object per IDataFrame and declares its
 * display columns through an IExtensionConfigurator.
 */
using MilaTix.PayloadPluginBase.DataTypes;

namespace MilaTix.PayloadPluginBase.CollectorExtensions
{
    public interface IColumnExtension : IPluginExtension
    {
        object BuildData(IDataFrame frame);
        /// <summary>
        /// Receives the configurator and adds columns through its chained Add calls.
        /// </summary>
        void BuildUI(IExtensionConfigurator config);
    }
}
