/*
 * Authentication outcome of a frame; Unverified is 0, so an unset value reads as unverified.
 */
namespace MilaTix.PayloadPluginBase
{
    public enum MessageAuthenticationStatus
    {
        Unverified = 0,
        Verified = 1,
        Invalid = 2
    }
}
