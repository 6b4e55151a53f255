/*
 * Hands one unframed packet to subscribers; Packet returns the stored array itself, not a copy.
 */
using System;

namespace FrameReceivers
{
	public class PacketReceivedEventArgs : EventArgs
	{
		private byte[] _packet;

		public PacketReceivedEventArgs(byte[] packet)
		{
			_packet = packet;
		}

		public byte[] Packet()
		{
			return _packet;
		}
	}
}
