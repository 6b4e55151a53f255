/*
 * Describes one decoded record of a frame: read-only description, unit, tariff, function and value
 * forms, plus settable position, timing and offset data that consumers may change after decoding.
 */
using System;
using System.Collections.Generic;

namespace MilaTix.PayloadPluginBase.DataTypes
{
    public interface IField
    {
        string Description { get; }
        string Unit { get; }
        int SubUnit { get; }
        int Tariff { get; }

        long Storage { get; set; }
        int Index { get; set; }

        FieldFunction Function { get; }

        object ValueObject { get; }
        string ValueString { get; }
        string InvariantValueString { get; }
        string FunctionString { get; }

        bool IsCompactProfile { get; }
        bool HasExtension(ValueExtension ext);
        IReadOnlyCollection<ValueExtension> ValueExtensions { get; }

        bool IsCurrentValue { get; set; }
        bool IsDueDate { get; set; }

        DateTime? TimeStamp { get; set; }
        /// <summary>
        /// Offset is a count of TimeSpacing units, e.g. Count 3 with Spacing Days.
        /// </summary>
        IPayloadTimeSpan Offset { get; set; }
    }
}
