/*
 * Tests the mioty side: PLMLI frames exchanged with a base station, and the fixed uplink MAC that
 * carries an OMS telegram. Plmli builds frames the way the base station sends them, so
 * PeekFrameLength, Parse and Encode can be checked against each other. FixedMacFrame encrypts a
 * payload under the network key with AES-CTR and appends a truncated CMAC. OmsMode5 builds the OMS
 * layer inside it, encrypted again under a separate application key. The last test follows the
 * order this needs: parse the MAC frame, decrypt it with the network key and EUI, then decrypt the
 * application layer.
 */
using System.Security.Cryptography;
using MessagePack;
using MilaTix.Helpers;
using MilaTix.Mioty;
using MilaTix.Mioty.Structs;
using MilaTix.PayloadPluginBase.DataTypes;

namespace EN13757Sniffer.Tests;

public class MiotyTests
{
    // A PLMLI frame as the base station sends it: magic, body length (LE), MessagePack map.
    private static byte[] Plmli(Dictionary<string, object> body)
    {
        var mpack = MessagePackSerializer.Serialize(body);
        // An 8-byte magic plus a 4-byte length gives a 12-byte header, so a whole frame is 12
        // bytes plus the body length.
        return [.. "MIOTYP01"u8, .. BitConverter.GetBytes((uint)mpack.Length), .. mpack];
    }

    [Fact]
    public void PeekFrameLengthNeedsHeaderAndBody()
    {
        byte[] frame = [.. "MIOTYP01"u8, 3, 0, 0, 0, 0x81, 0xA1, 0x61];

        // A negative result is the count of bytes still missing. 5 of 12 header bytes give -7, and
        // 13 bytes with a 3-byte body give -2. The full 15 bytes give 15, and a wrong magic gives
        // 0.
        Assert.Equal(-7, PLMLIHandling.PeekFrameLength(frame.AsSpan(0, 5)));
        Assert.Equal(-2, PLMLIHandling.PeekFrameLength(frame.AsSpan(0, 13)));
        Assert.Equal(15, PLMLIHandling.PeekFrameLength(frame));
        Assert.Equal(0, PLMLIHandling.PeekFrameLength("MIOTYP02\x03\0\0\0abc"u8));
    }

    [Fact]
    public void ParseReadsConnect()
    {
        var o = PLMLIHandling.Parse(Plmli(new() { ["command"] = "con", ["opId"] = 7L, ["version"] = "1.0", ["snPhyOpId"] = 3L }));

        Assert.Equal(PLMLICommand.Connect, o.Command);
        Assert.Equal(7, o.OperationId);
        var con = Assert.IsType<Connect>(o.CommandData);
        Assert.Equal("1.0", con.ProtocolVersion);
        Assert.Equal(3, con.SessionPhyOperationId);
        // A connect has no sysTime, so ReceptionTime stays null.
        Assert.Null(o.ReceptionTime);
    }

    [Theory]
    [InlineData(0, "40123401234500", FrameFormat.MiotyFixedMac, MbusMode.Unknown, "40123401234500")]
    [InlineData(1, "02680303680801", FrameFormat.Wired, MbusMode.Wired, "680303680801")]
    public void ParseReadsUplink(int macMode, string payload, FrameFormat format, MbusMode mode, string expected)
    {
        var o = PLMLIHandling.Parse(Plmli(new()
        {
            ["command"] = "ul", ["opId"] = 9L, ["payload"] = Convert.FromHexString(payload).Select(b => (int)b).ToArray(),
            ["crc"] = new int[0], ["sysTime"] = 1_500_000_000UL, ["rssi"] = -97.5f, ["snr"] = 12.25f, ["macMode"] = macMode,
        }));

        Assert.Equal(PLMLICommand.Uplink, o.Command);
        Assert.Equal(9, o.OperationId);
        Assert.Equal(format, o.FrameFormat);
        Assert.Equal(mode, o.MbusMode);
        Assert.Equal(expected, Convert.ToHexString(o.Payload.Span));
        // sysTime 1 500 000 000 becomes 1.5 s after the epoch, so it is read as nanoseconds.
        Assert.Equal(DateTime.UnixEpoch.AddSeconds(1.5), o.ReceptionTime);
        Assert.Equal(-97.5, o.RSSI);
        Assert.Equal(12.25, o.SNR);
    }

    [Fact]
    public void EncodeGivesFramesThatParse()
    {
        var ack = PLMLIHandling.Encode(PLMLICommand.UplinkResponse, 42);
        var response = new ConnectResponse { OperationId = 7, OperationAcknowledge = true, SessionMACGuid = Guid.NewGuid() };
        var con = PLMLIHandling.Encode(response);

        // Encoded frames must be complete: the peeked length equals the array length.
        Assert.Equal(ack.Length, PLMLIHandling.PeekFrameLength(ack));
        var o = PLMLIHandling.Parse(ack);
        Assert.Equal(PLMLICommand.UplinkResponse, o.Command);
        Assert.Equal(42, o.OperationId);
        Assert.Equal(con.Length, PLMLIHandling.PeekFrameLength(con));
        Assert.Equal(response, PLMLIHandling.Parse(con).CommandData);
    }

    private static readonly byte[] NetworkKey = Convert.FromHexString("000102030405060708090A0B0C0D0E0F");
    private static readonly byte[] Eui = Convert.FromHexString("70B3D56770000123");

