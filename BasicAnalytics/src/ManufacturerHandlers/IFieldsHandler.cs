/*
 * Declares a contract that handles one field of a frame and returns a flag.
 */
using MeterBus;
using DLField=MilaTix.PayloadPluginBase.DataTypes.IField;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal interface IFieldsHandler
    {
        bool HandleField(Frame frame, DLField field);
    }
}
