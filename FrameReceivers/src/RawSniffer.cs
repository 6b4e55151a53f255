/*
 * Passes unparsed length-prefixed frames from a serial port straight to NewFrame, without RSSI,
 * routing or mode data, and accepts no settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FrameReceivers
{
	public sealed class RawSniffer : ISnifferDevice, IDisposable
	{
		public event EventHandler<DataFrameEventArgs>? NewFrame;
		public event EventHandler<EventArgs>? StateChanged;

		private static readonly FilterMode[] _filterModes = [FilterMode.NoFilter];

		private readonly SerialProcessor _packetProcessor;
		private readonly string _portName;
		private readonly int _baudrate;

		public IReadOnlyCollection<FilterMode> SupportedFilterModes => _filterModes;

		public RawSniffer(string portName, int baudrate)
		{
			_portName = portName ?? throw new ArgumentNullException(nameof(portName));
			_baudrate = baudrate;

			// RawFrameHandler cuts frames at a length byte followed by 0x44 and adds no framing to
			// outgoing data.
			_packetProcessor = new SerialProcessor(
				_portName,
				new RawFrameHandler(),
				_baudrate
			);
			_packetProcessor.PacketReceived += PacketProcessor_PacketReceived;
		}
		private void PacketProcessor_PacketReceived(object? sender, PacketReceivedEventArgs e)
		{
			// The reception time becomes the moment of this call, with format and mode left
			// Unknown.
			var ev = new DataFrameEventArgs(e.Packet());
			NewFrame?.Invoke(this, ev);
		}

		public async Task Run()
		{
			await _packetProcessor.Run().ConfigureAwait(false);
		}

		public async Task StopDevice()
		{
			await _packetProcessor.Stop().ConfigureAwait(false);
		}

		/// <summary>
		/// Does nothing: only NoFilter is listed, and this class queues no commands.
		/// </summary>
		public void SetFilterMode(FilterMode fm)
		{
		}

		public void SetMode(RadioReceiverMode mode)
		{
		}

		public void Dispose() => _packetProcessor.Dispose();
	}
}
