using System.Collections.Generic;
using System;

namespace FrameReceivers
{
	/// <summary>
	/// Vireo frames are a length byte, 0x44 and the content, followed by RSSI, mode and a final
	/// 'O'.
	/// </summary>
	public class VireoFrameHandler : IFrameHandler
	{
		private readonly List<byte> buffer = [];

		public void AddData(IEnumerable<byte> data)
		{
			buffer.AddRange(data);
		}

		public byte[] AddFraming(ReadOnlySpan<byte> data)
		{
			// Vireo device does not need framing
			// Return the data as is
			return data.ToArray();
		}

		public byte[]? GetNextFrame()
		{
			// The 0x44 follows its length byte, so the search starts at index 1: a length byte of 0x44
			// is not taken for the 0x44, and one at index 0 (the port opened mid-frame) starts no frame
			var startIndex = buffer.Count > 1 ? buffer.IndexOf(0x44, 1) : -1;
			
			if (startIndex > 0)
			{
				var packetLength = buffer[startIndex - 1];

				// Ensure there's enough data for the full packet plus RSSI, mode and end byte
				if (buffer.Count >= packetLength + startIndex + 3 && buffer[packetLength + startIndex + 2] == 0x4F /*'O'*/)
				{
					var frame = new byte[packetLength + 4]; // length byte, content, RSSI, mode and end byte
					buffer.CopyTo(startIndex - 1, frame, 0, packetLength + 4);
					// Removes the leading junk and the whole frame, including the last three
					// bytes.
					buffer.RemoveRange(0, packetLength + startIndex + 3);
					return frame;
				}
				else if (buffer.Count >= packetLength + startIndex + 3)
				{
					// No end byte where the length puts it, so this 0x44 starts no frame either
					buffer.RemoveRange(0, startIndex + 1);
					return GetNextFrame();
				}
			}

			return null;
		}

		public void Reset()
		{
			buffer.Clear();
		}
	}
}