    // Fixed uplink MAC: header 0x40 (MPF present, short address), address 12 34, counter 01 23 45,
    // the plaintext under AES-CTR (counter block EUI, 000, counter, block number), 4-byte CMAC.
    private static byte[] FixedMacFrame(byte[] plaintext)
    {
        byte[] head = [0x40, 0x12, 0x34, 0x01, 0x23, 0x45];
        using var aes = Aes.Create();
        aes.Key = NetworkKey;
        var block = new byte[16];
        Eui.CopyTo(block, 0);
        head.AsSpan(3).CopyTo(block.AsSpan(11));
        var cipher = new byte[plaintext.Length];
        byte[] keystream = [];
        for (int i = 0; i < plaintext.Length; i++)
        {
            // A new keystream block starts every 16 bytes, numbered from 0, and only byte 15 holds
            // the number.
            if (i % 16 == 0)
            {
                block[15] = (byte)(i / 16);
                keystream = aes.EncryptEcb(block, PaddingMode.None);
            }
            cipher[i] = (byte)(plaintext[i] ^ keystream[i % 16]);
        }
        // The MAC uses the same block with bytes 14 and 15 set to FF, prefixed to header and
        // ciphertext; the first four CMAC bytes are appended.
        block[14] = 0xFF;
        block[15] = 0xFF;
        byte[] body = [.. head, .. cipher];
        return [.. body, .. AesCmac.CMAC128(NetworkKey, [.. block, .. body]).AsSpan(0, 4)];
    }

    // OMS long header (ID 12345678, KAM, version 1, device 7, ACC 0x10), security mode 5 with one
    // block: 2F 2F, volume 12345.678 m3 (0C 13 BCD), fillers.
    private static readonly byte[] OmsHeader = Convert.FromHexString("72785634122D2C01071000" + "1005");
    private static readonly byte[] AppKey = Convert.FromHexString("F0057FCE9261CA90B4DF3E77C3032CB5");

    private static byte[] OmsMode5()
    {
        using var aes = Aes.Create();
        aes.Key = AppKey;
        // The Mode 5 IV reorders the ID-first header into manufacturer, ID, version and device
        // type, then adds eight copies of access number 0x10.
        byte[] iv = [.. OmsHeader.AsSpan(5, 2), .. OmsHeader.AsSpan(1, 4), .. OmsHeader.AsSpan(7, 2), .. Enumerable.Repeat((byte)0x10, 8)];
        var plain = Convert.FromHexString("2F2F0C13785634122F2F2F2F2F2F2F2F");
        return [.. OmsHeader, .. aes.EncryptCbc(plain, iv, PaddingMode.None)];
    }

    [Fact]
    public void DecryptFixedMiotyMacThenApplicationLayer()
    {
        // The leading 0x83 is expected back as MPF after decryption.
        var frame = FixedMacFrame([0x83, .. OmsMode5()]);

        var wrong = PLMLIHandling.ParseFixedMiotyMAC(DateTime.UnixEpoch, frame);
        // AppKey is the wrong key for the MAC layer. It fails and leaves MPF at 0, and the frame
        // is parsed again before the right key is tried.
        Assert.False(PLMLIHandling.DecryptFixedMiotyMac(wrong, AppKey, Eui));
        Assert.Equal(0, wrong.MPF);
        var mf = PLMLIHandling.ParseFixedMiotyMAC(DateTime.UnixEpoch, frame);
        Assert.Equal("1234", mf.ShortAddress);
        Assert.True(PLMLIHandling.DecryptFixedMiotyMac(mf, NetworkKey, Eui));
        // The three counter bytes 01 23 45 read big-endian as 0x012345.
        Assert.Equal(0x012345, mf.Acc);
        Assert.Equal(0x83, mf.MPF);
        // The decrypted content names security mode 5, so the application layer still waits for its key.
        Assert.True(mf.IsDecryptable);
        Assert.Null(mf.Frame);
        // The network key doesn't open the OMS layer; AppKey does, after which Frame holds the
        // inner telegram.
        Assert.False(PLMLIHandling.DecryptApplicationLayer(mf, NetworkKey));
        Assert.True(PLMLIHandling.DecryptApplicationLayer(mf, AppKey));
        Assert.False(mf.IsDecryptable);
        Assert.Equal("12345678", mf.Frame!.Address);
        Assert.Equal(12345.678m, Assert.Single(mf.Frame.Fields).ValueObject);
        // Nine bytes are fewer than the 6-byte header plus the 4-byte MAC.
        Assert.Throws<ArgumentException>(() => PLMLIHandling.ParseFixedMiotyMAC(DateTime.UnixEpoch, frame.AsSpan(0, 9)));
        // Security mode 0: the OMS layer is decoded with the network layer.
        var plain = PLMLIHandling.ParseFixedMiotyMAC(DateTime.UnixEpoch, FixedMacFrame([0x83, .. OmsHeader.AsSpan(0, 11), 0, 0, 0x0C, 0x13, 0x78, 0x56, 0x34, 0x12]));
        Assert.True(PLMLIHandling.DecryptFixedMiotyMac(plain, NetworkKey, Eui));
        Assert.False(plain.IsDecryptable);
        Assert.Equal(12345.678m, Assert.Single(plain.Frame!.Fields).ValueObject);
    }
}
