/*
 * Serial output formats; each value is sent and read back as one byte.
 */
#pragma warning disable CS1591	//not all enum elements need to be commented

namespace FrameReceivers
{
	public enum LansenSerialOutputFormat
	{
		OldFormat = 0,
		WithRoutingAndLength = 1,
		DongleFormat = 2,
		FullFormat = 3,
		FullWithMode = 4,
		WithMbusInfo = 5
	}
}
