using System;
using MeterBus.APL;
using MeterBus.Encryption;

namespace MilaTix.Mioty
{
  /// <summary>
  /// A fixed uplink MAC frame (ETSI TS 103 357 6.3.2): MAC header, EUI-64 or short address,
  /// 3-byte packet counter, encrypted payload (MPF first when header bit 6 is set), 4-byte MIC.
  /// </summary>
  public class MiotyFixedMacFrame
  {
    private byte[]? decryptedPayload;

    /// <summary>
    /// Header, short address, counter and MIC make at least 10 bytes; an EUI-64 needs 6 more.
    /// </summary>
    /// <exception cref="ArgumentException">The bytes are too short for the header they carry</exception>
    public MiotyFixedMacFrame(byte[] frameBytes)
    {
      FrameBytes = frameBytes;
      if (frameBytes.Length < 10 || frameBytes.Length < 1 + AddressLength + 3 + 4)
        throw new ArgumentException("Not enough data for a fixed mioty MAC frame", nameof(frameBytes));
      // The network layer is encrypted on air.
      IsDecryptable = true;
    }

    public DateTime Timestamp { get; set; }

    /// <summary>
    /// The whole MPDU, MIC included
    /// </summary>
    public ReadOnlyMemory<byte> FrameBytes { get; }

    public bool HasMPF => (FrameBytes.Span[0] & 0x40) != 0;

    /// <summary>
    /// The MPF is encrypted on air, so it reads 0 until the payload is decrypted.
    /// </summary>
    public byte MPF => HasMPF && decryptedPayload is { Length: > 0 } ? decryptedPayload[0] : (byte)0;

    /// <summary>
    /// True while a layer of the payload still waits for a key
    /// </summary>
    public bool IsDecryptable { get; set; }

    /// <summary>
    /// The packet counter, big-endian
    /// </summary>
    public int Acc
    {
      get
      {
        ReadOnlySpan<byte> counter = FrameBytes.Span.Slice(1 + AddressLength, 3);
        return (counter[0] << 16) | (counter[1] << 8) | counter[2];
      }
    }

    /// <summary>
    /// The short address as 4 upper-case hex digits; null when the frame carries an EUI-64.
    /// </summary>
    public string? ShortAddress => AddressLength == 2 ? Convert.ToHexString(FrameBytes.Span.Slice(1, 2)) : null;

    /// <summary>
    /// The OMS frame that DecryptOMS decoded, or the plain one SetDecryptedPayload decoded; null before.
    /// </summary>
    public MeterBus.Frame? Frame { get; private set; }

    // Header bit 2 selects the 8-byte EUI-64 instead of the 2-byte short address.
    private int AddressLength => (FrameBytes.Span[0] & 0x04) != 0 ? 8 : 2;

    /// <summary>
    /// The bytes between the packet counter and the MIC
    /// </summary>
    public ReadOnlyMemory<byte> GetEncryptedPayload()
    {
      return FrameBytes[(1 + AddressLength + 3)..^4];
    }

    public bool CheckCMAC(ReadOnlySpan<byte> cmac4)
    {
      return cmac4.SequenceEqual(FrameBytes.Span[^4..]);
    }

    /// <summary>
    /// Stores the plaintext of the network layer. The frame stays decryptable when the application
    /// layer after the MPF is encrypted as well, i.e. its TPL config word names a security mode;
    /// a plain OMS application layer is decoded into Frame at once.
    /// </summary>
    public void SetDecryptedPayload(byte[] decrypted)
    {
      decryptedPayload = decrypted;
      ReadOnlySpan<byte> apl = GetApplicationLayer();
      // High config byte: CI, ACC, status, config low, config high; a long header puts the 8-byte
      // address before ACC.
      int configHigh = apl.IsEmpty ? -1 : apl[0] switch
      {
        0x7A or 0x7B or 0x6A => 4,
        0x72 or 0x73 or 0x6B => 12,
        _ => -1
      };
      IsDecryptable = configHigh > 0 && apl.Length > configHigh && (apl[configHigh] & 0x1F) != 0;
      if (configHigh > 0 && apl.Length > configHigh && !IsDecryptable && MPF is 0x83 or 0x80)
        Frame = ParseApplicationLayer();
    }

    /// <summary>
    /// Decodes the EN 13757 application layer after the MPF and decrypts it. The mode 5 IV takes
    /// the identity of the TPL long header, since the fixed MAC has no M-Bus link layer.
    /// </summary>
    /// <returns>true when the application layer was decrypted and verified</returns>
    public bool DecryptOMS(ReadOnlySpan<byte> aesKey)
    {
      var frame = ParseApplicationLayer();
      // Decrypt also returns true for a frame with nothing to decrypt.
      if (!frame.IsDecryptable || !Decryptor.Decrypt(frame, aesKey.ToArray()))
        return false;
      Frame = frame;
      IsDecryptable = false;
      return true;
    }

    private MeterBus.Frame ParseApplicationLayer()
    {
      var frame = new MeterBus.Frame { Timestamp = Timestamp };
      new Parser(frame).Parse(GetApplicationLayer());
      return frame;
    }

    private ReadOnlySpan<byte> GetApplicationLayer()
    {
      return decryptedPayload.AsSpan(HasMPF && decryptedPayload is { Length: > 0 } ? 1 : 0);
    }
  }
}
