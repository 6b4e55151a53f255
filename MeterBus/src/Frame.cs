using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using MeterBus.APL;
using MeterBus.Encryption;
using MeterBus.Exceptions;
using MeterBus.Fields;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus;

/// <summary>
/// One decoded telegram: the link layer and transport headers, the payload at each stage
/// (encrypted, decrypted, plain) and the records decoded from it.
/// </summary>
public class Frame : IFrame, IEnumerable<IField>
{
    private byte[] encryptedPayload = [];
    private byte[] unEncryptedPayload = [];
    private byte[] decryptedPayload = [];
    private byte[] fullFramePayload = [];
    private byte[] formatFrame = [];

    public Frame()
    {
        CodedSerial = [];
    }

    /// <summary>
    /// The received telegram in the ParseNoCRC layout, kept by the link layer parsers so the
    /// frame builders can reuse its header bytes.
    /// </summary>
    internal byte[]? LinkTelegram { get; set; }

    public DateTime? Timestamp { get; set; }
    public FrameType Control { get; set; }
    public string? Manufacturer { get; set; }
    public int ManufacturerCode { get; set; }
    public bool UniqueAddress => (ManufacturerCode & 0x8000) == 0;
    public int? Serial { get; private set; }
    public byte[] CodedSerial { get; private set; }
    public bool EN13757Address { get; private set; }

    /// <summary>
    /// The ID bytes most significant first, as 8 hex digits; for BCD IDs this is the decimal ID.
    /// </summary>
    public string? Address => CodedSerial.Length < 4 ? null : Convert.ToHexString([CodedSerial[3], CodedSerial[2], CodedSerial[1], CodedSerial[0]]);
    public int? Version { get; set; }
    public int? Device { get; set; }
    public string VersionHex => $"{Version:X2}";
    public string DeviceHex => $"{Device:X2}";
    public IRadioModule? Radio { get; set; }
    public byte? ControlInformation { get; set; }
    public ContentType FrameContent { get; set; }
    public int Acc { get; set; }
    public int? Status { get; set; }
    public EncryptionMode? EncryptionMode { get; set; }
    public bool IsDecryptable { get; set; }
    public ITransportData? TransportData { get; set; }
    public IAutheticationFragmentationData? AFL { get; set; }
    public bool Decoded { get; private set; }
    public int? FormatSignature { get; private set; }
    public string? DeviceDescription { get; set; }
    public bool ZRIBug { get; internal set; }

    public string? CurrentValue
    {
        get
        {
            var current = Fields.FirstOrDefault(f => f.IsCurrentValue);
            if (current is null)
                return null;
            return string.IsNullOrEmpty(current.Unit) ? current.ValueString : current.ValueString + " " + current.Unit;
        }
    }

    public List<IField> Fields { get; } = [];
    IReadOnlyList<IField> IFrame.Fields => Fields;
    public void Add(IField field) => Fields.Add(field);
    public void Clear() => Fields.Clear();
    public IEnumerator<IField> GetEnumerator() => Fields.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public List<ErrorFlag> ErrorFlagList { get; } = [];
    public IReadOnlyCollection<ErrorFlag> ErrorFlags => ErrorFlagList;
    public List<Exception> ErrorList { get; } = [];
    public IReadOnlyCollection<Exception> Errors => ErrorList;

