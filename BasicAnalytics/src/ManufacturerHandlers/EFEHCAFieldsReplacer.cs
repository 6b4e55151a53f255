/*
 * Rebuilds an EFE HCA frame's field list in order, renaming one field and passing every other
 * field through unchanged. A byte field "Manufacturer specific field" at subunit 0 and storage 0
 * with an instantaneous function becomes a byte field named "Status".
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System.Collections.Generic;

namespace BasicAnalytics.ManufacturerHandlers
{
    /// <summary>
    /// Fields replacer for EFE Elektronik HCA devices.
    /// </summary>
    internal sealed class EFEHCAFieldsReplacer : IFieldsReplacer
    {
        /// <inheritdoc/>
        public void HandleFrame(Frame frame)
        {
            List<IField> oldList = new(frame.Fields);

            frame.Fields.Clear();

            foreach (IField field in oldList)
            {
                string fieldDescription = field.Description;
                int fieldSubunit = field.SubUnit;
                long fieldStorage = field.Storage;

                if (fieldDescription == "Manufacturer specific field" && fieldSubunit == 0 && fieldStorage == 0 && field is Field<byte> && field.Function == FieldFunction.Instantaneous)
                {
                    // The value and function are copied, and subunit, storage and tariff are
                    // written as 0 with no unit.
                    frame.Fields.Add(new Field<byte>((field as Field<byte>)!.Value, "Status", null, 0, 0, 0, 0, (int)field.Function));
                }
                else
                {
                    frame.Fields.Add(field);
                }
            }
        }
    }
}
