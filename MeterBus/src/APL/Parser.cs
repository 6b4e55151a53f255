/*
 * Decodes the application-layer bytes of a wireless M-Bus style frame into a Frame, filling its
 * addressing, transport header, security mode and payload properties. Parse reads the leading CI
 * byte and dispatches to a layer parser. The AFL and both ELL parsers consume their own header and
 * call Parse again on the rest, so layers are decoded in the order they appear on the wire. Short
 * and long transport headers end in one of the Extract methods, which store mode-specific header
 * data as the frame's TransportData, chain any earlier layer through Parent, and split the rest
 * into encrypted and unencrypted payload. All state lives in the shared Frame, so values from
 * earlier layers (address, manufacturer, AFL counter, CI) must already be set when later steps
 * read them. Truncated headers throw UnfinishedFrameException, while unknown security modes and
 * short Mode 9/10 payloads are recorded in the frame's ErrorList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeterBus.Exceptions;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.APL;

/// <summary>
/// Each parser is bound to one Frame and writes its results into it. Parse may be re-entered
/// recursively on the same instance while inner layers are decoded.
/// </summary>
public class Parser
{
    /// <summary>
    /// The frame that every method reads earlier-layer values from and writes results to. It is set
    /// once in the constructor.
    /// </summary>
    private Frame frame;

    public Parser(Frame frame)
    {
        this.frame = frame;
    }

    /// <summary>
    /// Dispatches on the first byte, the CI field, and returns with the frame untouched when the
    /// input is empty. Long-header (0x72/0x73/0x6B), short-header (0x7A/0x7B/0x6A) and headerless
    /// (0x78/0x79/0x69) cases set FrameContent and reach HandlePayload. The 0x8D, 0x8C and 0x90
    /// cases return directly, because they either recurse into Parse, which makes that call itself,
    /// or stop with an encrypted payload. Any other CI throws UnimplementedFeatureException.
    /// </summary>
    public void Parse(ReadOnlySpan<byte> appl)
    {
        if (appl.Length == 0)
            return;
        byte ci = appl[0];
        var remaining = appl.Slice(1);
        // The CI is stored before dispatch because the Mode 9 associated data and the proprietary
        // IV in ParseShortHeader read it back from the frame. When layers are nested, each inner
        // CI overwrites it.
        frame.ControlInformation = ci;
        switch (ci)
        {
            case 0x72:
                frame.FrameContent = ContentType.FullFrame;
                ParseLongHeader(remaining);
                break;
            case 0x73:
                frame.FrameContent = ContentType.CompactFrame;
                ParseLongHeader(remaining);
                break;
            case 0x6B:
                frame.FrameContent = ContentType.FormatFrame;
                ParseLongHeader(remaining);
                break;
            case 0x7A:
                frame.FrameContent = ContentType.FullFrame;
                ParseShortHeader(remaining);
                break;
            case 0x7B:
                frame.FrameContent = ContentType.CompactFrame;
                ParseShortHeader(remaining);
                break;
            case 0x6A:
                frame.FrameContent = ContentType.FormatFrame;
                ParseShortHeader(remaining);
                break;
            case 0x8D:
                ParseExtended8d(remaining);
                return;
            case 0x8C:
                ParseExtended8c(remaining);
                return;
            case 0x90:
                ParseAFL(remaining);
                return;
            case 0x78:
                frame.FrameContent = ContentType.FullFrame;
                // The ??= keeps a mode already set by an outer layer, such as Unencrypted from
                // ParseExtended8c. It only fills the value in when nothing set it.
                frame.EncryptionMode ??= EncryptionMode.Unencrypted;
                frame.SetUnEncryptedPayload(remaining.ToArray());
                break;
            case 0x79:
                frame.FrameContent = ContentType.CompactFrame;
                frame.EncryptionMode ??= EncryptionMode.Unencrypted;
                frame.SetUnEncryptedPayload(remaining.ToArray());
                break;
            case 0x69:
                frame.FrameContent = ContentType.FormatFrame;
                frame.EncryptionMode ??= EncryptionMode.Unencrypted;
                // Two leading 0x2F filler bytes are dropped. With fewer than two bytes, or any
                // other start, the whole remainder is kept.
                if (remaining.Length > 1 && remaining[0] == 0x2F && remaining[1] == 0x2F)
                    frame.SetUnEncryptedPayload(remaining.Slice(2).ToArray());
                else
                    frame.SetUnEncryptedPayload(remaining.ToArray());
                break;
            default:
                throw new UnimplementedFeatureException("Unsupported Application Layer");
        }
        // Only an empty span is passed here, because the branch above already stored the payload
        // on the frame.
        frame.HandlePayload(ReadOnlySpan<byte>.Empty);
        return;
    }

    // EN 13757-3
    private void ParseAFL(ReadOnlySpan<byte> data)
    {
        // AFL layout is one length byte, then a two-byte little-endian FCL, then optional fields
        // in a fixed order: MCL, KDF selection, message counter, MAC and message length. Each
        // field is present only when its FCL bit is set (0x2000, 0x200, 0x800, 0x400 and 0x1000
        // respectively).
        RequireLength(data, 3, "Not enough data for AFL");
        int i = 0;
        int fragment_length = data[i];
        int fcl = data[i + 1] | (data[i + 2] << 8);
        bool hasMCL = (fcl & 0x2000) > 0;
        bool hasMessageLength = (fcl & 0x1000) > 0;
        bool hasMessageCounter = (fcl & 0x800) > 0;
        bool hasMAC = (fcl & 0x400) > 0;
        bool hasKdfs = (fcl & 0x200) > 0;

        // Field bytes
        uint? messageCounter = null;
        int? mclContainer = null;
        int? messageLength = null;
        int? kdf_selection = null;
        byte[]? mac = null;

        int mac_length = 0;
        // i now points past the length byte and the FCL. Each optional field checks its own length
        // before reading and then advances i.
        i += 3;
        if (hasMCL)
        {
            RequireLength(data, i + 1, "Not enough data for AFL");
            mclContainer = data[i++];
            // The low nibble of the MCL is the MAC size code. Without an MCL the code stays 0, so
            // a set MAC bit then reads a zero-length MAC.
            mac_length = mclContainer.Value & 0xF;
        }

        if (hasKdfs)
        {
            RequireLength(data, i + 2, "Not enough data for AFL");
            kdf_selection = data[i] | (data[i + 1] << 8);
            i += 2;
        }

        if (hasMessageCounter)
        {
            RequireLength(data, i + 4, "Not enough data for AFL");
            messageCounter = (uint)(data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24));
            i += 4;
        }

        if (hasMAC)
        {
            int length = 0;
            // Size codes map 4 to 4 bytes, 5 to 8, 6 to 12 and 7 to 16. Code 0 gives an empty MAC,
            // and every other code throws.
            switch (mac_length)
            {
                case 0x0:
                    break;
                case 0x4:
                    length = 4;
                    break;
                case 0x5:
                    length = 8;
                    break;
                case 0x6:
                    length = 12;
                    break;
                case 0x7:
                    length = 16;
                    break;
                default:
                    throw new UnimplementedFeatureException("Unsupported Message Authentication");
            }

            RequireLength(data, i + length, "Not enough data for AFL");
            mac = data.Slice(i, length).ToArray();
            i += length;
        }

        if (hasMessageLength)
        {
            RequireLength(data, i + 2, "Not enough data for AFL");
            messageLength = data[i] | (data[i + 1] << 8);
            i += 2;
        }

        // The length byte counts the AFL bytes after itself, so it must equal i - 1. Example: an
        // FCL with the MCL and message-counter bits set consumes 1 + 2 + 1 + 4 = 8 bytes, so the
        // length byte must be 7, and the inner layer then starts at offset 8.
        if (fragment_length + 1 != i)
            throw new BadAuthenticationFragmentationLayerLengthException("Mismatch in frame AFL");
        // The status starts as Unverified. The MessageCounter stored here is the fallback nonce
        // counter read by ExtracMode10.
        frame.AFL = new AutheticationFragmentationData(fcl, mclContainer, messageCounter, mac, messageLength, kdf_selection, MessageAuthenticationStatus.Unverified);
        Parse(data.Slice(fragment_length + 1));
    }

    // EN 13757-3
    private void ParseExtended8d(ReadOnlySpan<byte> data)
    {
        if (data.Length < 8)
            throw new UnfinishedFrameException("Not enough data for 0x8D ELL");
        // ELL layout is CC at byte 0, ACC at 1, a 32-bit little-endian session number at 2..5 and
        // a two-byte CRC at 6..7, followed by the inner layer.
        int TPLSN = data[2] | (data[3] << 8) | (data[4] << 16) | (data[5] << 24);
        var ell = new ExtendedLinkLayerData { SN = TPLSN, ACC = data[1], CC = (ExtendedLinkLayerData.CommunicationControl)data[0] };
        frame.Acc = ell.ACC;                            // Caution: This will overwrite the Transport Layer access counter in EN 13757-7 (0x78 and 0x7A cases)
        frame.TransportData = ell;
        // The top three bits of the session number select the handling. Because a signed int is
        // shifted, a set top bit gives a negative value, which falls into default like every value
        // other than 0 and 1.
        int TPLMF = TPLSN >> 29;
        switch (TPLMF)
        {
            case 0x0:
                // The inner layer is parsed only when the CRC over everything after byte 8
                // matches. On a mismatch the error is logged and nothing after the ELL is decoded.
                int TPLCS = data[6] | (data[7] << 8);           // CRC on DLL T-field + unencrypted TPL bytes
                if (CRC13757.Calculate(data.Slice(8)) == TPLCS) // Skip 4 bytes (EN/ISO 14575 - 3.9.3.3) and ELL(6 bytes)
                    Parse(data.Slice(8));
                else
                    frame.ErrorList.Add(new BadCrcException("Failed CRC check for Unencrypted ELL data"));
                break;
            case 0x1:
                // The encrypted payload starts at offset 6, so the two CRC bytes are part of it.
                // No inner parse runs here, so the transport layer stays undecoded.
                frame.SetEncryptedPayload(data.Slice(6).ToArray());
                frame.EncryptionMode = EncryptionMode.EllAesCtr;
                frame.IsDecryptable = true;
                break;
            default:
                frame.SetEncryptedPayload(data.Slice(6).ToArray());
                // UnknownEncryption (-1) marks a security mode not known here; the payload is still
                // kept for inspection.
                frame.EncryptionMode = EncryptionMode.UnknownEncryption;
                frame.ErrorList.Add(new DecryptionFailureException("Unknown encryption mode"));
                break;
        }
    }

    private void ParseExtended8c(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2)
            throw new UnfinishedFrameException("Not enough data for 0x8C ELL");
        // The 0x8C form carries only CC and ACC, with no session number, so SN keeps its default.
        var ell = new ExtendedLinkLayerData { ACC = data[1], CC = (ExtendedLinkLayerData.CommunicationControl)data[0] };
        frame.Acc = ell.ACC; // Caution: This will overwrite the Transport Layer access counter in EN 13757-7 (0x78 and 0x7A cases)
        frame.TransportData = ell;
        // This is set before recursing so that the ??= in Parse's headerless cases keeps
        // Unencrypted.
        frame.EncryptionMode = EncryptionMode.Unencrypted;
        Parse(data.Slice(2));
    }

    // EN 13757-4:2019 Section 9.4.2
    private void ParseLongHeader(ReadOnlySpan<byte> data)
    {
        // The manufacturer code sits at 4..5, version at 6 and device at 7, with the short header
        // from offset 8, so 12 bytes are required.
        if (data.Length < 12)
            throw new UnfinishedFrameException("Not enough data for Long Header APL");

        // When the link layer already supplied an address, it is kept as the Radio module before
        // this header replaces Manufacturer, Serial, Version and Device.
        if (frame.Manufacturer != null)
        {
            frame.Radio = new RadioModule { Serial = frame.Serial.GetValueOrDefault(), Manufacturer = frame.Manufacturer, UniqueAddress = frame.UniqueAddress, Version = frame.Version.GetValueOrDefault(), Device = frame.Device.GetValueOrDefault() };
        }
        // Read little-endian, so bytes 0x2D 0x2C give 0x2C2D.
        frame.ManufacturerCode = (data[5] << 8) + data[4];
        frame.Manufacturer = DataDecoders.DecodeManufacturer(frame.ManufacturerCode);

        // If serial decoding throws BcdDecodeException, the catch block builds the serial from
        // bytes 2, 3, 6 and 7 and takes version and device from bytes 0 and 1.
        try
        {
            frame.SetSerialFromBytes(data);
            frame.Version = data[6];
            frame.Device = data[7];
        }
        catch (DataConverters.BcdDecodeException)
        {
            // For Sensus/Radianse meters: Device and version appear to be swapped
            // Fallback: Use catchall function to generate serial and then replace version and Device
            frame.SetSerialFromBytes(new[] { data[2], data[3], data[6], data[7] });
            frame.Version = data[0];
            frame.Device = data[1];
        }

        // Sharing ParseShortHeader makes ACC, status, config and security handling identical for
        // long and short headers.
        ParseShortHeader(data.Slice(8));
    }

    // EN 13757-4:2019 Section 9.4.1
    private void ParseShortHeader(ReadOnlySpan<byte> data)
    {
        // Short header layout is ACC at 0, status at 1 and a little-endian config word at 2..3.
        // The security mode is the low five bits of byte 3, which are config bits 8..12.
        if (data.Length < 4)
            throw new UnfinishedFrameException("Not enough data for Short Header APL");

        int encryptionMode = data[3] & 0x1F;
        byte acc = data[0];
        byte status = data[1];
        uint config = (uint)(data[2] | (data[3] << 8));
        frame.Acc = acc;
        frame.Status = status;

        // DME 2080 specific config word when using mode 7
        if (DMEManufacturers.Contains(frame.Manufacturer) && (((config >> 8) & 0x10) == 0x10))
        {
            // Construct Mode 7 style IV (8 bytes)
            var iv1 = new byte[4];
            // This branch is reached when the manufacturer is in DMEManufacturers and config bit
            // 12 is set, and it takes precedence over the mode switch. iv1 becomes CI, ACC, status
            // and the config low byte, and read big-endian it forms C.
            data.Slice(0, 3).CopyTo(iv1.AsSpan(1));
            iv1[0] = frame.ControlInformation!.Value; // CI-field
            // iv2 holds the manufacturer code (little-endian), version, device and then the four
            // coded serial bytes. Its two halves, read big-endian, become A and B.
            var iv2 = new byte[8];
            frame.CodedSerial.CopyTo(iv2.AsSpan(4));
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(iv2.AsSpan(0, 2), (ushort)frame.ManufacturerCode);
            iv2[2] = (byte)frame.Version!.Value;
            iv2[3] = (byte)frame.Device!.Value;

            frame.TransportData = new RealDataTransport
            {
                Config = config,
                Acc = acc,
                Status = status,
                Parent = frame.TransportData,
                A = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(iv2),
                B = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(iv2.AsSpan(4)),
                C = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(iv1)
            };

            frame.IsDecryptable = true;
            // The config low byte gives the encrypted length. For 0x20 the payload is bytes 4..35,
            // so 36 bytes are required, and any bytes after it are not stored.
            RequireLength(data, 4 + data[2], "Not enough data for encrypted payload");
            frame.SetEncryptedPayload(data.Slice(4, data[2]).ToArray());
            frame.EncryptionMode = EncryptionMode.ProprietaryRealData;
        }
        else
        {
            switch (encryptionMode)
            {
                case 0x0: // No encryption; can e.g. have CRC in span 4:5  
                    ExtractUnencrypted(data, acc, status, config);
                    break;

                case 0x5: // Full encryption mode 5
                    ExtractMode5(data, acc, status, config);
                    break;

                case 0x7: // Mode 7
                    ExtractMode7(data, acc, status, config);
                    break;

                case 0x9: // Mode 9
                    ExtractMode9(data, acc, config);
                    break;

                case 0xA: // Mode 10
                    ExtracMode10(data, acc, status, config);
                    break;

                // case 0x5 with bidirectional communication; only used by some WDN meters
                case 0x15: // Mode 5
                    // Mode value 0x15 is mode 5 with the 0x10 bit also set. Only the manufacturer
                    // string "WDN" takes the Mode 5 path; all others are handled as unknown.
                    if (frame.Manufacturer == "WDN")
                        goto case 0x5;

                    goto default;

                case 0x10: // DNM Dynamic IV in 4:5 and "2F 2F" in 6 onwards
                        // This needs a config low byte of 6 or 7 (bit 0 is ignored) and the
                        // manufacturer "BMT". Everything after the header is then kept as the
                        // encrypted payload.
                        if ((data[2] & 0xFE) == 6 && frame.Manufacturer == "BMT")
                        {
                            frame.IsDecryptable = true;
                            frame.SetEncryptedPayload(data.Slice(4).ToArray());
                            frame.EncryptionMode = EncryptionMode.ProprietaryBMeters;
                            break;
                        }
                        else goto default;

                default:
                    // Unknown modes keep the bytes after the header as encrypted payload and log
                    // the error instead of throwing.
                    frame.SetEncryptedPayload(data.Slice(4).ToArray());
                    frame.EncryptionMode = EncryptionMode.UnknownEncryption;
                    frame.ErrorList.Add(new DecryptionFailureException("Unknown encryption mode"));
                    break;
            }
        }
    }

    private void ExtracMode10(ReadOnlySpan<byte> data, byte acc, byte status, uint config)
    {
        // The nonce needs four coded address bytes, which an earlier header must already have put
        // on the frame.
        if (frame.CodedSerial.Length < 4)
            throw new MissingAddressForMode10Exception("Address information from installation frame needed for decryption");
        // Mode 10 uses two extra config bytes, at offsets 4 and 5, which are merged into bits
        // 16..31 of Config.
        RequireLength(data, 6, "Not enough data for Mode 10 APL");

        // The nonce is 13 bytes: manufacturer code little-endian, four address bytes, version,
        // device and a zero byte, then four counter bytes filled big-endian below. The counter
        // bytes stay zero when no counter is found.
        byte[] iv =
        [
            (byte)(frame.ManufacturerCode & 0xFF),
            (byte)((frame.ManufacturerCode >> 8) & 0xFF),
            frame.CodedSerial[0],
            frame.CodedSerial[1],
            frame.CodedSerial[2],
            frame.CodedSerial[3],
            (byte)frame.Version!.Value,
            (byte)frame.Device!.Value,
            0x00,

            // Will update with message counter,
            0x00,
            0x00,
            0x00,
            0x00,
        ];

        // Content comes from the top two bits of byte 3. KDF comes from bits 4..5 of byte 4, and
        // the key ID from its low nibble.
        var mode10 = new Mode10Data
        {
            Config = (config | ((uint)data[4] << 16) | ((uint)data[5] << 24)),
            Content = (ContentOfMessage)(data[3] >> 6),
            Kdf = (KeyDerivation)((data[4] >> 4) & 0x03),
            KeyID = (byte)(data[4] & 0x0F),
            Acc = acc,
            Status = status,
            Parent = frame.TransportData
        };

        frame.TransportData = mode10;
        frame.EncryptionMode = EncryptionMode.Mode10;

        int i = 6;

        // Config bit 22 (byte 4, bit 6) adds a key version byte.
        if ((mode10.Config & 0x400000) > 0)
        {
            RequireLength(data, i + 1, "Not enough data for Mode 10 APL");
            mode10.KeyVersion = data[i];
            i++;
        }

        // Message counter inside Mode 10 payload?
        if ((mode10.Config & 0x2000) > 0)
        {
            // Procedeer to use this counter and update the decryption IV
            RequireLength(data, i + 4, "Not enough data for Mode 10 APL");
            // Config bit 13 selects a counter in the header; otherwise the AFL counter, if
            // present, is used. The counter is read little-endian and written to the nonce
            // big-endian, so 0x01020304 gives nonce bytes 9..12 as 01 02 03 04.
            uint messageCounter = (uint)(data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24));
            mode10.MessageCounter = messageCounter;
            iv[9] = (byte)((messageCounter >> 24) & 0xFF);
            iv[10] = (byte)((messageCounter >> 16) & 0xFF);
            iv[11] = (byte)((messageCounter >> 8) & 0xFF);
            iv[12] = (byte)((messageCounter >> 0) & 0xFF);
            i += 4;
        }
        // No message counter in Mode 10 payload, but in AFL?
        else if (frame.AFL?.MessageCounter != null)
        {
            uint messageCounter = frame.AFL.MessageCounter.Value;
            iv[9] = (byte)((messageCounter >> 24) & 0xFF);
            iv[10] = (byte)((messageCounter >> 16) & 0xFF);
            iv[11] = (byte)((messageCounter >> 8) & 0xFF);
            iv[12] = (byte)((messageCounter >> 0) & 0xFF);
        }

        mode10.SetNonce(iv);

        // The low two bits of byte 5 give the tag size. All four values are covered, so the size
        // is always 4, 8, 12 or 16.
        switch (mode10.Config & 0x3000000u)
        {
            case 0:
                mode10.AuthenticationTagSize = 4;
                break;
            case 0x1000000u:
                mode10.AuthenticationTagSize = 8;
                break;
            case 0x2000000u:
                mode10.AuthenticationTagSize = 12;
                break;
            case 0x3000000u:
                mode10.AuthenticationTagSize = 16;
                break;
        }

        // The config low byte is the encrypted length, and 0xFF means everything up to the tag.
        // For example, 40 remaining bytes with an 8-byte tag give 32.
        mode10.EncryptedLength = (ushort)(mode10.Config & 0xFF);
        var encryptedData = data.Slice(i);

        // Encrypted field that spans from the encrypted length to the end of data, so must subtract the message authentication code length (if present).
        if (mode10.EncryptedLength == 0xFF)
            mode10.EncryptedLength = (ushort)(encryptedData.Length - mode10.AuthenticationTagSize);

        // Example: 30 bytes after the header, with an encrypted length of 16 and a 4-byte tag,
        // leave 10 unencrypted bytes, laid out as encrypted bytes, then unencrypted bytes, then
        // the tag. If encrypted length plus tag exceeds the bytes present, the error is logged and
        // no payload is stored, although TransportData and EncryptionMode are already set.
        if (encryptedData.Length < (mode10.EncryptedLength + mode10.AuthenticationTagSize))
        {
            frame.ErrorList.Add(new DecryptionFailureException("Not enough data for Mode 10"));
            return;
        }

        mode10.UnencryptedLength = (ushort)(encryptedData.Length - mode10.EncryptedLength - mode10.AuthenticationTagSize);

        frame.IsDecryptable = true;
        frame.SetEncryptedPayload(encryptedData.Slice(0, mode10.EncryptedLength).ToArray());
        mode10.SetAuthenticationTag(encryptedData.Slice(mode10.EncryptedLength + mode10.UnencryptedLength, (int)mode10.AuthenticationTagSize).ToArray());

        if (mode10.UnencryptedLength > 0)
            frame.SetUnEncryptedPayload(encryptedData.Slice(mode10.EncryptedLength, mode10.UnencryptedLength).ToArray());
    }

    private void ExtractMode9(ReadOnlySpan<byte> data, byte acc, uint config)
    {
        // The mode is set first, so it is recorded even when the checks below return early with an
        // error.
        frame.EncryptionMode = EncryptionMode.Mode9;

        // Ensure compliance with EN13757-7 which mandates that config word extension bit is not used
        if ((config & 0x8000) > 0)
        {
            frame.ErrorList.Add(new DecryptionFailureException("Reserved config extension used for Mode 9"));
            return;
        }

        // The tag is 12 bytes when config bit 13 is set, and absent otherwise. KDF and key ID come
        // from bits 4..5 and 0..3 of the config low byte.
        var mode9 = new Mode9Data
        {
            Config = config,
            Acc = acc,
            AuthenticationTagSize = (config & 0x2000) > 0 ? 12u : 0u,
            Kdf = (KeyDerivation)((config >> 4) & 0x3),
            KeyID = (byte)(config & 0xF),
            Parent = frame.TransportData
        };
        frame.TransportData = mode9;

        // data[4..5] always contains exchange key and flags, so skip this. Also skip mac, crypto offset and dynamic IV
        int offset_in_data = 4;
        int key_length = 0;        // Exchange key or MAC size in bytes. Should be left at 0 if absent.
        int encrypted_length = 1;  // Encrypted length and plaintext length, 1 byte specified unless bit 6(7) set
        int plaintext_length = 1;  // Which means two bytes each.

        // Config bit 14 adds a key version byte, and key_length records that for the associated
        // data.
        if ((config & 0x4000) > 0)
        {
            RequireLength(data, offset_in_data + 1, "Not enough data for Mode 9 APL");
            mode9.KeyVersion = data[offset_in_data];
            key_length = 1;
            offset_in_data++;
        }

        // Config bit 6 widens the encrypted length to two little-endian bytes, and bit 7 does the
        // same for the plaintext length below.
        if ((config & 0x40) > 0)
        {
            RequireLength(data, offset_in_data + 2, "Not enough data for Mode 9 APL");
            mode9.EncryptedLength = (ushort)(data[offset_in_data] + (data[offset_in_data + 1] << 8));
            encrypted_length = 2;
            offset_in_data += 2;
        }
        else
        {
            RequireLength(data, offset_in_data + 1, "Not enough data for Mode 9 APL");
            mode9.EncryptedLength = data[offset_in_data];
            offset_in_data++;
        }

        if ((config & 0x80) > 0)
        {
            RequireLength(data, offset_in_data + 2, "Not enough data for Mode 9 APL");
            mode9.UnencryptedLength = (ushort)(data[offset_in_data] + (data[offset_in_data + 1] << 8));
            plaintext_length = 2;
            offset_in_data += 2;
        }
        else
        {
            RequireLength(data, offset_in_data + 1, "Not enough data for Mode 9 APL");
            mode9.UnencryptedLength = data[offset_in_data];
            offset_in_data++;
        }

        RequireLength(data, offset_in_data + 4, "Not enough data for Mode 9 APL");
        // The counter is four bytes little-endian. The nonce holds the eight address bytes
        // followed by the counter reversed, 12 bytes in all.
        mode9.MessageCounter = (uint)(data[offset_in_data] | (data[offset_in_data + 1] << 8) | (data[offset_in_data + 2] << 16) | (data[offset_in_data + 3] << 24));
        mode9.SetNonce(new byte[]
        {
            (byte)(frame.ManufacturerCode & 0xFF),
            (byte)((frame.ManufacturerCode >> 8) & 0xFF),
            frame.CodedSerial[0],
            frame.CodedSerial[1],
            frame.CodedSerial[2],
            frame.CodedSerial[3],
            (byte)frame.Version!.Value,
            (byte)frame.Device!.Value,
            data[offset_in_data + 3],
            data[offset_in_data + 2],
            data[offset_in_data + 1],
            data[offset_in_data + 0]
        });
        offset_in_data += 4;

        // The associated data repeats the header: CI, ACC, status and the two config bytes (5
        // bytes), the optional key version and the length fields, followed by the plaintext. With
        // no key version and one-byte lengths the offset is 7, so 10 plaintext bytes give a
        // 17-byte array.
        int associated_data_offset = 5 + key_length + encrypted_length + plaintext_length;
        byte[] assocated_data = new byte[mode9.UnencryptedLength + associated_data_offset];
        // The plaintext is copied only when it fits within the input. Otherwise that region stays
        // zero, and the length check below logs the error.
        if (mode9.UnencryptedLength > 0 && data.Length >= offset_in_data + mode9.EncryptedLength + mode9.UnencryptedLength)
        {
            // Unencrypted data follows the encrypted data and is authenticated
            data.Slice(offset_in_data + mode9.EncryptedLength, mode9.UnencryptedLength).CopyTo(assocated_data.AsSpan(associated_data_offset));
        }

        assocated_data[0] = frame.ControlInformation!.Value;
        // ACC and status are read from the frame, where ParseShortHeader set them before this
        // call.
        assocated_data[1] = (byte)frame.Acc!;
        assocated_data[2] = (byte)frame.Status!;
        assocated_data[3] = (byte)(mode9.Config & 0xFF);
        assocated_data[4] = (byte)((mode9.Config >> 8) & 0xFF);

        if (key_length == 1)
            assocated_data[5] = mode9.KeyVersion!.Value;

        assocated_data[5 + key_length] = (byte)(mode9.EncryptedLength & 0xFF);

        if (encrypted_length == 2)
            assocated_data[6 + key_length] = (byte)((mode9.EncryptedLength >> 8) & 0xFF);

        assocated_data[5 + key_length + encrypted_length] = (byte)(mode9.UnencryptedLength & 0xFF);

        if (plaintext_length == 2)
            assocated_data[6 + key_length + encrypted_length] = (byte)((mode9.UnencryptedLength >> 8) & 0xFF);

        mode9.SetAssociatedData(assocated_data);

        // After the counter the layout is encrypted bytes, then plaintext, then the tag.
        var encryptedData = data.Slice(offset_in_data);

        // Short input is logged rather than thrown, after the nonce and associated data have
        // already been stored.
        if (encryptedData.Length < (mode9.EncryptedLength + mode9.UnencryptedLength + mode9.AuthenticationTagSize))
        {
            frame.ErrorList.Add(new DecryptionFailureException("Not enough data for Mode 9"));
            return;
        }

        frame.IsDecryptable = true;
        frame.SetEncryptedPayload(encryptedData.Slice(0, mode9.EncryptedLength).ToArray());

        if (mode9.UnencryptedLength > 0)
            frame.SetUnEncryptedPayload(encryptedData.Slice(mode9.EncryptedLength, mode9.UnencryptedLength).ToArray());

        // Append auth tag last, because we want to decrypt in place and not re-assemble the CI-Field CRC.
        mode9.SetAuthenticationTag(encryptedData.Slice(mode9.EncryptedLength + mode9.UnencryptedLength, (int)mode9.AuthenticationTagSize).ToArray());
    }

    private void ExtractMode7(ReadOnlySpan<byte> data, byte acc, byte status, uint config)
    {
        // Header must have AES, field, keyID and block count
        int headerLength = 5;
        // The five header bytes are the 4-byte short header plus config extension byte 4, which is
        // merged into Config bits 16..23.
        if (data.Length < headerLength)
            throw new UnfinishedFrameException("Not enough data for Mode 7 APL");
        // EncryptedBlocks is the high nibble of the config low byte and counts 16-byte blocks.
        var mode7 = new Mode7Data
        {
            Config = (config | ((uint)data[4] << 16)),
            Acc = acc,
            Status = status,
            EncryptedBlocks = (ushort)((data[2] & 0xF0) >> 4),
            Parent = frame.TransportData
        };

        // Bit 22 (byte 4, bit 6) adds a key version byte, and bit 13 adds a two-byte little-endian
        // counter. headerLength grows with each.
        if ((mode7.Config & 0x400000) > 0)
        {
            if (data.Length < headerLength + 1)
                throw new UnfinishedFrameException("Not enough data for Mode 7 APL");
            mode7.KeyVersion = data[headerLength++];
        }

        if ((mode7.Config & 0x2000) > 0)
        {
            if (data.Length < headerLength + 2)
                throw new UnfinishedFrameException("Not enough data for Mode 7 APL");
            mode7.MessageCounter = data[headerLength] | (data[headerLength + 1] << 8);
            headerLength += 2;
        }

        frame.TransportData = mode7;

        frame.IsDecryptable = true;

        // The header bytes, including any optional fields, are stored on mode7 before the payload
        // length is checked.
        mode7.SetHeaderBytes(data.Slice(0, headerLength).ToArray());
        // Example: 0x30 in byte 2 gives 3 blocks, or 48 bytes, so a 5-byte header needs 53 bytes
        // in all, and any bytes beyond that become the unencrypted payload. Throwing here leaves
        // TransportData and IsDecryptable already set.
        if (data.Length < headerLength + mode7.EncryptedBlocks * 16)
            throw new UnfinishedFrameException($"Missing {mode7.EncryptedBlocks * 16 + headerLength - data.Length} bytes of encrypted data");
        frame.SetEncryptedPayload(data.Slice(headerLength, mode7.EncryptedBlocks * 16).ToArray());
        if (data.Length > headerLength + mode7.EncryptedBlocks * 16)
            frame.SetUnEncryptedPayload(data.Slice(headerLength + mode7.EncryptedBlocks * 16).ToArray());
        frame.EncryptionMode = EncryptionMode.Mode7;
    }

    private void ExtractMode5(ReadOnlySpan<byte> data, byte acc, byte status, uint config)
    {
        // Config bits used: 0 is the hop count, 1 repeated ACC, 4..7 the encrypted block count, 13
        // synchronous and 15 bidirectional.
        var mode5 = new Mode5Data
        {
            Config = config,
            Acc = acc,
            Status = status,
            EncryptedBlocks = (ushort)((config & 0xf0) >> 4),
            HopCount = config & 1,
            RepeatedAcc = (config & 2) != 0,
            Synchron = (config & 0x2000) != 0,
            BiDir = (config & 0x8000) != 0,
            Parent = frame.TransportData
        };

        // The IV is 16 bytes: manufacturer code little-endian, four address bytes, version and
        // device, then ACC repeated eight times.
        mode5.SetIV(new byte[]
        {
            (byte)(frame.ManufacturerCode & 0xFF),
            (byte)((frame.ManufacturerCode >> 8) & 0xFF),
            frame.CodedSerial[0],
            frame.CodedSerial[1],
            frame.CodedSerial[2],
            frame.CodedSerial[3],
            (byte)frame.Version!.Value,
            (byte)frame.Device!.Value,
            acc,
            acc,
            acc,
            acc,
            acc,
            acc,
            acc,
            acc
        });

        frame.TransportData = mode5;
        frame.IsDecryptable = true;

        // Example: a config low byte of 0x20 gives 2 blocks, or 32 bytes, so at least 36 bytes are
        // needed.
        int nBytesToCrypt = mode5.EncryptedBlocks * 16;
        if (data.Length < 4 + nBytesToCrypt)
            throw new UnfinishedFrameException("Not enough data for encrypted blocks");

        // The encrypted payload is everything after the header. When it is longer than the blocks,
        // the bytes past them are also stored as the unencrypted payload.
        frame.SetEncryptedPayload(data.Slice(4).ToArray());
        if (frame.GetEncryptedPayload().Length > nBytesToCrypt)
            frame.SetUnEncryptedPayload(data.Slice(4 + nBytesToCrypt).ToArray());
        frame.EncryptionMode = EncryptionMode.Mode5;
        frame.TransportData = mode5;
    }

    private void ExtractUnencrypted(ReadOnlySpan<byte> data, byte acc, byte status, uint config)
    {
        // Mode5Data is reused for the plain header, without a block count or IV.
        var mode5 = new Mode5Data
        {
            Config = config,
            Acc = acc,
            Status = status,
            Parent = frame.TransportData,
            HopCount = config & 1,
            RepeatedAcc = (config & 2) != 0,
            Synchron = (config & 0x2000) != 0,
            BiDir = (config & 0x8000) != 0
        };
        frame.TransportData = mode5;
        frame.EncryptionMode ??= EncryptionMode.Unencrypted;

        // A 0x2F 0x2F filler pair directly after the header is skipped when present.
        if (data.Length > 5 && data[4] == 0x2F && data[5] == 0x2F)
            frame.SetUnEncryptedPayload(data.Slice(6).ToArray());
        else
            frame.SetUnEncryptedPayload(data.Slice(4).ToArray());
    }

    /// <summary>
    /// Shared bounds check, where length is the minimum total number of bytes the span must hold.
    /// </summary>
    private static void RequireLength(ReadOnlySpan<byte> data, int length, string message)
    {
        if (data.Length < length)
            throw new UnfinishedFrameException(message);
    }

    /// <summary>
    /// Manufacturer strings that enable the proprietary branch in ParseShortHeader.
    /// </summary>
    private static readonly string[] DMEManufacturers = ["DME", "HYD", "SPL", "EWT", "DFS"];
}
