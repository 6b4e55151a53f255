/*
 * Renders one FieldsOfTelegram row as a semicolon-separated header line and a matching data line.
 * The leading fixed columns depend on the mode. Each value index then adds one header column of
 * the form description,unit,function,tariff,subunit,storage and one value column. Grouped mode
 * writes numbers with the invariant culture and "-" for null; Raw mode writes numbers in the
 * current culture, and otherwise the text or the date.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using System.Globalization;

namespace BasicAnalytics
{
    public class MoMTelegramToWrite
    {
        public string Header { get; }
        public string Datastring { get; }
        public DateTime Created { get; }
        public bool HistoricValue { get; }

        public int SerialNumber { get; }

        public MoMTelegramToWrite(FieldsOfTelegram FOT, MoMResultType resulttype)
        {
            ArgumentNullException.ThrowIfNull(FOT);

            string h = "";
            string dl = "";
            // For any other resulttype both fixed parts stay empty and only the value columns are
            // written.
            if (resulttype == MoMResultType.Grouped)
            {
                h = "#device-identification;created";
                // The fixed data part ends in ";" so the first value follows directly, while each
                // header column brings its own leading ";". Created uses the default DateTime
                // formatting of the current culture.
                dl = $"{FOT.DeviceIdentificication};{FOT.Created};";
            }
            else if (resulttype == MoMResultType.Raw)
            {
                h = "#serial-number;device-position;device-identification;created;value-data-count;manufacturer;version;device-type;access-number;status;rf-level,dBm";
                // The value-data-count column gives the number of value columns that follow.
                dl = $"{FOT.SerialNumber};{FOT.DevicePosition};{FOT.DeviceIdentificication};{FOT.Created};{FOT.Description.Count};{FOT.Manufacturer};{FOT.SoftwareVersion};{FOT.DeviceType};{FOT.AccessNumber};{FOT.Status};{FOT.RSSI};";
            }


            string fieldsandheaders = "";
            string values = "";
            for (int i = 0; i < FOT.Description.Count; i++)
            {
                var storage = FOT.StorageList[i];
                if (resulttype == MoMResultType.Grouped)
                    storage = 0;
                fieldsandheaders += $";{FOT.Description[i]},{FOT.Unit[i]},{FunctionToString(FOT.Function[i])},{FOT.TariffList[i]},{FOT.SubUnitList[i]},{storage}";

                if (resulttype == MoMResultType.Grouped)
                {
                    // 12.5 is written as "12.5" in every culture; a null measurement is written as
                    // "-".
                    values += $"{FOT.Measurement[i]?.ToString(CultureInfo.InvariantCulture) ?? "-"}";
                }
                else if (resulttype == MoMResultType.Raw)
                {
                    // A Raw entry carries exactly one of a measurement, a text or a date, so only
                    // that one is written.
                    if (FOT.Measurement[i].HasValue)
                        values += $"{FOT.Measurement[i]?.ToString(CultureInfo.CurrentCulture)}";
                    else
                    if (FOT.TextList[i].Length > 0)
                        values += $"{FOT.TextList[i]}";
                    else
                    if (FOT.DateList[i].HasValue)
                        values += $"{FOT.DateList[i]}";
                }

                // Separators go only between values, so the data line has no trailing ";".
                if (i < FOT.Description.Count - 1)
                    values += ";";
                
            }
            Created = FOT.Created;
            HistoricValue = FOT.HistoricValue;
            this.Header = h + fieldsandheaders;
            this.Datastring = dl + values;
            SerialNumber = FOT.SerialNumber;
        }
        /// <summary>
        /// Any function other than the three named ones is labelled "instantaneous".
        /// </summary>
        static string FunctionToString(FieldFunction function)
        {
            return (function) switch
            {
                FieldFunction.Maximum => "maximum",
                FieldFunction.Minimum => "minimum",
                FieldFunction.ValueDuringErrorState => "value-during-error-state",
                _ => "instantaneous"
            };
        }
    }
}
