/*
 * Drives a receiver over an HDLC-framed serial link: commands go out through SerialProcessor.Send,
 * and each unstuffed packet comes back to PacketProcessor_PacketReceived, which dispatches on its
 * first byte. Format and mode replies update state and raise StateChanged, while data packets are
 * parsed by HandleReceivedFrame according to the current OutputFormat, checked by CRC and raised
 * as NewFrame. Settings are only requested here, so callers learn the result from the StateChanged
 * events that follow.
 */
using static MilaTix.PayloadPluginBase.DataTypes.FrameFormat;
using static MilaTix.PayloadPluginBase.DataTypes.MbusMode;
using System;
using System.Collections.Generic;
using System.Linq;
using MeterBus;
using System.Threading.Tasks;
using MilaTix.PayloadPluginBase.DataTypes;

namespace FrameReceivers
{
	public sealed class LansenSniffer : ISnifferDevice, IDisposable
	{
		public event EventHandler<EventArgs>? StateChanged;
		public event EventHandler<DataFrameEventArgs>? NewFrame;

		/// <summary>
		/// Must match the format the device actually sends, since HandleReceivedFrame parses by it;
		/// it changes only when the device answers with an output setting response.
		/// </summary>
		public LansenSerialOutputFormat OutputFormat { get; private set; } = LansenSerialOutputFormat.DongleFormat;
		/// <summary>
		/// Command payloads without framing; SerialProcessor adds the HDLC flags and escaping when
		/// a command is queued.
		/// </summary>
		private static readonly byte[] _set_mode_tc = [21, 0x05, 0x02, 0x02, 0x01];
		private static readonly byte[] _set_mode_s =  [21, 0x05, 0x01, 0x01, 0x01];

		private static readonly byte[] _disable_oms_filter = [113, 0x03, 0x00];
		private static readonly byte[] _enable_oms_filter  = [113, 0x03, 0x01];

		private static readonly FilterMode[] _filterModes = [FilterMode.NoFilter, FilterMode.OnlyOMS];

		private readonly SerialProcessor _packetProcessor;
		private readonly string _portName;

		public LansenSniffer(string portName)
		{
			_portName = portName;

			_packetProcessor = new SerialProcessor(
				_portName,
				new SynchronousHDLCHandler(),
				115200);
			_packetProcessor.PacketReceived += PacketProcessor_PacketReceived;
		}

		private void PacketProcessor_PacketReceived(object? sender, PacketReceivedEventArgs e)
		{
			var packet = e.Packet();

			if (packet.Length == 0)
				return;

			switch (packet[0])
			{
				case 0x06: // Wireless data received - serial output #3, #5, #6 or #7
					HandleReceivedFrame(packet);
					break;

				case 0x39: // Output setting response = Serial Output Format (default = Serial output #1)
					// Accepted only when at least three bytes arrive and byte 1 is 3. Byte 2 is
					// cast with no range check, so a value outside the enum matches no case in
					// HandleReceivedFrame, and data packets are then dropped.
					if (packet.Length >= 3 && packet[1] == 3)
					{
						OutputFormat = (LansenSerialOutputFormat)packet[2];

						OnStateChanged(new LansenSerialOutputFormatChangeEventArgs(OutputFormat));
					}

					break;

				case 0x14: // Module startup information or operational settings
					if (packet.Length < 4)
					{
						break;
					}

					// Bytes 2 and 3 are matched against the same pairs the set-mode commands send;
					// any other pair raises no event.
					if (packet[2] == 2 && packet[3] == 2)
					{
						OnStateChanged(new RadioRecieverModeChangeEventArgs(RadioReceiverMode.ModeTC));
					}
					else if (packet[2] == 1 && packet[3] == 1)
					{
						OnStateChanged(new RadioRecieverModeChangeEventArgs(RadioReceiverMode.ModeS));
					}

					break;
			}
		}

		public IReadOnlyCollection<FilterMode> SupportedFilterModes => _filterModes;

		public void SetFilterMode(FilterMode fm)
		{
			switch (fm)
			{
				case FilterMode.NoFilter:
					_packetProcessor.Send(_disable_oms_filter);
					break;

				case FilterMode.OnlyOMS:
					_packetProcessor.Send(_enable_oms_filter);
					break;

				default:
					throw new SetFilterModeException("Filter mode not supported");
			}
		}

		public void SetMode(RadioReceiverMode mode)
		{
			switch(mode)
			{
				case RadioReceiverMode.ModeTC:
					_packetProcessor.Send(_set_mode_tc);
					break;

				case RadioReceiverMode.ModeS:
					_packetProcessor.Send(_set_mode_s);
					break;
			}
		}

		/// <summary>
		/// OutputFormat is not changed here; it follows only when the device's 0x39 reply arrives.
		/// </summary>
		public void SetOuputFormat(LansenSerialOutputFormat f)
		{
			byte[] buf = [0x38, 0x03, (byte)f];
			_packetProcessor.Send(buf);
		}

