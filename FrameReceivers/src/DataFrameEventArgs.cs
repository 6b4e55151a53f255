/*
 * Carries one received radio frame to NewFrame subscribers, with its signal strength, optional
 * routing bytes, reception time, frame format and M-Bus mode.
 */
using System;

using MilaTix.PayloadPluginBase.DataTypes;

namespace FrameReceivers
{
	public class DataFrameEventArgs : EventArgs
	{
		public DataFrameEventArgs(byte[] frameBytes, int? rssi = default, byte[]? routingInformation = null, DateTime? receptionTime = null, FrameFormat frameFormat = FrameFormat.Unknown, MbusMode mbusMode = MbusMode.Unknown) 
		{
			_frameBytes = frameBytes ?? throw new ArgumentNullException(nameof(frameBytes));
			Rssi = rssi;
			_routingInformation = routingInformation;
			// A missing time is filled with the current UTC time when the object is built.
			ReceptionTime = receptionTime ?? DateTime.UtcNow;
			FrameFormat = frameFormat;
			MbusMode = mbusMode;
		}

		public ReadOnlyMemory<byte> FrameBytes => _frameBytes;
		public int? Rssi { get; }
		/// <summary>
		/// A null routing array becomes an empty ReadOnlyMemory.
		/// </summary>
		public ReadOnlyMemory<byte> RoutingInformation => _routingInformation;
		public DateTime ReceptionTime { get; }
		public FrameFormat FrameFormat { get; }
		public MbusMode MbusMode { get; }

		private readonly byte[] _frameBytes;
		private readonly byte[]? _routingInformation;
	}
}
