/*
 * Rewrites an EBZ frame's field list in place and keeps the original field order. The code copies
 * the current fields, clears the frame's list and then adds each field back, either unchanged or
 * as a replacement. A byte-array "Customer location" field at subunit 0 and storage 0 is replaced
 * by a string field named "Server-ID". Fields that carry an L1, L2 or L3 phase extension are
 * re-added through FieldClone with a phase suffix on the description. FieldClone falls back to the
 * same instance for value types it does not list, so those fields keep their old description.
 */
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BasicAnalytics.ManufacturerHandlers
{
    /// <summary>
    /// Fields replacer for EBZ devices.
    /// </summary>
    internal sealed class EBZFieldsReplacer : IFieldsReplacer
    {
        /// <inheritdoc/>
        public void HandleFrame(Frame frame)
        {
            // The snapshot must be taken before Clear, because clearing first would leave nothing
            // to iterate.
            List<IField> oldList = frame.Fields.ToList();

            frame.Fields.Clear();

            foreach (IField field in oldList)
            {
                string fieldDescription = field.Description;
                int fieldSubunit = field.SubUnit;
                long fieldStorage = field.Storage;

                // All three conditions must hold, so a "Customer location" at another subunit or
                // storage passes through unchanged.
                if (fieldDescription == "Customer location" && fieldSubunit == 0 && fieldStorage == 0)
                {
                    // Only the byte-array form is converted, and any other value type with this
                    // description is re-added as it is.
                    if (field is Field<byte[]> concreteField)
                    {
                        // The bytes are reversed and written as space-separated two-digit
                        // uppercase hex, so {0x01, 0x02, 0xAB} becomes "AB 02 01". Unit is null,
                        // subunit, storage, tariff and function are copied, and the argument
                        // before the tariff is 0.
                        frame.Fields.Add(new Field<string>(
                            string.Join(
                                ' ',
                                concreteField.Value.Reverse().Select(b => b.ToString("X2", CultureInfo.InvariantCulture)
                            )),
                            "Server-ID",
                            null,
                            concreteField.SubUnit,
                            concreteField.Storage,
                            0,
                            concreteField.Tariff,
                            (int)concreteField.Function
                        ));
                    }
                    else
                    {
                        frame.Fields.Add(field);
                    }
                }
                else if (field.HasExtension(ValueExtension.L1_PHASE))
                {
                    // The phases are tested in the order L1, L2, L3, so a field with several phase
                    // extensions gets only the first suffix. For example, "Voltage" becomes
                    // "Voltage (At phase L1)".
                    frame.Fields.Add(FieldClone(field, field.Description + " (At phase L1)"));
                }
                else if (field.HasExtension(ValueExtension.L2_PHASE))
                {
                    frame.Fields.Add(FieldClone(field, field.Description + " (At phase L2)"));
                }
                else if (field.HasExtension(ValueExtension.L3_PHASE))
                {
                    frame.Fields.Add(FieldClone(field, field.Description + " (At phase L3)"));
                }
                else
                {
                    frame.Fields.Add(field);
                }
            }
        }

        /// <summary>
        /// Clones the specified <see cref="IField"/>.
        /// </summary>
        /// <param name="field">The original field.</param>
        /// <param name="description">The description of the new field.</param>
        /// <returns>A clone of the original field.</returns>
        private static IField FieldClone(IField field, string? description = null) => field switch
        {
            Field<decimal> concreteField => concreteField.FieldClone(description),
            Field<byte> byteField => byteField.FieldClone(description),
            Field<uint> uintField => uintField.FieldClone(description),
            Field<ulong> ulongField => ulongField.FieldClone(description),
            Field<ushort> ushortField => ushortField.FieldClone(description),
            Field<sbyte> sbyteField => sbyteField.FieldClone(description),
            Field<int> intField => intField.FieldClone(description),
            Field<long> longField => longField.FieldClone(description),
            Field<short> shortField => shortField.FieldClone(description),
            _ => field
        };
    }
}
