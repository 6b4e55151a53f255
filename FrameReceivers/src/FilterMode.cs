/*
 * Filter choices a sniffer device may list and accept through SetFilterMode.
 */
namespace FrameReceivers
{
	public enum FilterMode
	{
		NoFilter,
		OnlyOMS
	}
}
