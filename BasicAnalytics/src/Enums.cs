/*
 * Declares the contract that rewrites a frame's fields, a flags enum naming each status-byte bit,
 * and a two-value result-type enum.
 */
namespace BasicAnalytics
{
    internal interface IFieldsReplacer
    {
        void HandleFrame(MeterBus.Frame frame);
    }

    [Flags]
    public enum StatusByte
    {
        B0 = 0b_0000_0001,
        B1 = 0b_0000_0010,
        LowPower = 0b_0000_0100,
        PermanentError = 0b_0000_1000,
        TemporaryError = 0b_0001_0000,
        Mfr1 = 0b_0010_0000,
        Mfr2 = 0b_0100_0000,
        Mfr3 = 0b_1000_0000
    }

    public enum MoMResultType
    {
        Grouped,
        Raw,
    }
}
