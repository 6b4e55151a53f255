/*
 * Holds the fields of an authentication and fragmentation layer as get-only values. Only the
 * message authentication status can change after construction. Decryptor.VerifyCMAC sets it to
 * Verified or Invalid once it has compared the CMAC.
 */
using System;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL
{
    public class AutheticationFragmentationData : IAutheticationFragmentationData
    {
        public AutheticationFragmentationData(
        int fragmentationControl, 
        int? messageControl = null, 
        uint? messageCounter = null, 
        byte[]? cmac = null, 
        int? messageLength = null, 
        int? keyInformation = null,
        MessageAuthenticationStatus macStatus = MessageAuthenticationStatus.Unverified)
        {
            FragmentationControl = fragmentationControl;
            MessageControl = messageControl;
            MessageCounter = messageCounter;
            _cmac = cmac;
            MessageLength = messageLength;
            KeyInformation = keyInformation;
            _macStatus = macStatus;
        }

        public int FragmentationControl { get; }
        public int? MessageControl { get; }
        public uint? MessageCounter { get; }
        public int? MessageLength { get; }
        public int? KeyInformation { get; }
        
        /// <summary>
        /// Null when no CMAC was passed in. The CMAC span is then empty, and VerifyCMAC returns
        /// null for an empty CMAC without checking anything.
        /// </summary>
        readonly byte[]? _cmac;
        public ReadOnlySpan<byte> CMAC => _cmac;

        /// <summary>
        /// Starts as the constructor argument, which defaults to Unverified. It is the only state
        /// of this type that has a setter.
        /// </summary>
        MessageAuthenticationStatus _macStatus;

        public MessageAuthenticationStatus MessageAuthenticationStatus => _macStatus;

        public void SetMessageAuthenticationStatus(MessageAuthenticationStatus status)
        {
            _macStatus = status;
        }
    }
}
