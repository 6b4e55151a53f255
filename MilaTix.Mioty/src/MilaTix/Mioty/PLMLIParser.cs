using MilaTix.PayloadPluginBase.DataTypes;
using MessagePack;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Buffers.Binary;
using System.Collections.Generic;
using MilaTix.Mioty.Structs;
using MilaTix.Helpers;

namespace MilaTix.Mioty
{
  /// <summary>
  /// Decodes frames made of the ASCII magic "MIOTYP01", a 4-byte little-endian length, then that
  /// many bytes of MessagePack.
  /// </summary>
  public static class PLMLIHandling
  {
    /// <summary>
    /// Looks ahead into a buffer to determine how large the next frame is
    /// </summary>
    /// <param name="data">A buffer of at least 12 bytes in size</param>
    /// <returns>A strictly positive number indicating how many bytes the frame consumes
    /// if a valid header was detected starting from the first byte. A negative number
    /// indicating the minimum size of the buffer that's needed to determine the true
    /// size of the frame. Zero if `data` does not hold a valid header.</returns>
    public static int PeekFrameLength(ReadOnlySpan<byte> data)
    {
      // A 5-byte buffer returns -7, meaning seven more bytes are needed before the header can be
      // read. An empty buffer returns -12.
      if (data.Length < 12)
      {
        return data.Length - 12;
      }
      // Valid PLMLI frame header
      if (Encoding.ASCII.GetString(data.Slice(0, 8)) != "MIOTYP01")
        return 0;
      uint rawSize = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8, 4));
      // Keeps 12 + rawSize within int so the sums below cannot overflow.
      if (rawSize > int.MaxValue - 12)
        return 0;
      int mpackSize = (int)rawSize;
      // With rawSize 100 and a 50-byte buffer this returns -62, the number of bytes still missing.
      if (data.Length < 12 + mpackSize)
        return data.Length - (12 + mpackSize);
      return 12 + mpackSize;
    }

    /// <summary>
    /// Parses binary data expected to conform to the PLMLI specification
    /// </summary>
    /// <param name="data"></param>
    /// <returns>A <see cref="PLMLIObject"/> object corresponding to the parsed data
    /// if the data was successfully parsed, otherwise <c>null</c></returns>
    /// <exception cref="NotImplementedException"></exception>
    public static PLMLIObject Parse(ReadOnlyMemory<byte> data)
    {

      // Unlike PeekFrameLength, a short or incomplete buffer gives null rather than a count of
      // missing bytes.
      if (data.Length < 12)
      {
        return null;
      }
      // Valid PLMLI frame header
      if (Encoding.ASCII.GetString(data.Slice(0, 8).Span) != "MIOTYP01")
        return null;
      // MessagePack bytes
      uint mpackSize = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8, 4).Span);
      // Check size correspondence
      if (data.Length < 12L + mpackSize)
      {
        return null;
      }
      // Impossible to have this detected
      if (mpackSize > int.MaxValue)
        throw new NotImplementedException("Very large PLMLI objects not supported");
      // Let's try and parse
      ReadOnlyMemory<byte> mpack = data.Slice(12, (int)mpackSize);
      // Null when the body is not a map or has no string "command" value. An unrecognised string
      // maps to Unknown and leaves CommandData null.
      string command = DetermineCommand(mpack);
      if (command == null)
        return null;
      // Command and CommandData come from the same string, so they always agree.
      var result = new PLMLIObject()
      {
        Command = CommandFromString(command),
        // Data
        CommandData = CommandFromString(command) switch
        {
          PLMLICommand.Connect => MessagePackSerializer.Deserialize<Connect>(mpack),
          PLMLICommand.ConnectResponse => MessagePackSerializer.Deserialize<ConnectResponse>(mpack),
          PLMLICommand.ConnectComplete => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.Ping => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.PingResponse => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.PingComplete => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.Status => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.StatusResponse => MessagePackSerializer.Deserialize<StatusResponse>(mpack),
          PLMLICommand.StatusComplete => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.Uplink => MessagePackSerializer.Deserialize<Uplink>(mpack),
          PLMLICommand.UplinkResponse => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.UplinkComplete => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.Downlink => throw new NotImplementedException(),
          PLMLICommand.DownlinkResponse => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          PLMLICommand.DownlinkComplete => MessagePackSerializer.Deserialize<EmptyCommand>(mpack),
          _ => null
        }
      };
      // OperationId stays 0 when there is no CommandData.
      if (result.CommandData != null)
      {
        result.OperationId = result.CommandData.OperationId;
      }
      if (result.CommandData is Uplink uplink)
      {
        // ReceptionTime is read as nanoseconds since the Unix epoch. Dividing by 100 gives 100 ns
        // ticks, so 1,500,000,000 becomes 15,000,000 ticks, 1.5 s after the epoch.
        long receptionTicks = (long)(uplink.ReceptionTime / 100);
        DateTime receptionTime = DateTime.UnixEpoch.AddTicks(receptionTicks);
        // OMS (7)
        if (uplink.MACMode == 0)
        {
          // MAC mode 0 keeps the whole payload.
          result.FrameFormat = FrameFormat.MiotyFixedMac;
          result.MbusMode = MbusMode.Unknown;
          result.Payload = uplink.Payload.ToArray();
        }
        // Wired M-Bus formats
        else if (uplink.MACMode == 1 && uplink.Payload.Any() && uplink.Payload[0] == 0x02)
        {
          // In MAC mode 1 the first byte selects long (0x02) or short (0x01) framing and is
          // stripped from the payload. Any other mode or leading byte leaves FrameFormat, MbusMode
          // and Payload at their defaults.
          result.FrameFormat = FrameFormat.Wired;
          result.MbusMode = MbusMode.Wired;
          result.Payload = uplink.Payload.Skip(1).ToArray();
        }
        else if (uplink.MACMode == 1 && uplink.Payload.Any() && uplink.Payload[0] == 0x01)
        {
          result.FrameFormat = FrameFormat.Wired;
          result.MbusMode = MbusMode.Wired;
          result.Payload = uplink.Payload.Skip(1).ToArray();
        }
        // Time and signal values are set for every uplink, whichever payload branch ran.
        result.ReceptionTime = receptionTime;
        result.RSSI = uplink.RSSI;
        result.SNR = uplink.SNR;
      }
      return result;
    }

    /// <summary>
    /// Encodes a command as a PLMLI frame: "MIOTYP01", the body length as 4 bytes little-endian,
    /// then the MessagePack body
    /// </summary>
    public static byte[] Encode(IMPCommand command)
    {
      // The interface has no formatter, so the runtime type is serialised.
      byte[] mpack = MessagePackSerializer.Serialize(command.GetType(), command);
      byte[] result = new byte[12 + mpack.Length];
      Encoding.ASCII.GetBytes("MIOTYP01", result);
      BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(8, 4), (uint)mpack.Length);
      mpack.CopyTo(result, 12);
      return result;
    }

    /// <summary>
    /// Encodes a command that carries only its name and operation id, as Parse reads into
    /// EmptyCommand
    /// </summary>
    public static byte[] Encode(PLMLICommand command, long operationId)
    {
      return Encode(new EmptyCommand(StringFromCommand(command)) { OperationId = operationId });
    }

    /// <summary>
    /// Parses a fixed Mioty MAC frame without a PLMLI envelope
    /// </summary>
    /// <param name="ts"></param>
    /// <param name="binPayload"></param>
    /// <returns></returns>
    public static MiotyFixedMacFrame ParseFixedMiotyMAC(DateTime ts, ReadOnlySpan<byte> binPayload)
    {
      // The bytes are copied, so the caller's buffer can be reused afterwards.
      return new MiotyFixedMacFrame(binPayload.ToArray())
      {
        Timestamp = ts
      };
    }

    /// <summary>
    /// Returns false unless the frame has an MPF of 0x83 or 0x80 and is marked decryptable.
    /// Otherwise it returns the result of DecryptOMS.
    /// </summary>
    public static bool DecryptApplicationLayer(MiotyFixedMacFrame frame, ReadOnlySpan<byte> aes_key)
    {
      if (frame.HasMPF)
      {
        if (frame.MPF == 0x83 || frame.MPF == 0x80)
        {
          if (frame.IsDecryptable)
          {
            return frame.DecryptOMS(aes_key);
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Decrypts the payload in counter mode built from AES-ECB and stores it only if the 4-byte
    /// CMAC matches. The key must be a valid AES length, or CreateEncryptor throws.
    /// </summary>
    public static bool DecryptFixedMiotyMac(MiotyFixedMacFrame frame, ReadOnlySpan<byte> aes_key, ReadOnlySpan<byte> eui)
    {
      using (var aes = Aes.Create())
      {
        // ECB without padding only turns single counter blocks into keystream.
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.BlockSize = 128;
        const int blockSize = 128 / 8;
        // Counter block layout is bytes 0-7 EUI, 8-10 zero, 11-13 Acc, and 14-15 a block counter
        // starting at 0. An EUI longer than 8 bytes throws on copy; a shorter one leaves the
        // remaining bytes zero.
        byte[] aesblk = new byte[blockSize];
        // Add EUI
        eui.CopyTo(aesblk.AsSpan(0, 8));
        // ACC (3)
        aesblk[11] = (byte)((frame.Acc >> (8 * 2)) & 0xFF);
        // Only the low 24 bits of Acc are used, big-endian, so 0x012345 gives 0x01, 0x23, 0x45.
        aesblk[12] = (byte)((frame.Acc >> (8 * 1)) & 0xFF);
        aesblk[13] = (byte)((frame.Acc >> (8 * 0)) & 0xFF);
        // Now we have the AES block
        // Compute the encryption / decryption key (a block cipher is an ECB key)
        byte[] ecbKey = aes_key.ToArray();
        // A null IV is accepted because ECB does not use one.
        using var encryptor = aes.CreateEncryptor(ecbKey, null);
        // XOR data with ECB blocks, read/encrypt AESBlock to produce ECB blocks
        // Xor if some data in prev. queue, xor directly aesblk/result to save memory
        Queue<byte> ecbQueue = new Queue<byte>();
        ReadOnlySpan<byte> encdata = frame.GetEncryptedPayload().Span;
        byte[] decrypted = new byte[encdata.Length];
        // Each counter block yields 16 keystream bytes. A 20-byte payload uses two blocks and
        // drops the last 12 bytes.
        for (int i = 0; i < encdata.Length; i++)
        {
          byte toDecrypt = encdata[i];
          if (ecbQueue.Count == 0)
          {
            byte[] enc = new byte[blockSize];
            encryptor.TransformBlock(aesblk, 0, aesblk.Length, enc, 0);
            // After each use, the 16-byte block is incremented as one big-endian number, carrying
            // into higher bytes on wrap.
            for (int eidx = aesblk.Length - 1; eidx >= 0; eidx--)
            {
              if (++aesblk[eidx] != 0)
                break;
            }
            foreach (byte elem in enc)
            {
              ecbQueue.Enqueue(elem);
            }
          }
          byte xorKey = ecbQueue.Dequeue();
          decrypted[i] = (byte)(toDecrypt ^ xorKey);
        }
        // Frame CMAC (4), check
        aesblk[14] = 0xFF;
        aesblk[15] = 0xFF;
        // The CMAC input is the counter block with 0xFFFF in bytes 14-15, followed by the frame
        // minus its last 4 bytes. A 30-byte frame gives 16 + 26 = 42 bytes.
        var cmacblk = new byte[frame.FrameBytes.Length + 12];
        aesblk.CopyTo(cmacblk, 0);
        frame.FrameBytes[..^4].CopyTo(cmacblk.AsMemory(16));
        var fullcmac = AesCmac.CMAC128(ecbKey, cmacblk, 16);
        // Only the first 4 bytes of the CMAC are compared.
        if (frame.CheckCMAC(fullcmac.AsSpan(0, 4)))
        {
          // On a mismatch the frame is left untouched and the decrypted bytes are dropped.
          frame.IsDecryptable = false;
          frame.SetDecryptedPayload(decrypted);
          return true;
        }
        return false;
      }
      
    }

    /// <summary>
    /// Unrecognised strings map to Unknown instead of throwing.
    /// </summary>
    private static PLMLICommand CommandFromString(string cmd)
    {
      return cmd switch
      {
        "con" => PLMLICommand.Connect,
        "conRsp" => PLMLICommand.ConnectResponse,
        "conCmp" => PLMLICommand.ConnectComplete,
        "ping" => PLMLICommand.Ping,
        "pingRsp" => PLMLICommand.PingResponse,
        "pingCmp" => PLMLICommand.PingComplete,
        "status" => PLMLICommand.Status,
        "statusRsp" => PLMLICommand.StatusResponse,
        "statusCmp" => PLMLICommand.StatusComplete,
        "ul" => PLMLICommand.Uplink,
        "ulRsp" => PLMLICommand.UplinkResponse,
        "ulCmp" => PLMLICommand.UplinkComplete,
        "dl" => PLMLICommand.Downlink,
        "dlRsp" => PLMLICommand.DownlinkResponse,
        "dlCmp" => PLMLICommand.DownlinkComplete,
        _ => PLMLICommand.Unknown,
      };
    }

    /// <summary>
    /// Inverse of CommandFromString. Unknown or any unlisted value throws.
    /// </summary>
    private static string StringFromCommand(PLMLICommand cmd)
    {
      return cmd switch
      {
        PLMLICommand.Connect => "con",
        PLMLICommand.ConnectResponse => "conRsp",
        PLMLICommand.ConnectComplete => "conCmp",
        PLMLICommand.Ping => "ping",
        PLMLICommand.PingResponse => "pingRsp",
        PLMLICommand.PingComplete => "pingCmp",
        PLMLICommand.Status => "status",
        PLMLICommand.StatusResponse => "statusRsp",
        PLMLICommand.StatusComplete => "statusCmp",
        PLMLICommand.Uplink => "ul",
        PLMLICommand.UplinkResponse => "ulRsp",
        PLMLICommand.UplinkComplete => "ulCmp",
        PLMLICommand.Downlink => "dl",
        PLMLICommand.DownlinkResponse => "dlRsp",
        PLMLICommand.DownlinkComplete => "dlCmp",
        _ => throw new ArgumentOutOfRangeException(nameof(cmd))
      };
    }

    /// <summary>
    /// Walks the top-level map keys until "command" with a string value turns up. Any other key, or
    /// "command" with a non-string value, has its value skipped. The loop stops at the first
    /// non-string key, so later keys are not checked.
    /// </summary>
    private static string DetermineCommand(ReadOnlyMemory<byte> mpack)
    {
      var reader = new MessagePackReader(mpack);
      // Presumably map
      if (reader.NextMessagePackType == MessagePackType.Map)
      {
        if (reader.TryReadMapHeader(out int size))
        {
          // Presumably string key
          while (!reader.End && reader.NextMessagePackType == MessagePackType.String)
          {
            // `command`  key with string value type
            if (reader.ReadString() == "command" && reader.NextMessagePackType == MessagePackType.String)
            {
              if (reader.ReadString() is string cmd)
                return cmd;
            }
            // Advance to next key
            reader.Skip();
          }
        }
      }
      return null;
    }
  }
  /// <summary>
  /// Payload, FrameFormat, MbusMode, ReceptionTime, RSSI and SNR are filled by Parse only for
  /// uplinks.
  /// </summary>
  public class PLMLIObject
  {
    public PLMLICommand Command { get; set; }
    public long OperationId { get; set; }
    public IMPCommand CommandData { get; internal set; }
    public DateTime? ReceptionTime { get; set; }
    public IFrame DeviceFrame { get; set; }
    public ReadOnlyMemory<byte> Payload { get; internal set; }
    public double? RSSI { get; set; }
    public double? SNR { get; set; }
    public FrameFormat FrameFormat { get; set; }
    public MbusMode MbusMode { get; internal set; }
  }
}
