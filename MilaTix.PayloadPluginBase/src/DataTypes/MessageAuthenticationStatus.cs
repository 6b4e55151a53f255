/*
 * Lists the three possible results of authenticating a message.
 */
namespace MilaTix.PayloadPluginBase.DataTypes
{
    public enum MessageAuthenticationStatus
    {
        /// <summary>
        /// Zero, so an unset status defaults to Unverified.
        /// </summary>
        Unverified = 0,
        Verified,
        Invalid
    }
}
