/*
 * Holds one output row of meter data and runs a three-step analysis over a parsed frame.
 * FieldsOfTelegram keeps one value per list index, spread across parallel lists, beside single
 * device and timing fields. MainAnalyzer calls three analyzers on the same frame in a fixed order.
 */
using MilaTix.PayloadPluginBase.DataTypes;

namespace BasicAnalytics
{
    /// <summary>
    /// The nine lists are parallel: index i in each of them describes the same value.
    /// FillFieldFromDescription always appends to all nine together, and MoMTelegramToWrite reads
    /// them by one shared index, so adding to fewer lists would misalign every later column.
    /// </summary>
    public class FieldsOfTelegram
    {
        public IList<string> Description { get; }
        public IList<string> Unit { get; }
        /// <summary>
        /// Set to the extraction timestamp, but in Grouped mode a date field can overwrite it.
        /// </summary>
        public DateTime Created { get; set; }
        public int Tariff { get; set; }
        public IList<int> TariffList { get; }
        public int SubUnit { get; set; }
        public IList<int> SubUnitList { get; }
        public long Storage { get; set; }
        public IList<long> StorageList { get; }
        public IList<FieldFunction> Function { get; }
        public IList<decimal?> Measurement { get; }
        public IList<string> TextList { get; }
        public IList<DateTime?> DateList { get; }
        /// <summary>
        /// Always true in Raw mode; in Grouped mode true only when the row's storage number is
        /// above zero.
        /// </summary>
        public bool HistoricValue { get; set; }

        public int SerialNumber { get; set; }
        public string DeviceIdentificication { get; set; }

        public string DevicePosition { get; set; }
        public string Manufacturer { get; set; }
        public int? SoftwareVersion { get; set; }
        public string DeviceType { get; set; }
        public int? AccessNumber { get; set; }
        public int? Status { get; set; }
        public int? Signature { get; set; }
        public int? RSSI { get; set; }

        /// <summary>
        /// Only the lists are created here; the scalar and string properties keep their defaults
        /// until the extractor fills them.
        /// </summary>
        public FieldsOfTelegram()
        {
            Description = new List<string>();
            Unit = new List<string>();
            Measurement = new List<decimal?>();
            TextList = new List<string>();
            DateList = new List<DateTime?>();
            Function = new List<FieldFunction>();
            TariffList = new List<int>();
            SubUnitList = new List<int>();
            StorageList = new List<long>();

        }      
        

    }

    public static class MainAnalyzer
    {
        public static void FullAnalysis(MeterBus.Frame frame, string? timezone = null)
        {
            DeviceDescriptionAnalyzer.DetectDevice(frame);
            // Only this middle step receives the optional timezone.
            FieldsDecorator.DecorateFields(frame, timezone);
            StatusAnalyzer.Analyze(frame);
        }
    }
}
