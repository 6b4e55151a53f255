/*
 * Decodes an EYE "Manufacturer specific data" field at subunit 0 and storage 0 into decimal fields
 * and alarm flags, and keeps the raw field as well. Like the other replacers, it snapshots the
 * field list, clears it and re-adds fields in their original order. For a matching five-byte
 * value, four decoded fields are added just before the raw field. Each set bit of byte 2 adds an
 * entry to the frame's error flag list, and BuildAlarmFlag builds that entry.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System.Collections.Generic;

namespace BasicAnalytics.ManufacturerHandlers
{
    internal sealed class EYEFieldsReplacer : IFieldsReplacer
    {
        public void HandleFrame(Frame frame)
        {
            List<IField> oldList = new(frame.Fields);

            frame.Fields.Clear();

            foreach (IField field in oldList)
            {
                string fieldDescription = field.Description;
                int fieldSubunit = field.SubUnit;
                long fieldStorage = field.Storage;

                if (fieldDescription == "Manufacturer specific data" && fieldSubunit == 0 && fieldStorage == 0)
                {
                    Field<byte[]>? concreteField = (Field<byte[]>?)field;

                    // Decoding needs exactly five bytes, and any other length skips straight to
                    // re-adding the raw field.
                    if (concreteField != null && concreteField.Value.Length == 5)
                    {
                        // Bytes 0 and 1 form a little-endian 16-bit count scaled by 0.001. For
                        // example, 0x10 and 0x0C give 0x0C10 = 3088, which becomes 3.088 V.
                        decimal value = 0.001m * ((concreteField.Value[1] << 8) + concreteField.Value[0]);

                        frame.Fields.Add(new Field<decimal>(value, "Battery voltage", "V"));

                        // Byte 3 is unsigned and counts tenths, so 25 gives 2.5 and the range is 0
                        // to 25.5.
                        value = 0.1m * concreteField.Value[3];

                        frame.Fields.Add(new Field<decimal>(value, "Low temperature alarm threshold", "˚C"));

                        // The low nibble of byte 4 is added to 60, so 0x3A gives 60 + 10 = 70 and
                        // the range is 60 to 75.
                        value = 60 + (concreteField.Value[4] & 0x0F);

                        frame.Fields.Add(new Field<decimal>(value, "High humidity alarm threshold 1", "%"));

                        // The high nibble of byte 4 is added to 80, so 0x3A gives 80 + 3 = 83 and
                        // the range is 80 to 95.
                        value = 80 + (concreteField.Value[4] >> 4);

                        frame.Fields.Add(new Field<decimal>(value, "High humidity alarm threshold 2", "%"));

                        // Byte 2 is tested bit by bit and independently, so one frame can add up
                        // to eight flags. Going by the messages, bits 0 to 3 report current
                        // conditions and bits 4 to 7 report the same conditions over the previous
                        // 24 hours.
                        if ((concreteField.Value[2] & 0b00000001) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("Demounting alarm", ErrorFlagCategory.Tamper));
                        }

                        if ((concreteField.Value[2] & 0b00000010) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("Low temperature current", ErrorFlagCategory.Other));
                        }

                        if ((concreteField.Value[2] & 0b00000100) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("High humidity H1 current", ErrorFlagCategory.Other));
                        }

                        if ((concreteField.Value[2] & 0b00001000) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("High humidity H2 current", ErrorFlagCategory.Other));
                        }

                        if ((concreteField.Value[2] & 0b00010000) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("Demounting alarm during previous 24 hours", ErrorFlagCategory.Tamper));
                        }

                        if ((concreteField.Value[2] & 0b00100000) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("Low temperature during previous 24 hours", ErrorFlagCategory.Other));
                        }

                        if ((concreteField.Value[2] & 0b01000000) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("High humidity H1 during previous 24 hours", ErrorFlagCategory.Other));
                        }

                        if ((concreteField.Value[2] & 0b10000000) > 0)
                        {
                            frame.ErrorFlagList.Add(BuildAlarmFlag("High humidity H2 during previous 24 hours", ErrorFlagCategory.Other));
                        }
                    }

                    // The raw field is kept after the decoded ones whether or not decoding took
                    // place.
                    frame.Fields.Add(field);
                }
                else
                {
                    frame.Fields.Add(field);
                }
            }
        }

        /// <summary>
        /// Every alarm gets a manufacturer-specific source and information severity, and only the
        /// message and category differ.
        /// </summary>
        private static ErrorFlag BuildAlarmFlag(string message, ErrorFlagCategory category) => new()
        {
            Message = message,
            Category = category,
            Source = ErrorSource.ManufacturerSpecific,
            Severity = ErrorFlagSeverity.Information
        };
    }
}
