/*
 * Checks the AES-CMAC helper against a known test vector, and checks hex encoding and decoding
 * with spacing, case and bad input.
 */
using DataConverters;
using MilaTix.Helpers;

namespace EN13757Sniffer.Tests;

public class HelpersTests
{
    [Fact]
    public void CmacOfRfc4493Vector()
    {
        var key = Base.Decode16("2b7e1516 28aed2a6 abf71588 09cf4f3c");
        var msg = Base.Decode16("6bc1bee2 2e409f96 e93d7e11 7393172a");
        // The expected tag is the published one for this key and 16-byte message.
        Assert.Equal("070A16B46B4D4144F79BDD9DD04A287C", AesCmac.CMAC128(key, msg).Encode16());
    }

    [Fact]
    public void HexRoundTripAndErrors()
    {
        // Spaces and tabs between byte pairs are skipped, and either letter case is accepted.
        var bytes = Base.Decode16("0a 1B\t2c");
        Assert.Equal([0x0A, 0x1B, 0x2C], bytes);
        Assert.Equal("0A 1B 2C", bytes.Encode16(true));
        Assert.Equal("0A1B2C", bytes.Encode16(false));
        // An odd digit count and a non-hex digit both give a FormatException.
        Assert.Throws<FormatException>(() => Base.Decode16("ABC"));
        Assert.Throws<FormatException>(() => Base.Decode16("ZZ"));
    }
}
