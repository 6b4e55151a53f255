/*
 * Radio reception modes that SetMode requests and mode events report.
 */
namespace FrameReceivers
{
	public enum RadioReceiverMode
	{
		ModeTC,
		ModeS
	}
}
