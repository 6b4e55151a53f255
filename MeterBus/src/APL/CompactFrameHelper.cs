using System;
using MilaTix.PayloadPluginBase.DataTypes;
using MeterBus.APL;

namespace MeterBus.APL
{
    /// <summary>
    /// Helper for compact frames, which reuse a known format description in place of the data
    /// headers.
    /// </summary>
    public static class CompactFrameHelper
    {
        /// <summary>
        /// Parse compact frame data
        /// EN13757-3:2018 Section 13.2.3.2 - compact frame must have NoHeader frame content
        /// </summary>
        public static bool ParseCompactFrameData(Frame frame, ReadOnlySpan<byte> format)
        {
            if (frame == null)
                return false;

            // Compact frames must carry no header, so any other content type is rejected without
            // touching the frame.
            if (frame.FrameContent != ContentType.CompactFrame)
                return false;   // Has header or not applicable - cannot use compact frame

            // The format describes the layout of the payload, which carries no field headers of
            // its own.
            frame.HandlePayload(format);
            return true;
        }
    }
}
