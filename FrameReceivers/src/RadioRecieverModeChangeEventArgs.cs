/*
 * Reports a radio mode the device confirmed, through StateChanged.
 */
using System;

namespace FrameReceivers
{
	public class RadioRecieverModeChangeEventArgs : EventArgs
	{
		public RadioReceiverMode NewMode { get; }

		public RadioRecieverModeChangeEventArgs(RadioReceiverMode newMode)
		{
			NewMode = newMode;
		}
	}
}
