/*
 * Describes one received telegram with its reception details and raw bytes.
 */
using System;
using System.Collections.Generic;

namespace MilaTix.PayloadPluginBase.DataTypes
{
    public interface ITelegram
    {
        string Address { get; }
        int? DeviceType { get; }
        int? DeviceVersion { get; }
        /// <summary>
        /// The getter returns the dictionary itself, so callers can add or remove entries even
        /// though the property has no setter.
        /// </summary>
        Dictionary<string, string> ExtraData { get; }
        /// <summary>
        /// FrameFormat, WrittenFormat and MbusMode are the only settable members.
        /// </summary>
        FrameFormat FrameFormat { get; set; }
        string Manufacturer { get; }
        MbusMode MbusMode { get; set; }
        int? RSSI { get; }
        double? SNR { get; }
        double? EqSNR { get; }
        DateTime Timestamp { get; }
        FrameFormat WrittenFormat { get; set; }

        byte[] GetRawData();
    }
}
