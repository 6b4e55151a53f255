/*
 * Reports the output format the device confirmed, raised through the sniffer's StateChanged event.
 */
using System;

namespace FrameReceivers
{
	public class LansenSerialOutputFormatChangeEventArgs : EventArgs
	{
		public LansenSerialOutputFormat NewFormat { get; }

		public LansenSerialOutputFormatChangeEventArgs(LansenSerialOutputFormat newFormat)
		{
			NewFormat = newFormat;
		}
	}
}
