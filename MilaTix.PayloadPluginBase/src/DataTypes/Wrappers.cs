/*
 * Gathers the shared types of the payload model: authentication data, the data frame that carries
 * a parsed IFrame with its reception context, date and span shapes, a radio module, and the enums
 * that classify frames, errors and value extensions. ValueExtensionExtensions turns ValueExtension
 * codes into text and treats one fixed numeric band as manufacturer specific.
 */
using System;
using System.Collections.Generic;

namespace MilaTix.PayloadPluginBase.DataTypes
{
    /// <summary>
    /// FragmentationControl is non-nullable, so every implementation returns a number for it even
    /// when the nullable members are null.
    /// </summary>
    public interface IAutheticationFragmentationData
    {
        /// <summary>
        /// Returned as a span, which cannot be stored in a class field, so each access builds the
        /// span from storage held by the implementation.
        /// </summary>
        ReadOnlySpan<byte> CMAC { get; }
        int FragmentationControl { get; }
        int? KeyInformation { get; }
        int? MessageControl { get; }
        uint? MessageCounter { get; }
        int? MessageLength { get; }
        MessageAuthenticationStatus MessageAuthenticationStatus { get; }
    }

    /// <summary>
    /// Carries the parsed IFrame together with reception data; Frame is settable so the parsed
    /// result can be attached after creation, and ParseExceptions is a mutable list.
    /// </summary>
    public interface IDataFrame
    {
        IFrame Frame { get; set; }
        FrameFormat FrameFormat { get; }
        int Length { get; }
        ICollection<LinkAddress> Links { get; }
        MbusMode MbusMode { get; }
        IList<Exception> ParseExceptions { get; }
        FrameFormat RawFormat { get; }
        string RawFormatDescription { get; }
        int? RSSI { get; }
        double? SNR { get; }
        DateTime Timestamp { get; }

        byte[] GetRawFrame();
    }

    /// <summary>
    /// Unknown is 0, the default of an unset ContentType.
    /// </summary>
    public enum ContentType
    {
        Unknown = 0,
        FullFrame = 1,
        CompactFrame = 2,
        FormatFrame = 3
    }

    /// <summary>
    /// Values are explicit, so a raw number cast to EncryptionMode matches a member only when equal
    /// to one of them; UnknownEncryption is -1, so default(EncryptionMode) is Unencrypted.
    /// </summary>
    public enum EncryptionMode
    {
        UnknownEncryption = -1,
        Unencrypted = 0x00,
        Mode5 = 5,
        Mode7 = 7,
        Mode8 = 8,
        Mode9 = 9,
        Mode10 = 10,
        ProprietaryBMeters = 0x1006,
        ProprietaryRealData = 0x1010,
        TsUnbMac = 8192,
        EllAesCtr = 0x8D01
    }

    /// <summary>
    /// Members take implicit values in declaration order, so Unknown is 0, the default of
    /// ErrorFlag.Severity, and reordering changes stored numbers.
    /// </summary>
    public enum ErrorFlagSeverity
    {
        Unknown,
        Warning,
        Error,
        Alarm,
        Information
    }

    public enum ErrorFlagCategory
    {
        /// <summary>
        /// Implicit values run from Unknown = 0 to FlowBlocked = 18; inserting a member earlier
        /// shifts every later number.
        /// </summary>
        Unknown,
        Other,
        Tamper,
        HardwareOrSofwareError,
        SensorOutOfRange,
        Dry,
        Overflow,
        Underflow,
        Leakage,
        NoFlow,
        ReverseFlow,
        PowerFault,
        PowerLow,
        ClockOutOfSync,
        NotCalibrated,
        ServiceRequired,
        FlowSensingError,
        LifetimeExceeded,
        FlowBlocked
    }


    public enum ErrorSource
    {
        /// <summary>
        /// Other is -1, so the rest count from zero: Status = 0 is the default, ErrorFlagsField =
        /// 1, ManufacturerSpecific = 2, BasicAnalytics = 3, ParserError = 4.
        /// </summary>
        Other = -1,
        Status,
        ErrorFlagsField,
        ManufacturerSpecific,
        BasicAnalytics,
        ParserError
    }

    /// <summary>
    /// DIF bits 4-5, used to determine the function of a record
    /// </summary>
    public enum FieldFunction
    {
        /// <summary>
        /// default and most common
        /// </summary>
        Instantaneous = 0,
        /// <summary>
        /// The four values fill the two bits, e.g. bits 4-5 holding binary 10 give 2, Minimum.
        /// </summary>
        Maximum = 1,
        Minimum = 2,
        ValueDuringErrorState = 3
    }

    public enum FrameFormat
    {
        /// <summary>
        /// Unknown = 0 is the default; later members count up in declaration order, so
        /// NoCRCNoLength is 12.
        /// </summary>
        Unknown,
        FormatA,
        FormatB,
        FormatC,
        NoCRC,
        Wired,
        ElvacoLora,
        BareApplication,
        OmsOverLoRa,
        MiotyFixedMac,
        WirelessOverWired,
        ElvacoWirelessOverWired,
        NoCRCNoLength
    }

