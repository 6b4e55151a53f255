using System.Collections.Generic;
using System;

namespace FrameReceivers
{
	/// <summary>
	/// Pass-through handler: no outgoing framing, and incoming frames are found from the 0x44
	/// marker that follows a length byte.
	/// </summary>
	public class RawFrameHandler : IFrameHandler
	{
		private readonly List<byte> buffer = [];

		public void AddData(IEnumerable<byte> data)
		{
			buffer.AddRange(data);
		}

		public byte[] AddFraming(ReadOnlySpan<byte> data)
		{
			return data.ToArray();
		}

		public byte[]? GetNextFrame()
		{
			// The marker follows its length byte, so the search starts at index 1: a length byte of
			// 0x44 is not taken for a marker, and a marker at index 0 (the port opened mid-frame) is
			// dropped with the next frame.
			var startIndex = buffer.Count > 1 ? buffer.IndexOf(0x44, 1) : -1;
			
			if (startIndex > 0)
			{
				var length = buffer[startIndex - 1];

				if (buffer.Count >= length + startIndex)
				{
					var frame = new byte[length + 1];
					buffer.CopyTo(startIndex - 1, frame, 0, length + 1);
					// Everything before the marker is discarded along with the frame.
					buffer.RemoveRange(0, length + startIndex);
					return frame;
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