		/// <summary>
		/// The reception time is stamped here, after the CRC check, not when the bytes were read.
		/// </summary>
		private void OnNewFrame(byte[] frame, int? rssi = null, byte[]? routingInformation = null, MilaTix.PayloadPluginBase.DataTypes.FrameFormat frameFormat = MilaTix.PayloadPluginBase.DataTypes.FrameFormat.Unknown, MilaTix.PayloadPluginBase.DataTypes.MbusMode mbusMode = MilaTix.PayloadPluginBase.DataTypes.MbusMode.Unknown)
		{
			var eventArgs = new DataFrameEventArgs(
				frame, 
				rssi,
				routingInformation,
				DateTime.UtcNow,
				frameFormat,
				mbusMode
			);

			NewFrame?.Invoke(this, eventArgs);
		}

		private void OnStateChanged(EventArgs e)
		{
			StateChanged?.Invoke(this, e);
		}

		private void HandleReceivedFrame(byte[] p)
		{
			var format = OutputFormat;
			switch (format)
			{
				case LansenSerialOutputFormat.DongleFormat:
					// Byte 1 is the length L. The copy is bytes 1 to L-1, a CRC-16 over all but
					// the last two bytes is compared big-endian, and RSSI is the signed byte just
					// before the CRC. Example: L = 12 gives an 11-byte copy starting with 12,
					// reduced to 10.
					if (p.Length >= 2 && p[1] >= 2 && p.Length >= p[1] + 3)
					{
						Span<byte> content = p.AsSpan(1, p[1] - 1);
						var crc = CRC13757.Calculate(p.AsSpan(0, p.Length - 2));

						if (p[p.Length - 1] + (p[p.Length - 2] << 8) == crc)
						{
							var rssi = (int)(sbyte)p[p.Length - 3];

							//strip away the control field and source id (2B) of the dongle format
							var word = content.ToArray();
							word[0] -= 2;//(2B)
							OnNewFrame(
								frame: word,
								rssi: rssi
							);
						}
					}

					break;

				case LansenSerialOutputFormat.WithMbusInfo:
					// Here the copy is L bytes from byte 1, and its length byte drops by one, so L
					// = 20 gives 19. The trailer holds RSSI at p[^6], mode at p[^5] and format at
					// p[^4]; both codes are read before the CRC check but used only if it passes.
					if (p.Length >= 2 && p[1] >= 1 && p.Length >= p[1] + 6)
					{
						Span<byte> content = p.AsSpan(1, p[1]);
						var crc = CRC13757.Calculate(p.AsSpan(0, p.Length - 2));

						FrameFormat frameFormat = p[^4] switch
						{
							1 => FormatA,
							2 => FormatB,
							_ => FrameFormat.Unknown
						};

						MbusMode mbusMode = p[^5] switch
						{
							1 => ModeS1,
							2 => ModeT1,
							3 => ModeC1,
							_ => MbusMode.Unknown
						};

						if (p[p.Length - 1] + (p[p.Length - 2] << 8) == crc)
						{
							var rssi = (int)(sbyte)p[p.Length - 6];
							var word = content.ToArray();
							word[0]--;
							OnNewFrame(
								frame: word,
								rssi: rssi,
								frameFormat: frameFormat,
								mbusMode: mbusMode
							);
						}
					}

					break;

				// Packets in this format, and in any format without a case, are dropped.
				case LansenSerialOutputFormat.FullFormat:
					break;

				case LansenSerialOutputFormat.FullWithMode:
					if (p.Length >= 6 && p[1] >= 2 && p.Length >= p[1] + 2)
					{
						// Unlike the other cases, the copy starts at byte 2 and holds L-1 bytes;
						// its first byte is lowered by two.
						Span<byte> content = p.AsSpan(2, p[1] - 1);
						var crc = CRC13757.Calculate(p.AsSpan(0, p.Length - 2));
						var frameformat = p[^4] switch
						{
							1 => FormatA,
							2 => FormatB,
							_ => FrameFormat.Unknown
						};
						var mbusMode = p[^5] switch
						{
							1 => ModeS1,
							2 => ModeT1,
							3 => ModeC1,
							_ => MbusMode.Unknown
						};
						if (p[p.Length - 1] + (p[p.Length - 2] << 8) == crc)
						{
							var rssi = (int)(sbyte)p[p.Length - 6];
							var word = content.ToArray();
							word[0] -= 2;
							OnNewFrame(
								frame: word,
								rssi: rssi,
								frameFormat: frameformat,
								mbusMode: mbusMode
							);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Each task completes when the serial loop ends, through StopDevice or an exception.
		/// </summary>
		public async Task Run() => await _packetProcessor.Run().ConfigureAwait(false);
		public async Task StopDevice() => await _packetProcessor.Stop().ConfigureAwait(false);
		/// <summary>
		/// Disposes only the cancellation source, so StopDevice has to come first; cancelling a
		/// disposed source throws.
		/// </summary>
		public void Dispose() => _packetProcessor.Dispose();
	}
}
