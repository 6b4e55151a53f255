/*
 * Builds encrypted wireless M-Bus telegrams inside the test with .NET AES primitives and a CMAC
 * helper, then checks that the parser and Decryptor recover the same records. Every builder wraps
 * its application layer in the fixed link-layer header from LinkLayerTests.Telegram. The shared
 * Address bytes feed each IV, nonce or key derivation. AssertDecrypts is the common check: the
 * frame starts undecoded, the wrong key is refused without changing the mode, the right key
 * decodes it, and the second volume record reads 0.002. Further tests cover compact frames,
 * re-encryption round trips and the generated validation-test text.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MeterBus;
using MeterBus.Encryption;
using MeterBus.Exceptions;
using MilaTix.PayloadPluginBase.DataTypes;
using static EN13757Sniffer.Tests.LinkLayerTests;
using WirelessParser = MeterBus.Wireless.Parser;

namespace EN13757Sniffer.Tests;

public class DecryptionTests
{
    static readonly byte[] Key = Convert.FromHexString("000102030405060708090A0B0C0D0E0F");
    /// <summary>
    /// A key that differs from Key, used where decryption or MAC checks must fail and as the target
    /// key when frames are re-encrypted.
    /// </summary>
    static readonly byte[] OtherKey = new byte[16];
    /// <summary>
    /// The link-layer address bytes that Telegram writes after L and C: manufacturer, ID 12345678
    /// low byte first, version and device type.
    /// </summary>
    static readonly byte[] Address = [0x2D, 0x2C, 0x78, 0x56, 0x34, 0x12, 0x01, 0x07];

    /// <summary>
    /// CBC without padding, so plain must be whole 16-byte blocks. Plain is 2 + 12 + 2 = 16 bytes,
    /// exactly one block.
    /// </summary>
    static byte[] Cbc(byte[] key, byte[] iv, byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(plain, iv, PaddingMode.None);
    }

    // 2F 2F, two volume records, fillers to one block
    static readonly byte[] Plain = [0x2F, 0x2F, .. Volumes(2), 0x2F, 0x2F];

    /// <summary>
    /// Mode 5 IV is the address followed by eight copies of the access number 0x2A, the byte after
    /// CI 0x7A. The configuration bytes 10 05 announce mode 5 with one block.
    /// </summary>
    static byte[] Mode5Telegram() => Telegram([0x7A, 0x2A, 0x00, 0x10, 0x05, .. Cbc(Key, [.. Address, .. Enumerable.Repeat((byte)0x2A, 8)], Plain)]);

    // AFL with MCL (8 byte MAC), message counter and MAC, then mode 7 with KDF-A: keys derived from the counter
    static byte[] Mode7Telegram()
    {
        // The counter appears in the AFL and in both key derivations, so it must stay the same in
        // all three places.
        byte[] mc = [0x04, 0x03, 0x02, 0x01];
        // Derive(0) yields the encryption key and Derive(1) the MAC key. Each is a CMAC under Key
        // over the derivation byte, the counter, the ID bytes Address[2..6] and seven 0x07 bytes.
        byte[] Derive(byte d) => MilaTix.Helpers.AesCmac.CMAC128(Key, [d, .. mc, .. Address[2..6], 7, 7, 7, 7, 7, 7, 7]);
        byte[] tpl = [0x2A, 0x00, 0x10, 0x07, 0x10];
        byte[] cipher = Cbc(Derive(0), new byte[16], Plain);
        // The MAC input starts with the same 0x05 that precedes the counter in the telegram, then
        // covers the counter, CI, TPL header and ciphertext. It is cut to the eight bytes the AFL
        // carries.
        byte[] mac = MilaTix.Helpers.AesCmac.CMAC128(Derive(1), [0x05, .. mc, 0x7A, .. tpl, .. cipher])[..8];
        // The AFL length 15 counts the bytes after the length byte: 2 + 1 + 4 counter + 8 MAC.
        return Telegram([0x90, 15, 0x00, 0x2C, 0x05, .. mc, .. mac, 0x7A, .. tpl, .. cipher]);
    }

    static void AssertDecrypts(byte[] telegram, EncryptionMode mode)
    {
        var frame = WirelessParser.ParseNoCRC(telegram, Now);
        Assert.Equal(mode, frame.EncryptionMode);
        Assert.True(frame.IsDecryptable);
        Assert.False(frame.Decoded);
        // The wrong key must fail and leave the frame intact, so the right key still works on it
        // next.
        Assert.False(Decryptor.Decrypt(frame, OtherKey));
        Assert.True(Decryptor.Decrypt(frame, Key));
        Assert.Equal(mode, frame.EncryptionMode);
        Assert.True(frame.Decoded);
        // Fields[1] is the second record of Volumes(2), 2 litres, expected as 0.002.
        Assert.Equal(0.002m, Assert.IsType<Field<decimal>>(frame.Fields[1]).Value);
    }

    [Fact]
    public void Mode5() => AssertDecrypts(Mode5Telegram(), EncryptionMode.Mode5);

    [Fact]
    public void Mode7AndCmac()
    {
        AssertDecrypts(Mode7Telegram(), EncryptionMode.Mode7);
        var frame = WirelessParser.ParseNoCRC(Mode7Telegram(), Now);
        // The wrong key makes VerifyCMAC return false and marks the AFL Invalid. The right key
        // then moves the same frame to Verified.
        Assert.False(Decryptor.VerifyCMAC(frame, OtherKey));
        Assert.Equal(MessageAuthenticationStatus.Invalid, frame.AFL!.MessageAuthenticationStatus);
        Assert.True(Decryptor.VerifyCMAC(frame, Key));
        Assert.Equal(MessageAuthenticationStatus.Verified, frame.AFL.MessageAuthenticationStatus);
    }

    [Fact]
    public void EllAesCtr()
    {
        byte[] sn = [0x3C, 0x12, 0x00, 0x20];
        byte[] inner = [0x7A, 0x2A, 0x00, 0x00, 0x00, .. Volumes(2)];
        // The ELL CRC over the inner layer is prepended low byte first and encrypted along with
        // it.
        int crc = CRC13757.Calculate(inner);
        byte[] plain = [(byte)crc, (byte)(crc >> 8), .. inner];
        using var aes = Aes.Create();
        aes.Key = Key;
        // Two counter blocks (address, 0x20, sn, then block number 0 and 1) are ECB-encrypted into
        // 32 keystream bytes. The plaintext is 2 + 5 + 12 = 19 bytes, so the second block is
        // needed.
        byte[] stream = aes.EncryptEcb((byte[])[.. Address, 0x20, .. sn, 0, 0, 0, .. Address, 0x20, .. sn, 0, 0, 1], PaddingMode.None);
        // Only the CRC and the inner layer are XORed. CI, 0x20, access number 0x2A and sn stay in
        // clear.
        var telegram = Telegram([0x8D, 0x20, 0x2A, .. sn, .. plain.Select((b, i) => (byte)(b ^ stream[i]))]);
        AssertDecrypts(telegram, EncryptionMode.EllAesCtr);
        Assert.Equal(12, ((MeterBus.APL.ExtendedLinkLayerData)WirelessParser.ParseNoCRC(telegram, Now).TransportData!).Session);
    }

    [Fact]
    public void Mode9AndMode10()
    {
        byte[] plain = Volumes(2);
        byte[] cipher = new byte[plain.Length], tag = new byte[12];
        // GCM with a 12-byte tag. The nonce ends in 0 0 0 9 while the telegram carries 9 0 0 0
        // after the header, so the counter is stored in reversed byte order. The CI and header
        // bytes are the associated data.
        using (var gcm = new AesGcm(Key, 12))
            gcm.Encrypt((byte[])[.. Address, 0, 0, 0, 9], plain, cipher, tag, (byte[])[0x7A, 0x2A, 0x00, 0x00, 0x29, 12, 0]);
        AssertDecrypts(Telegram([0x7A, 0x2A, 0x00, 0x00, 0x29, 12, 0, 9, 0, 0, 0, .. cipher, .. tag]), EncryptionMode.Mode9);
        // Without the tag bit there is no tag to verify.
        Assert.False(Decryptor.Decrypt(WirelessParser.ParseNoCRC(Telegram([0x7A, 0x2A, 0x00, 0x00, 0x09, 12, 0, 9, 0, 0, 0, .. cipher]), Now), Key));
        // Plain bytes after the ciphertext are authenticated too.
        using (var gcm = new AesGcm(Key, 12))
            gcm.Encrypt((byte[])[.. Address, 0, 0, 0, 9], plain, cipher, tag, (byte[])[0x7A, 0x2A, 0x00, 0x00, 0x29, 12, 2, 0x2F, 0x2F]);
        // With the header byte set to 2, the two trailing 0x2F bytes join the associated data, so
        // the tag had to be computed over them.
        Assert.True(Decryptor.Decrypt(WirelessParser.ParseNoCRC(Telegram([0x7A, 0x2A, 0x00, 0x00, 0x29, 12, 2, 9, 0, 0, 0, .. cipher, 0x2F, 0x2F, .. tag]), Now), Key));

        // Mode 10 uses CCM with an 8-byte tag and a 13-byte nonce of address plus five bytes. The
        // cipher array from the GCM case is reused because the plaintext has the same length.
        tag = new byte[8];
        using (var ccm = new AesCcm(Key))
            ccm.Encrypt((byte[])[.. Address, 0, 0, 0, 0, 0], plain, cipher, tag, (byte[])[0x7A, 0x2A, 0x00, 12, 0x0A, 0x00, 0x01]);
        AssertDecrypts(Telegram([0x7A, 0x2A, 0x00, 12, 0x0A, 0x00, 0x01, .. cipher, .. tag]), EncryptionMode.Mode10);
    }

    [Fact]
    public void EncryptedCompactFrame()
    {
        // Two DIF/VIF pairs for four-byte litre volumes; their CRC is the format signature.
        byte[] format = [0x04, 0x13, 0x04, 0x13];
        int signature = CRC13757.Calculate(format), crc = CRC13757.Calculate(Volumes(2));
        // Fillers, signature and full-record CRC both low byte first, values 1 and 2 as four-byte
        // integers, then fillers. That is 2 + 2 + 2 + 4 + 4 + 2 = 16 bytes, one AES block.
        byte[] plain = [0x2F, 0x2F, (byte)signature, (byte)(signature >> 8), (byte)crc, (byte)(crc >> 8), 1, 0, 0, 0, 2, 0, 0, 0, 0x2F, 0x2F];
        var frame = WirelessParser.ParseNoCRC(Telegram([0x7B, 0x2A, 0x00, 0x10, 0x05, .. Cbc(Key, [.. Address, .. Enumerable.Repeat((byte)0x2A, 8)], plain)]), Now);
        Assert.Empty(frame.Errors);
        Assert.True(Decryptor.Decrypt(frame, Key));
        Assert.Equal(signature, frame.FormatSignature);
        // The values are matched to records only once the format bytes are supplied.
        Assert.True(MeterBus.APL.CompactFrameHelper.ParseCompactFrameData(frame, format));
        Assert.True(frame.Decoded);
    }

    [Fact]
    public void BuildFrames()
    {
        // The same round trip runs for Mode 5 and for Mode 7, whose AFL carries a MAC.
        foreach (var telegram in new[] { Mode5Telegram(), Mode7Telegram() })
        {
            var frame = WirelessParser.ParseNoCRC(telegram, Now);
            // Building a plain frame must throw until the frame has been decrypted.
            Assert.Throws<FrameBuilderException>(() => frame.BuildUnencryptedFrame());
            Assert.True(Decryptor.Decrypt(frame, Key));

            var encrypted = frame.BuildEncryptedFrame(OtherKey);
            Assert.Equal(telegram.Length, encrypted.Length);
            var again = WirelessParser.ParseNoCRC(encrypted, Now);
            Assert.True(Decryptor.Decrypt(again, OtherKey));
            // VerifyCMAC is expected to return null without an AFL, and true for Mode 7 since the
            // MAC was rebuilt under OtherKey.
            Assert.Equal(frame.AFL is null ? null : true, Decryptor.VerifyCMAC(again, OtherKey));
            Assert.Equal(frame.Fields, again.Fields);

            var plain = WirelessParser.ParseNoCRC(frame.BuildUnencryptedFrame(), Now);
            Assert.Equal((EncryptionMode?)EncryptionMode.Unencrypted, plain.EncryptionMode);
            Assert.Equal(frame.Fields, plain.Fields);
        }
    }

    [Fact]
    public void ValidationTestOfAnEncryptedFrame()
    {
        var frame = WirelessParser.ParseNoCRC(Mode5Telegram(), Now);
        Assert.True(Decryptor.Decrypt(frame, Key));
        // The generated text is C# test source. The checks look for key lines in it, then pull the
        // hex data and key back out with regular expressions and decrypt again.
        var text = TestBuilder.BuildValidationTest(frame, FrameFormat.NoCRC, Mode5Telegram(), Now);
        Assert.Contains("Frame parsed = MeterBus.Wireless.Parser.ParseNoCRC(", text);
        Assert.Contains("Assert.True(MeterBus.Encryption.Decryptor.Decrypt(parsed, Convert.FromHexString(hexKey)));", text);
        Assert.Contains("value: 0.002m,", text);
        Assert.Contains("Assert.True(parsed.Decoded);", text);

        var again = WirelessParser.ParseNoCRC(Convert.FromHexString(Regex.Match(text, "hexData = \"(\\w+)\"").Groups[1].Value), Now);
        Assert.True(Decryptor.Decrypt(again, Convert.FromHexString(Regex.Match(text, "hexKey = \"(\\w+)\"").Groups[1].Value)));
        Assert.Equal(frame.Fields, again.Fields);
    }
}
