/*
 * Turns one IFrame into an XmlElement; Format, Name and Description identify the builder.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using System.Xml;

namespace MilaTix.PayloadPluginBase
{
    public interface IAddonOutputBuilder
    {
        string Format { get; }
        string Description { get; }
        string Name { get; }
        XmlElement BuildXml(IFrame frame);
    }
}
