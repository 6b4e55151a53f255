/*
 * Runs its own serial loop for a device that is first set up through ASCII text lines and then
 * streams binary frames. RunLoop waits for a banner line, sends the output and sniff commands, and
 * checks each reply through WaitForResponse. It then writes queued commands and feeds bytes to
 * VireoFrameHandler, whose frames OnPacketReceived turns into NewFrame events. On cancellation it
 * sends a command to leave sniff mode.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using MilaTix.PayloadPluginBase.DataTypes;

namespace FrameReceivers
{
	public sealed class WeptechVireo : ISnifferDevice, IDisposable
	{
		private const int BUFFER_SIZE = 512;
		public event EventHandler<EventArgs>? StateChanged;
		public event EventHandler<DataFrameEventArgs>? NewFrame;

		private readonly CancellationTokenSource _tokenSource = new();
		private Task? _serialTask;
		private readonly ConcurrentQueue<byte[]> _commands = new();
		private readonly VireoFrameHandler _frameHandler;
		private readonly string _portName;
		private int _runTest = 0;

		private void OnPacketReceived(byte[] frame)
		{
			// Frames from VireoFrameHandler end with RSSI, a mode letter and the 0x4F end byte, so
			// these are read from the end; the whole frame, trailer included, goes to subscribers.
			var rssi = (int)(sbyte)frame[^3];
			var mode = frame[^2] switch
			{
				0X53 /*'S'*/ => MbusMode.ModeS1,
				0X54 /*'T'*/ => MbusMode.ModeT1,
				0X43 /*'C'*/ => MbusMode.ModeC1,
				_ => MbusMode.Unknown
			};

			var dataFrame = new DataFrameEventArgs(
				frameBytes: frame,
				rssi: rssi,
				receptionTime: DateTime.UtcNow,
				mbusMode: mode
			);

			NewFrame?.Invoke(this, dataFrame);
		}

		public WeptechVireo(string portName)
		{
			_frameHandler = new VireoFrameHandler();
			_portName = portName ?? throw new ArgumentNullException(nameof(portName));
		}

		private const string SNIFF_RESPONSE_LINE1 = "Sniff mode:";
		private const string SNIFF_RESPONSE_LINE2 = " Enable";
		private const string UNKNOWN_COMMAND_ERROR = " Error: Unknown command! -> H for Help";

		private static readonly FilterMode[] _filterModes = [FilterMode.NoFilter];
		public IReadOnlyCollection<FilterMode> SupportedFilterModes => _filterModes;
		public void SetFilterMode(FilterMode fm)
		{
			// not supported
		}

		/// <summary>
		/// Commands pass unchanged and are written by the loop between reads.
		/// </summary>
		public void Send(ReadOnlySpan<byte> packet)
		{
			_commands.Enqueue(
				_frameHandler.AddFraming(packet)
			);
		}

		/// <summary>
		/// Any other mode sends nothing.
		/// </summary>
		public void SetMode(RadioReceiverMode mode)
		{
			switch (mode)
			{
				case RadioReceiverMode.ModeTC:
					Send(Encoding.ASCII.GetBytes("MTCO\n"));
					break;

				case RadioReceiverMode.ModeS:
					Send(Encoding.ASCII.GetBytes("MSO\n"));
					break;
			}
		}

		public async Task Run()
		{
			// Same single-start guard as SerialProcessor.Run: one loop per instance, shared by
			// every caller.
			if (Interlocked.CompareExchange(ref _runTest, 1, 0) == 0)
			{
				_serialTask = Task.Run(RunLoop, _tokenSource.Token);
			}
			else
				SpinWait.SpinUntil(() => Volatile.Read(ref _serialTask) != null);

			await _serialTask!.ConfigureAwait(false);
		}

		private void RunLoop()
		{
			// Hardware handshake is always on for this device.
			using var serialPort = new SerialPort(_portName, 115200, Parity.None, 8)
			{
				DtrEnable = true,
				RtsEnable = true,
				Handshake = Handshake.RequestToSend,
			};
			serialPort.Open();

			var buffer = new byte[BUFFER_SIZE];

			var frameHandler = _frameHandler;

			frameHandler.Reset();

			using var stream = serialPort.BaseStream;
			// Each setup line may take up to two seconds; a silent device makes WaitForResponse
			// return false at the first timeout.
			stream.ReadTimeout = 2000;

			using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true); //don't close stream on dispose
			// The result is ignored, so setup goes on even if the banner line never shows.
			WaitForResponse(reader, "--------------------------------------------------------------------------------------------------------------");
			stream.Write(Encoding.ASCII.GetBytes("O4\n"));
			if (!WaitForResponse(reader, "Telegram output mode:"))
				throw new SnifferException("Unable to set output mode, please verify settings and try connecting again");
			stream.Write(Encoding.ASCII.GetBytes("SE\n"));
			// Sniff mode counts as on only after both lines arrive in order; other lines in
			// between are skipped.
			if (!WaitForResponse(reader, SNIFF_RESPONSE_LINE1))
				throw new SnifferException("Unable to activate sniff mode, please verify settings and try connecting again");
			if (!WaitForResponse(reader, SNIFF_RESPONSE_LINE2))
				throw new SnifferException("Unable to activate sniff mode, please verify settings and try connecting again");
			
			// A shorter timeout for the frame loop, so cancellation is checked about once a
			// second.
			stream.ReadTimeout = 1000;

			while (!_tokenSource.IsCancellationRequested)
			{
				while (_commands.TryDequeue(out var command))
				{
					stream.Write(command, 0, command.Length);
					Thread.Sleep(50);
				}

				var bytesRead = 0;

				try
				{
					bytesRead = stream.Read(buffer, 0, BUFFER_SIZE);

					frameHandler.AddData(buffer.Take(bytesRead));
				}
				catch (TimeoutException)
				{
				}

				byte[]? frame;

				if (bytesRead > 0)
				{
					while ((frame = frameHandler.GetNextFrame()) != null)
						OnPacketReceived(frame);
				}
			}
			// Turn sniff mode off
			stream.Write(Encoding.ASCII.GetBytes("SD\n"));
		}

		/// <summary>
		/// Lines must match exactly, leading spaces included. Returns false on timeout or
		/// cancellation, and throws on the unknown-command reply or at end of stream.
		/// </summary>
		private bool WaitForResponse(StreamReader reader, string response)
		{
			bool found = false;
			try
			{
				while (!found && !_tokenSource.IsCancellationRequested)
				{
					string? line = reader.ReadLine();

					if (line == UNKNOWN_COMMAND_ERROR)	// device is in bad state we need to throw so application can attempt to check and restore state
						throw new SnifferException("Device in bad state, please try reopening port");

					if (line == null)	//stream closed, happens if device is disconnected while sending
						throw new SnifferException("Serial port closed unexpectedly");

					if (line == response)
						found = true;
				}
			}
			catch (TimeoutException)
			{
			}
			return found;
		}

		/// <summary>
		/// Does nothing if Run was never called; otherwise it waits for the loop to finish,
		/// including the sniff-off write.
		/// </summary>
		public async Task StopDevice()
		{
			if (_serialTask != null)
			{
				await _tokenSource.CancelAsync().ConfigureAwait(false);
				await _serialTask.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Disposes only the cancellation source; StopDevice after this throws when it cancels.
		/// </summary>
		public void Dispose() => _tokenSource.Dispose();
	}
}