    /// <summary>
    /// Combination of C field transmit direction and function code
    /// 
    /// Private and Manufacturer-specific functions are not specified in EN13757-2
    /// </summary>
    public enum FrameType
    {
        /// <summary>
        /// Unknown is 0, so an unset FrameType reads as Unknown; members take values 0 to 19 in
        /// declaration order, ending at Control.
        /// </summary>
        Unknown,
        SendNKE,
        SendUserData,
        SendNoReply,
        SendInstallationRequest,
        AccessNoReply,
        AccessDemand,
        RequestUserData1,
        RequestUserData2,
        Ack,
        ConfirmInstallation,
        ResponseUserData,
        Response,
        Error,
        Access,
        Acknowledge,
        Command,
        CommandNoReply,
        DataOnly,
        Control
    }

    public enum MbusMode
    {
        /// <summary>
        /// Unknown = 0 is the default for ITelegram and IDataFrame modes; SplittingModeB, last, is
        /// 12.
        /// </summary>
        Unknown,
        ModeS1,
        ModeS2,
        ModeT1,
        ModeT2,
        ModeC1,
        ModeC2,
        ModeN1,
        ModeN2,
        Wired,
        SplittingMode,
        BurstMode,
        SplittingModeB
    }

    /// <summary>
    /// Each date part is nullable so a partial date can be held, and ToDateTime returns a nullable
    /// DateTime for parts that do not form a full value.
    /// </summary>
    public interface IPayloadDateTime
    {
        int? Day { get; }
        bool HasSecond { get; }
        bool HasTime { get; }
        int? Hour { get; }
        int? Minute { get; }
        int? Month { get; }
        int? Second { get; }
        int? TimeOffset { get; }
        bool Valid { get; }
        int? Year { get; }

        DateTime? ToDateTime();
        /// <summary>
        /// Redeclaring ToString makes a text form part of the contract, though every object already
        /// has one.
        /// </summary>
        string ToString();
    }


    /// <summary>
    /// Count units of Spacing, e.g. Count 15 with Minutes; both are settable, as IField.Offset uses
    /// them.
    /// </summary>
    public interface IPayloadTimeSpan
    {
        int Count { get; set; }
        TimeSpacing Spacing { get; set; }
    }


    public interface IRadioModule
    {
        /// <summary>
        /// Unlike the nullable Device, Serial and Version on IFrame, these are plain ints, so a
        /// radio module always returns a number for each.
        /// </summary>
        int Device { get; }
        string Manufacturer { get; }
        bool UniqueAddress { get; }
        int Serial { get; }
        int Version { get; }
    }

    public enum TimeSpacing
    {
        /// <summary>
        /// Seconds is 0 and the default; Array, last, is 6.
        /// </summary>
        Seconds,
        Minutes,
        Hours,
        Days,
        HalfMonth,
        Months,
        Array
    }

    public enum ValueExtension
    {
        /// <summary>
        /// Explicit numbers let a code be cast straight to a member; an undefined code still casts,
        /// and ToExpandedString then shows its number.
        /// </summary>
        Unknown = 0,

        CompactProfile = 0x1F,
        CompactProfileInverse = 0x13,
        CompactProfileWithRegisters = 0x1E,

        StandardConformant = 0x1D,
        /// <summary>
        /// First value of the band 256 to 383 (0x100 to 0x17F) that IsManufacturerSpecific accepts.
        /// </summary>
        ManufacturerSpecific = 0x100,

        /// <summary>
        /// 0x200 is 512, above 383, so Increments and every later member are not manufacturer
        /// specific.
        /// </summary>
        Increments = 0x200,
        Decrements = 0x201,
        SignedDifference = 0x202,

        /// <summary>
        /// Decoder flags without a VIFE code of their own; they sit above the manufacturer
        /// specific range, clear of every code cast directly from a VIFE.
        /// </summary>
        VendorSpecific_AddInvertedValue = 0x203,
        L1_PHASE = 0x204,
        L2_PHASE = 0x205,
        L3_PHASE = 0x206,
        FlowTemperatureSigned = 0x207,
        ReturnTemperatureSigned = 0x208,
        EnergyBackwardAccumulation = 0x209
    }

    public static class ValueExtensionExtensions
    {
        public static bool IsManufacturerSpecific(this ValueExtension ve)
        {
            // Both bounds are inclusive: 0x100 and 0x17F return true, 0x180 returns false.
            if ((int)ve >= 256 && (int)ve <= 383)
                return true;
            return false;
        }

        public static string ToExpandedString(this ValueExtension ve)
        {
            // Every branch overwrites this value, so the method never returns the empty string.
            var description = string.Empty;

            // Only the three compact profiles, the three difference profiles and the manufacturer
            // band get tailored text; StandardConformant, Unknown and the phase, temperature and
            // decoder flags fall to the Unknown form.
            switch (ve)
            {
                case ValueExtension.CompactProfile:
                    description = "Compact profile";
                    break;
                case ValueExtension.CompactProfileInverse:
                    description = "Compact profile inversed order";
                    break;
                case ValueExtension.CompactProfileWithRegisters:
                    description = "Compact profile with registers";
                    break;

                case ValueExtension.Increments:
                    description = "Incrementing profile";
                    break;
                case ValueExtension.Decrements:
                    description = "Decrementing profile";
                    break;
                case ValueExtension.SignedDifference:
                    description = "Signed difference profile";
                    break;
                default:
                    if (ve.IsManufacturerSpecific())
                        description = $"Manufacturer specific #{(int)ve - 256:X2}";
                    else
                        description = $"Unknown #{ve}";
                    break;
            }

            return description;
        }
    }
}
