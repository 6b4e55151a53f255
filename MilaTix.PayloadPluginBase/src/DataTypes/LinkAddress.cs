/*
 * Mutable record of one link hop as kept in IDataFrame.Links; Rssi is only meaningful together
 * with RssiUnit.
 */
namespace MilaTix.PayloadPluginBase.DataTypes
{
    public class LinkAddress
    {
        public string Manufacturer { get; set; }
        public int Serial { get; set; }
        public decimal Rssi { get; set; }
        public string RssiUnit { get; set; }
    }
}
