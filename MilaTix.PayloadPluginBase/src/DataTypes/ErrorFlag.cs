/*
 * Holds one flagged condition on a frame as a mutable record, with a short text form for display.
 */
using System;

namespace MilaTix.PayloadPluginBase.DataTypes
{
    public class ErrorFlag
    {
        public string Message { get; set; }
        public string Explanation { get; set; }
        /// <summary>
        /// A new instance reports ErrorSource.Status, because Status is that enum's zero value
        /// while Other is -1; Category and Severity start as Unknown.
        /// </summary>
        public ErrorSource Source { get; set; }
        public DateTime? TimeStamp { get; set; }
        public ErrorFlagCategory Category { get; set; }
        public ErrorFlagSeverity Severity { get; set; }

        public override string ToString()
        {
            // The timestamp is appended only when present, formatted by the current culture
            // through string interpolation; with TimeStamp null the result is just "Flag: " plus
            // the message.
            if (TimeStamp.HasValue)
                return $"Flag: {Message} ({TimeStamp})";
            return $"Flag: {Message}";
        }
    }
}
