/*
 * Runs a background loop that owns a serial port. Each pass writes the queued commands, reads up
 * to 512 bytes with a one-second timeout, feeds them to an IFrameHandler and raises PacketReceived
 * for every complete frame it yields. Send may be called from any thread because commands go
 * through a concurrent queue. PacketReceived is raised on the loop's thread, so a slow handler
 * delays reading. SynchronousHDLCHandler splits frames on 0x7e flags and handles 0x7d escapes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FrameReceivers
{
	/// <summary>
	/// Splits the incoming byte stream into frames and wraps outgoing commands; GetNextFrame
	/// returns null when no complete frame is buffered.
	/// </summary>
	public interface IFrameHandler
	{
		void AddData(IEnumerable<byte> data);
		byte[]? GetNextFrame();
		byte[] AddFraming(ReadOnlySpan<byte> data);
		public void Reset();
	}

	public sealed class SerialProcessor : IDisposable
	{
		private const int BUFFER_SIZE = 512;

		public event EventHandler<PacketReceivedEventArgs>? PacketReceived;

		private readonly CancellationTokenSource _tokenSource = new();
		private Task? _serialTask;
		private readonly ConcurrentQueue<byte[]> _commands = new();
		private int _runTest = 0;
		private readonly IFrameHandler _frameHandler;

		public string Port { get; }
		public int BaudRate { get; }
		public bool HandshakeEnable { get; }

		public SerialProcessor(string port, IFrameHandler handler, int baudRate = 115200, bool handshake = false)
		{
			_frameHandler = handler ?? throw new ArgumentNullException(nameof(handler));
			Port = port ?? throw new ArgumentNullException(nameof(port));
			BaudRate = baudRate;
			HandshakeEnable = handshake;
		}

		public void Send(ReadOnlySpan<byte> packet)
		{
			_commands.Enqueue(
				_frameHandler.AddFraming(packet)
			);
		}

		public async Task Run()
		{
			// The first caller starts the loop; later callers spin until the task is stored and
			// then await the same task. The flag is never reset and the token stays cancelled
			// after Stop, so an instance runs only once.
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
			using var serialPort = new SerialPort(Port, BaudRate, Parity.None, 8);
			if (HandshakeEnable)
			{
				serialPort.DtrEnable = true;
				serialPort.RtsEnable = true;
				serialPort.Handshake = Handshake.RequestToSend;
			}
			serialPort.Open();
			
			var buffer = new byte[BUFFER_SIZE];
			
			var frameHandler = _frameHandler;
			
			frameHandler.Reset();

			using Stream stream = serialPort.BaseStream;
			// The timeout bounds each wait, so cancellation and queued commands are checked about
			// once a second.
			stream.ReadTimeout = 1000;
			
			while (!_tokenSource.IsCancellationRequested)
			{
				while (_commands.TryDequeue(out var command))
				{
					stream.Write(command, 0, command.Length);
					// A 50 ms pause follows each command before the next write or read.
					Thread.Sleep(50);
				}

				var bytesRead = 0;
				
				try
				{
					bytesRead = stream.Read(buffer, 0, BUFFER_SIZE);

					// Only timeouts are caught; any other I/O error ends the loop and faults the
					// task that Run awaits.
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
		}

		private void OnPacketReceived(byte[] data)
		{
			PacketReceived?.Invoke(this, new PacketReceivedEventArgs(data));
		}

		public async Task Stop()
		{
			if (_serialTask != null)
			{
				// Returns once the loop sees the cancellation, which can take up to one read
				// timeout.
				await _tokenSource.CancelAsync().ConfigureAwait(false);
				await _serialTask.ConfigureAwait(false);
			}
		}

		public void Dispose() => _tokenSource.Dispose();
	}

	public class SynchronousHDLCHandler : IFrameHandler
	{
		private readonly List<byte> buffer;

		public SynchronousHDLCHandler()
		{
			buffer = new List<byte>(512);
		}

		public void AddData(IEnumerable<byte> data)
		{
			buffer.AddRange(data);
		}

		/// <summary>
		/// Example: the payload 0x38 0x7e becomes 0x7e 0x38 0x7d 0x5e 0x7e.
		/// </summary>
		public byte[] AddFraming(ReadOnlySpan<byte> data)
		{
			var body = ByteStuff(data);

			// set framing
			body.Insert(0, 0x7e);
			body.Add(0x7e);

			return [.. body];
		}

		private static List<byte> ByteStuff(ReadOnlySpan<byte> data)
		{
			var body = new List<byte>(data.Length + 3);

			foreach(var b in data)
			{
				switch(b)
				{
					case 0x7d:
					case 0x7e:
						body.Add(0x7d);
						body.Add((byte)(b ^ 0x20));
						break;

					default:
						body.Add(b);
						break;
				}
			}

			return body;
		}

		public byte[]? GetNextFrame()
		{
			// Bytes before the first flag are dropped; with no flag at all, every buffered byte
			// goes.
			var startPos = buffer.IndexOf(0x7e);

			if (startPos > 0)
			{
				buffer.RemoveRange(0, startPos);
			}
			else if (startPos < 0)
			{
				buffer.Clear();
			}

			if (buffer.Count < 2)
				return null;

			startPos = buffer.IndexOf(0x7e, 1);
			// Back-to-back flags hold no frame, so extra flags are removed until a flag follows at
			// least one data byte.
			while (startPos == 1)
			{
				buffer.RemoveRange(0, 1);
				startPos = buffer.IndexOf(0x7e, 1);
			}

			if (startPos > 1)
			{
				var packet = ByteUnstuff(buffer, 1, startPos - 1);

				// The closing flag stays, so a flag shared by two frames starts the next one.
				buffer.RemoveRange(0, startPos);

				return packet;
			}

			return null;
		}

		/// <summary>
		/// Unescapes data[min..max] inclusive. An escape consumes two inputs, and the array is
		/// trimmed to the bytes written, so 0x7d 0x5d 0x01 gives 0x7d 0x01.
		/// </summary>
		private static byte[] ByteUnstuff(List<byte> data, int min, int max)
		{
			var buffer = new byte[max - min + 1];

			int i, j;
			for (i = min, j = 0; i <= max; i++, j++)
			{
				if (data[i] == 0x7d)
				{
					i++;
					buffer[j] = (byte)(data[i] ^ 0x20);
				}
				else
				{
					buffer[j] = data[i];
				}
			}

			Array.Resize(ref buffer, j);

			return buffer;
		}

		public void Reset()
		{
			buffer.Clear();
		}
	}
}