    /// <summary>
    /// Takes the 4 ID bytes (LSB first). With the full address block (more than 4 bytes) the ID
    /// must be BCD, else BcdDecodeException; with the 4 bytes alone a non-BCD ID is read as binary.
    /// </summary>
    public void SetSerialFromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4)
            throw new UnfinishedFrameException("Not enough data for address");
        int? bcd = 0;
        for (int i = 3; i >= 0 && bcd != null; i--)
        {
            if ((data[i] >> 4) > 9 || (data[i] & 0xF) > 9)
                bcd = null;
            else
                bcd = bcd * 100 + (data[i] >> 4) * 10 + (data[i] & 0xF);
        }
        if (data.Length > 4 && bcd is null)
            throw new DataConverters.BcdDecodeException("Address is not BCD coded");
        Serial = bcd ?? BinaryPrimitives.ReadInt32LittleEndian(data);
        EN13757Address = data.Length > 4;
        CodedSerial = data.Slice(0, 4).ToArray();
    }

    public byte[] GetEncryptedPayload() => encryptedPayload;
    public void SetEncryptedPayload(byte[] data) => encryptedPayload = data;
    public ReadOnlyMemory<byte> GetUnEncryptedPayload() => unEncryptedPayload;
    public void SetUnEncryptedPayload(byte[] data) => unEncryptedPayload = data;
    public ReadOnlyMemory<byte> GetDecryptedPayload() => decryptedPayload;
    public void SetDecryptedPayload(byte[] data) => decryptedPayload = data;
    public ReadOnlyMemory<byte> GetFullFramePayload() => fullFramePayload;
    public ReadOnlyMemory<byte> GetFormatFrame() => formatFrame;

    /// <summary>
    /// Decodes the plaintext (decrypted ++ unencrypted payload) by frame content. Runs again after
    /// decryption and when a compact frame gets its format, so earlier fields and field errors go.
    /// </summary>
    public void HandlePayload(ReadOnlySpan<byte> format = default)
    {
        Fields.Clear();
        ErrorList.RemoveAll(e => e is BaseFieldException);
        Decoded = false;
        ZRIBug = false;
        // While encrypted only the plain part can be read, and the frame is not decoded.
        byte[] payload = IsDecryptable ? unEncryptedPayload : [.. decryptedPayload, .. unEncryptedPayload];
        // The header of a compact or format frame is encrypted too.
        if (IsDecryptable && FrameContent != ContentType.FullFrame)
            return;
        bool zriBug;
        switch (FrameContent)
        {
            case ContentType.FullFrame:
                var dataInfo = new List<byte>();
                Fields.AddRange(RecordDecoder.Decode(payload, Timestamp, ErrorList, dataInfo, out zriBug));
                ZRIBug = zriBug;
                fullFramePayload = payload;
                if (!IsDecryptable)
                {
                    FormatSignature = CRC13757.Calculate(dataInfo.ToArray());
                    Decoded = true;
                }
                break;
            case ContentType.FormatFrame:
                // Header: length of the DIB/VIB data, then the 2 byte format signature.
                if (payload.Length < 3 || payload.Length < 3 + payload[0])
                {
                    ErrorList.Add(new UnfinishedFieldException("Not enough data for format frame"));
                    break;
                }
                FormatSignature = payload[1] | (payload[2] << 8);
                formatFrame = payload.AsSpan(3, payload[0]).ToArray();
                Decoded = !IsDecryptable;
                break;
            case ContentType.CompactFrame:
                // Header: 2 byte format signature, 2 byte CRC of the full frame, then the values.
                if (payload.Length < 4)
                {
                    ErrorList.Add(new UnfinishedFieldException("Not enough data for compact frame"));
                    break;
                }
                FormatSignature = payload[0] | (payload[1] << 8);
                if (format.IsEmpty)
                    break;
                if (CRC13757.Calculate(format) != FormatSignature)
                {
                    ErrorList.Add(new BadCrcException("Format does not match the format signature of the compact frame"));
                    break;
                }
                byte[] full;
                try
                {
                    full = RecordDecoder.ExpandCompact(format, payload.AsSpan(4));
                }
                catch (BadDataForCompactLoadProfileException e)
                {
                    ErrorList.Add(e);
                    break;
                }
                formatFrame = format.ToArray();
                fullFramePayload = full;
                if (CRC13757.Calculate(full) != (payload[2] | (payload[3] << 8)))
                    ErrorList.Add(new BadCrcException("Failed CRC check for the full frame of a compact frame"));
                Fields.AddRange(RecordDecoder.Decode(full, Timestamp, ErrorList, [], out zriBug));
                ZRIBug = zriBug;
                Decoded = !IsDecryptable;
                break;
        }
    }

    /// <summary>
    /// The telegram without CRCs (ParseNoCRC layout) with the plaintext in place of the
    /// ciphertext and the security mode of the transport header cleared.
    /// </summary>
    public byte[] BuildUnencryptedFrame()
    {
        var (header, tplStart) = SplitTelegram();
        if (EncryptionMode is not MilaTix.PayloadPluginBase.DataTypes.EncryptionMode.Unencrypted)
        {
            header = header[..(tplStart + 4)];
            header[tplStart + 3] &= 0xE0;
        }
        return Telegram(header, [.. decryptedPayload, .. unEncryptedPayload]);
    }

    /// <summary>
    /// The telegram without CRCs (ParseNoCRC layout) with the headers as received and the
    /// plaintext encrypted again with the given key (modes 5 and 7); an AFL MAC is computed again.
    /// </summary>
    public byte[] BuildEncryptedFrame(byte[] aes_key)
    {
        var (header, tplStart) = SplitTelegram();
        byte[] key = aes_key;
        byte[] iv;
        switch (TransportData)
        {
            case Mode5Data mode5 when EncryptionMode == MilaTix.PayloadPluginBase.DataTypes.EncryptionMode.Mode5:
                iv = mode5.GetIV();
                break;
            case Mode7Data mode7 when EncryptionMode == MilaTix.PayloadPluginBase.DataTypes.EncryptionMode.Mode7:
                iv = new byte[16];
                // Key derivation as in DecryptProfileB (EN 13757-7 KDF-A)
                if ((mode7.Config & 0x300000) == 0x100000)
                {
                    uint mc = AFL?.MessageCounter ?? throw new FrameBuilderException("Missing message counter for key derivation");
                    key = AesCmac.CMAC128NoPadding(aes_key, [0, (byte)mc, (byte)(mc >> 8), (byte)(mc >> 16), (byte)(mc >> 24), .. CodedSerial, 0x07, 0x07, 0x07, 0x07, 0x07, 0x07, 0x07]);
                }
                break;
            default:
                throw new FrameBuilderException($"Cannot encrypt frames of mode {EncryptionMode}");
        }
        using var aes = Aes.Create();
        aes.Key = key;
        byte[] cipher = aes.EncryptCbc((byte[])[0x2F, 0x2F, .. decryptedPayload], iv, PaddingMode.None);
        if (TransportData is Mode7Data m7 && AFL is { } afl && !afl.CMAC.IsEmpty)
        {
            // The AFL ends before the CI (and the 8 address bytes of a long header); MCR follows the MAC.
            int macEnd = tplStart - (ControlInformation is 0x72 or 0x73 or 0x6B ? 9 : 1) - (afl.MessageLength is null ? 0 : 2);
            Decryptor.ComputeCMAC(this, m7, aes_key, cipher).AsSpan(0, afl.CMAC.Length).CopyTo(header.AsSpan(macEnd - afl.CMAC.Length));
        }
        return Telegram(header, [.. cipher, .. unEncryptedPayload]);
    }

    /// <summary>
    /// The received telegram up to the end of the transport header, and where that header starts.
    /// </summary>
    private (byte[] header, int tplStart) SplitTelegram()
    {
        if (IsDecryptable || LinkTelegram is null)
            throw new FrameBuilderException("Frame is encrypted or was not read from a link layer telegram");
        switch (EncryptionMode)
        {
            case MilaTix.PayloadPluginBase.DataTypes.EncryptionMode.Unencrypted:
                return (LinkTelegram[..(LinkTelegram.Length - unEncryptedPayload.Length)], 0);
            case MilaTix.PayloadPluginBase.DataTypes.EncryptionMode.Mode5:
                // The mode 5 encrypted payload also holds the plain bytes after the blocks.
                int end5 = LinkTelegram.Length - encryptedPayload.Length;
                return (LinkTelegram[..end5], end5 - 4);
            case MilaTix.PayloadPluginBase.DataTypes.EncryptionMode.Mode7 when TransportData is Mode7Data mode7:
                int end7 = LinkTelegram.Length - encryptedPayload.Length - unEncryptedPayload.Length;
                return (LinkTelegram[..end7], end7 - mode7.HeaderBytes.Length);
            default:
                throw new FrameBuilderException($"Cannot rebuild frames of mode {EncryptionMode}");
        }
    }

    private static byte[] Telegram(byte[] header, byte[] payload)
    {
        byte[] telegram = [.. header, .. payload];
        telegram[0] = (byte)(telegram.Length - 1);
        return telegram;
    }

    /// <summary>
    /// The frame type of a link layer C-field.
    /// </summary>
    internal static FrameType ToFrameType(byte c) => c switch
    {
        0x40 => FrameType.SendNKE,
        0x44 => FrameType.SendNoReply,
        0x46 => FrameType.SendInstallationRequest,
        0x47 => FrameType.AccessNoReply,
        0x48 => FrameType.AccessDemand,
        0x53 or 0x73 => FrameType.SendUserData,
        0x5A or 0x7A => FrameType.RequestUserData1,
        0x5B or 0x7B => FrameType.RequestUserData2,
        0x00 => FrameType.Ack,
        0x06 => FrameType.ConfirmInstallation,
        0x08 or 0x18 or 0x28 or 0x38 => FrameType.ResponseUserData,
        _ => FrameType.Unknown
    };
}
