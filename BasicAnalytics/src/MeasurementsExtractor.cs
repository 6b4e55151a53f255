/*
 * Turns a parsed frame into FieldsOfTelegram rows in one of two modes. Raw puts every field into a
 * single row together with the device metadata. Grouped splits fields into rows keyed by storage,
 * sub-unit and tariff and keeps only a fixed set of numeric descriptions. For each field,
 * ExtractValuefromField sorts its typed value into a number, a text or a date.
 * FillFieldFromDescription then decides from the description and the mode whether to append that
 * value to the row's parallel lists, or, for a date in Grouped mode, to set the row's Created.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using MeterBus.Types;
using System.Globalization;

namespace BasicAnalytics
{
    public static class MeasurementsExtractor
    {
        /// <summary>
        /// A null frame, or a resulttype other than Raw or Grouped, adds no rows, so the result is
        /// empty.
        /// </summary>
        public static IEnumerable<FieldsOfTelegram> ExtractMeasurements(IFrame? parsed, DateTime timestamp, int gatewaySerial, string meterNotes, int? RSSI, MoMResultType resulttype)
        {
            var fotDictionary = new Dictionary<(int, int, int), FieldsOfTelegram>();

            if (parsed == null) return Array.Empty<FieldsOfTelegram>();

            if (resulttype == MoMResultType.Raw)
            {
                // Raw mode uses one fixed key, so all fields land in the same row whatever their
                // storage, tariff or sub-unit.
                var thisKey = (0, 0, 0);

                fotDictionary.Add(thisKey, new FieldsOfTelegram());

                fotDictionary[thisKey].SerialNumber = gatewaySerial;
                fotDictionary[thisKey].DevicePosition = meterNotes;
                // The serial is formatted with the invariant culture; when it is null the frame
                // address is used instead, whereas Grouped mode always uses the address.
                fotDictionary[thisKey].DeviceIdentificication = parsed.Serial?.ToString(CultureInfo.InvariantCulture) ?? parsed.Address;
                fotDictionary[thisKey].Created = timestamp;
                fotDictionary[thisKey].Manufacturer = parsed.Manufacturer;
                fotDictionary[thisKey].SoftwareVersion = parsed.Version;
                fotDictionary[thisKey].DeviceType = parsed.DeviceDescription;
                fotDictionary[thisKey].AccessNumber = parsed.Acc;
                fotDictionary[thisKey].Status = parsed.Status;
                fotDictionary[thisKey].Signature = 0;
                fotDictionary[thisKey].RSSI = RSSI;
                // Marked historic whatever the storage numbers of its fields.
                fotDictionary[thisKey].HistoricValue = true;

                

                foreach (var item in parsed.Fields)
                {
                    ExtractValuefromField(item, out decimal? value, out string valuestring, out DateTime? thisdate);
                    FillFieldFromDescription(item, fotDictionary[thisKey], value, valuestring, thisdate, resulttype);
                }
            }
            else if (resulttype == MoMResultType.Grouped)
            {

                foreach (var item in parsed.Fields)
                {
                    // Error-state values are skipped only in Grouped mode; Raw mode keeps them.
                    if (item.Function == FieldFunction.ValueDuringErrorState)
                        continue;
                    (int, int, int) thisKey = BuildIndex(item);

                    // The first field seen for a key creates the row and fixes its tariff,
                    // sub-unit and historic flag; later fields with the same key only append
                    // values.
                    if (!fotDictionary.TryGetValue(thisKey, out var thisFOT))
                    {
                        thisFOT = new FieldsOfTelegram();
                        fotDictionary.Add(thisKey, thisFOT);

                        fotDictionary[thisKey].Tariff = item.Tariff;
                        fotDictionary[thisKey].SubUnit = item.SubUnit;
                        fotDictionary[thisKey].HistoricValue = (item.Storage > 0);
                        fotDictionary[thisKey].Created = timestamp;
                        fotDictionary[thisKey].DeviceIdentificication = parsed.Address;
                        fotDictionary[thisKey].SerialNumber = gatewaySerial;

                        // For this manufacturer, storage 1 is dated to midnight on the first of
                        // the month: a timestamp on day 15 at 10:30 moves back 14 days to day 1,
                        // and .Date drops the time. A date field for the same key still overwrites
                        // this, because FillFieldFromDescription sets Created whenever such a
                        // field arrives.
                        if ((parsed.Manufacturer == "KAM") && (item.Storage == 1))
                            fotDictionary[thisKey].Created = fotDictionary[thisKey].Created.AddDays(1 - fotDictionary[thisKey].Created.Day).Date;
                    }

                    ExtractValuefromField(item, out decimal? value, out string valuestring, out DateTime? thisdate);
                    FillFieldFromDescription(item, thisFOT, value, valuestring, thisdate,  resulttype);
                }
            }
            // A row is kept if any entry was appended, including null placeholders. A Grouped row
            // whose only fields were dates is dropped, since those dates only set Created.
            return fotDictionary.Values.Where(fot => fot.Measurement.Any());
        }

        /// <summary>
        /// Chooses a branch by which output ExtractValuefromField set. Numbers with a listed
        /// description are always appended, and other numbers only in Raw mode. The three date
        /// descriptions are appended in Raw mode or become Created in Grouped mode, and other dates
        /// are dropped. Non-empty text is appended only in Raw mode. As a result, Grouped rows hold
        /// only numeric values from the listed descriptions.
        /// </summary>
        static void FillFieldFromDescription(IField item,
                                            FieldsOfTelegram dataLine,
                                            decimal? value,
                                            string valuestring,
                                            DateTime? thisdate,
                                            MoMResultType resulttype)
        {
            if (value.HasValue)
            {
                switch (item.Description)
                {
                    case "Volume":
                    case "Energy":
                    case "Volume (backward flow only accumulation)":
                    case "Energy (backward flow only accumulation)":
                    case "Volume flow":
                    case "Error flags":
                    case "Units for H.C.A.":
                    case "Flow temperature":
                    case "External temperature":
                    case "Return temperature":
                    case "Relative humidity":
                        dataLine.Description.Add(item.Description);
                        dataLine.Measurement.Add(value.Value);
                        // An empty text and a null date keep TextList and DateList aligned with
                        // Measurement.
                        dataLine.TextList.Add("");
                        dataLine.DateList.Add(default);
                        dataLine.Unit.Add(item.Unit);
                        dataLine.Function.Add(item.Function);
                        dataLine.TariffList.Add(item.Tariff);
                        dataLine.SubUnitList.Add(item.SubUnit);
                        dataLine.StorageList.Add(item.Storage);
                        return;
                    default:
                        // In Grouped mode an unlisted numeric description breaks out and is
                        // dropped.
                        if (resulttype != MoMResultType.Raw)
                            break;
                        dataLine.Description.Add(item.Description);
                        dataLine.Measurement.Add(value.Value);
                        dataLine.TextList.Add("");
                        dataLine.DateList.Add(default);
                        dataLine.Unit.Add(item.Unit);
                        dataLine.Function.Add(item.Function);
                        dataLine.TariffList.Add(item.Tariff);
                        dataLine.SubUnitList.Add(item.SubUnit);
                        dataLine.StorageList.Add(item.Storage);
                        return;

                }
            }
            else if (thisdate.HasValue)
            {
                switch (item.Description)
                {
                    case "Date":
                    case "Date and time":
                    case "Extended date and time":
                        if (resulttype == MoMResultType.Raw)
                        {
                            dataLine.Description.Add(item.Description);
                            dataLine.Measurement.Add(default);
                            dataLine.TextList.Add("");
                            dataLine.DateList.Add(thisdate.Value);
                            dataLine.Unit.Add(item.Unit);
                            dataLine.Function.Add(item.Function);
                            dataLine.TariffList.Add(item.Tariff);
                            dataLine.SubUnitList.Add(item.SubUnit);
                            dataLine.StorageList.Add(item.Storage);
                        }
                        else if (resulttype == MoMResultType.Grouped)
                        {
                            // If several date fields share a key, the last one processed sets
                            // Created.
                            dataLine.Created = thisdate.Value;
                        }
                        return;
                }

            }
            else
            {
                // Unrecognised field types arrive here as "-" and so are written in Raw mode;
                // empty strings and null dates fall through and are dropped.
                if (valuestring.Length > 0 && resulttype == MoMResultType.Raw)
                {
                    dataLine.Description.Add(item.Description);
                    dataLine.Measurement.Add(default);
                    dataLine.TextList.Add(valuestring);
                    dataLine.DateList.Add(default);
                    dataLine.Unit.Add(item.Unit);
                    dataLine.Function.Add(item.Function);
                    dataLine.TariffList.Add(item.Tariff);
                    dataLine.SubUnitList.Add(item.SubUnit);
                    dataLine.StorageList.Add(item.Storage);
                }
            }
        }
        /// <summary>
        /// Resets all three outputs, then sets at most one of them from the field's runtime type.
        /// Every integer type widens to decimal. A Field&lt;DateTime?&gt; holding null leaves all
        /// three empty.
        /// </summary>
        static void ExtractValuefromField(IField item, out decimal? value, out string valuestring, out DateTime? thisdate)
        {
            value = default;
            valuestring = "";
            thisdate = default;

            switch (item)
            {
                case Field<decimal> typeddec: value = typeddec.Value; return;
                case Field<int> typedint: value = typedint.Value; return;
                case Field<short> typedshort: value = typedshort.Value; return;
                case Field<sbyte> typedsbyte: value = typedsbyte.Value; return;
                case Field<long> typedlong: value = typedlong.Value; return;
                case Field<uint> typeduint: value = typeduint.Value; return;
                case Field<ulong> typedulong: value = typedulong.Value; return;
                case Field<ushort> typedushort: value = typedushort.Value; return;
                case Field<byte> typedbyte: value = typedbyte.Value; return;
                // Bytes become uppercase hex text, e.g. { 0x1A, 0x2B } gives "1A2B".
                case Field<byte[]> typedbytearray: valuestring = Convert.ToHexString(typedbytearray.Value); return;
                case Field<DateTime?> typeddatetime: thisdate = typeddatetime.Value; return;
                case Field<string> typedstring: valuestring = typedstring.Value; return;
                case Field<EN13757DateTime> typedtime: thisdate = typedtime.Value.ToDateTime(); return;
                default: valuestring = "-"; return;
            }
        }
        /// <summary>
        /// Key order is storage, sub-unit, tariff; storage is cast from long to int.
        /// </summary>
        static (int, int, int) BuildIndex(IField field) => ((int)field.Storage, field.SubUnit, field.Tariff);
    }
}
