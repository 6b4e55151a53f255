/*
 * Decrypts and checks meter frames in place. Decrypt dispatches on the frame's encryption mode.
 * Each routine casts TransportData to its own parameter type and builds the key, IV, nonce or
 * associated data from it and from header fields. On success it clears IsDecryptable, stores the
 * plaintext with SetDecryptedPayload and calls HandlePayload; the AES-CTR path instead passes the
 * plaintext to a Parser. False means an unhandled mode or a failed output check (start bytes,
 * checksum, CRC or tag), while most modes throw DecryptionFailureException on missing transport
 * data. VerifyCMAC and ComputeCMAC recompute a Mode 7 frame's AFL MAC and record the result on the
 * AFL.
 */
using MeterBus.APL;
using MeterBus.Exceptions;
using MilaTix.PayloadPluginBase.DataTypes;
using System.Security.Cryptography;
using MilaTix.Helpers;
using System.Runtime.CompilerServices;
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using System.Buffers.Binary;

namespace MeterBus.Encryption
{
    public static class Decryptor
    {
        /// <summary>
        /// Shared 16-byte IV that DecryptProfileB passes to the CBC decryption. Nothing in this
        /// class writes to it, and every Profile B call reuses the same array.
        /// </summary>
        private static readonly byte[] ZERO = new byte[16];

        /// <summary>
        /// A null frame throws ArgumentNullException. A frame that is not marked decryptable
        /// returns true untouched, so calling this again after a successful decryption (which
        /// clears IsDecryptable) does not decrypt twice.
        /// </summary>
        public static bool Decrypt(Frame frame, byte[] aesKey)
        {
            System.ArgumentNullException.ThrowIfNull(frame);

            if (frame.IsDecryptable)
            {
                switch (frame.EncryptionMode)
                {
                case EncryptionMode.Mode5:
                    return DecryptProfileA(frame, aesKey);
                case EncryptionMode.Mode7:
                    return DecryptProfileB(frame, aesKey);
                    case EncryptionMode.Mode9:
                        return DecryptMode9(frame, aesKey);
                    case EncryptionMode.Mode10:
                        return DecryptMode10(frame, aesKey);
                    case EncryptionMode.EllAesCtr:
                        return DecryptAesCtr(frame, aesKey);
                    case EncryptionMode.ProprietaryRealData:
                        return DecryptRealData(frame, aesKey);
                    // An unencrypted frame that is still flagged decryptable counts as success
                    // with nothing to do, and IsDecryptable is left as it is.
                    case EncryptionMode.Unencrypted:
                    return true;
                    
                }
                // Any encryption mode not listed above reports failure instead of throwing.
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Proprietary stream scheme. A 32-bit seed is the XOR of the first two big-endian words of
        /// the key with the transport's A, B and C values, and each payload byte is XORed with the
        /// low byte of the next shift-register state. The key needs at least eight bytes, or
        /// ReadUInt32BigEndian throws. Example: key bytes 00 00 00 01 00 00 00 02 give A1 = 1 and
        /// A2 = 2, so the seed is 3 ^ A ^ B ^ C.
        /// </summary>
        private static bool DecryptRealData(Frame frame, byte[] aesKey)
        {
            var realData = frame.TransportData as RealDataTransport;
            if (realData is not null)
            {
                uint A1 = BinaryPrimitives.ReadUInt32BigEndian(aesKey);
                uint A2 = BinaryPrimitives.ReadUInt32BigEndian(aesKey.AsSpan(4));
                uint k = A1 ^ A2 ^ realData.A ^ realData.B  ^ realData.C;
                // The XOR runs on a new array, so the array returned by GetEncryptedPayload is not
                // modified by this method.
                var data = new byte[frame.GetEncryptedPayload().Length];
                frame.GetEncryptedPayload().CopyTo(data, 0);
                for(int i=0; i<data.Length; i++)
                {
                    // The state advances before each byte, so even the first byte uses
                    // NextKey(seed) rather than the seed itself.
                    k = NextKey(k);
                    data[i] = (byte)(data[i] ^ k);
                }
                // Checksum check: bits 8 to 15 of Config must equal the byte sum of the plaintext,
                // with both values reduced to a byte and masked with 0xEF. Example: plaintext
                // 0x80, 0x90 sums to 0x110, whose low byte is 0x10 and masks to 0x00, so Config
                // bits 8 to 15 must be 0x00 or 0x10.
                byte crc1 = (byte)(((realData.Config >> 8) & 0xEF));
                byte crc2 = (byte)(data.Sum(x => x) & 0xEF);
                if (crc1 != crc2)
                    return false;
                // Cleared before HandlePayload runs, so a later Decrypt call on this frame returns
                // true without applying the keystream again.
                frame.IsDecryptable = false;
                frame.SetDecryptedPayload(data);
                frame.HandlePayload();
                return true;
            }
            else
            {
                throw new DecryptionFailureException("Missing transport data for RealData encrypted frame");
            }
        }

        /// <summary>
        /// Steps a 32-bit shift register eight times. Each step shifts left and sets the new bit 0
        /// to the XOR of the old bits 31, 11, 2 and 1. Example: for 0x00000002 only bit 1 is set,
        /// so the first step gives 4 + 1 = 0x00000005.
        /// </summary>
        private static uint NextKey(in uint key)
            {

                // https://en.wikipedia.org/wiki/Linear_feedback_shift_register
                // MBUS specific version

            uint k = key;
            for (int i = 0; i < 8; i++)
                {
                    bool bit31 = (k & 0x80000000) != 0;
                    bool bit11 = (k & 0x00000800) != 0;
                    bool bit2 = (k & 0x00000004) != 0;
                    bool bit1 = (k & 0x00000002) != 0;
                    k <<= 1;
                    if (bit31 ^ bit11 ^ bit2 ^ bit1)
                    {
                        k++;
                    }
                }
            return k;
        }

        /// <summary>
        /// AES-GCM decryption that uses the nonce, tag and associated data supplied by Mode9Data.
        /// The AesGcm constructor runs outside the try, so an invalid key length or tag size throws
        /// instead of returning false.
        /// </summary>
        private static bool DecryptMode9(Frame frame, ReadOnlySpan<byte> aesKey)
        {
            var mode9Data = frame.TransportData as Mode9Data;
            // AesGcm takes no tag size 0: without a tag the frame cannot be verified
            if (mode9Data?.AuthenticationTagSize == 0)
                return false;
            // When Mode9Data is null, the tag-size check above compares null with 0 and is false,
            // so a frame without transport data still reaches the throw below.
            if (mode9Data is not null)
            {
                // Mode 9 uses AES-128-GCM
                using (var aesGcm = new AesGcm(aesKey, (int)mode9Data.AuthenticationTagSize))
                {
                    // The length comes from EncryptedLength. AesGcm.Decrypt requires it to equal
                    // the ciphertext length and throws ArgumentException otherwise, which the
                    // catch below does not handle.
                    var plaintext = new byte[mode9Data.EncryptedLength];

                    try
                    {
                        // Decrypt with associated data authentication
                        aesGcm.Decrypt(
                            nonce: mode9Data.GetNonce(),
                            ciphertext: frame.GetEncryptedPayload(),
                            tag: mode9Data.GetAuthenticationTag(),
                            plaintext: plaintext,
                            associatedData: mode9Data.GetAssociatedData());

                        // The frame changes only after the tag verifies. A frame that fails keeps
                        // IsDecryptable and can be retried, for example with another key.
                        frame.IsDecryptable = false;
                        frame.SetDecryptedPayload(plaintext);
                        frame.HandlePayload();
                        return true;
                    }
                    catch (CryptographicException)
                    {
                        // Authentication tag validation failed
                        return false;
                    }
                }
            }
            else
            {
                throw new DecryptionFailureException("Missing transport data for Mode 9 encrypted frame");
            }
        }

        /// <summary>
        /// AES-CCM decryption, optionally under a per-message key made by KDF function A. The
        /// associated data is the CI, access number and status bytes, then Config as four bytes,
        /// the optional key version and the unencrypted payload.
        /// </summary>
        private static bool DecryptMode10(Frame frame, byte[] aesKey)
        {
            var mode10Data = frame.TransportData as Mode10Data;
            if (mode10Data is not null)
            {
                // Unless function A is selected, the supplied key is used unchanged.
                var derived = aesKey;

                // Function A runs a CMAC under the given key over one 16-byte block. The block
                // holds a zero byte, the message counter least significant byte first, the first
                // four CodedSerial bytes and seven 0x07 bytes. Example: counter 0x01020304 fills
                // bytes 1 to 4 with 04 03 02 01.
                if (mode10Data.Kdf == KeyDerivation.FunctionA)
                {
                    // Message counter
                    uint mc = mode10Data.MessageCounter;
                    // CBC-MAC computation - IVs MUST be handled as BigEndian (i.e. least significant byte first)
                    byte[] mac_payload = [
                        0,
                        (byte)(mc & 0xFF),
                        (byte)((mc >> 8) & 0xFF),
                        (byte)((mc >> 16) & 0xFF),
                        (byte)((mc >> 24) & 0xFF),
                        0,
                        0,
                        0,
                        0,
                        0x07, 0x07, 0x07, 0x07, 0x07, 0x07, 0x07 ];
                    // Long address - serial number
                    mac_payload[5] = frame.CodedSerial[0];
                    mac_payload[6] = frame.CodedSerial[1];
                    mac_payload[7] = frame.CodedSerial[2];
                    mac_payload[8] = frame.CodedSerial[3];
                    // Generate key
                    derived = AesCmac.CMAC128NoPadding(aesKey, mac_payload);
                }

                // Create CCM with derived key
                using (var ccm = new AesCcm(derived))
                {
                    var plaintext = new byte[mode10Data.EncryptedLength];
                    // One extra AAD byte is reserved only when a key version is present.
                    int key_version = mode10Data.KeyVersion.HasValue ? 1 : 0;
                    // AAD layout: seven header bytes, the key version if any, then the unencrypted
                    // payload. Example: with a key version and 3 unencrypted bytes the array is 7
                    // + 1 + 3 = 11 bytes long, and the payload starts at offset 8.
                    var aad = new byte[mode10Data.UnencryptedLength + 7 + key_version];

                    // AAD
                    if (mode10Data.UnencryptedLength > 0)
                        frame.GetUnEncryptedPayload().CopyTo(aad.AsMemory(7 + key_version));

                    // Access ALM header info
                    aad[0] = (byte)frame.ControlInformation;
                    aad[1] = (byte)frame.Acc;
                    aad[2] = (byte)frame.Status;
                    // Config goes into positions 3 to 6, least significant byte first.
                    aad[3] = (byte)(mode10Data.Config & 0xFF);
                    aad[4] = (byte)((mode10Data.Config >> 8) & 0xFF);
                    aad[5] = (byte)((mode10Data.Config >> 16) & 0xFF);
                    aad[6] = (byte)((mode10Data.Config >> 24) & 0xFF);

                    if (mode10Data.KeyVersion.HasValue)
                    {
                        // Fills the slot that key_version reserved, directly before the
                        // unencrypted payload copied above.
                        aad[7] = (byte)mode10Data.KeyVersion;
                    }

                    try
                    {
                        // AesCcm throws CryptographicException on a tag mismatch, which is caught
                        // below and returned as false. An ArgumentException from mismatched buffer
                        // lengths is not caught and propagates.
                        ccm.Decrypt(
                            nonce: mode10Data.GetNonce(),
                            ciphertext: frame.GetEncryptedPayload(),
                            tag: mode10Data.GetAuthenticationTag(),
                            plaintext: plaintext,
                            associatedData: aad);

                        frame.IsDecryptable = false;
                        frame.SetDecryptedPayload(plaintext);
                        frame.HandlePayload();
                        return true;
                    }
                    catch (CryptographicException)
                    {
                        // Authentication tag validation failed
                        return false;
                    }
                }
            }
            else
            {
                throw new DecryptionFailureException("Missing transport data for Mode 10 encrypted frame");
            }
        }

        /// <summary>
        /// Profile A: AES-CBC with the IV from Mode5Data over EncryptedBlocks × 16 bytes. Success
        /// requires the plaintext to begin with two 0x2F bytes, which are stripped. Example: 2
        /// blocks decrypt 32 bytes and return 30.
        /// </summary>
        private static bool DecryptProfileA(Frame frame, byte[] aes_key)
        {

            var mode5Data = frame.TransportData as Mode5Data;
            if (mode5Data is not null)
            {
                    byte[]? data = DecryptDataFromBytes_AesCBC(frame.GetEncryptedPayload(), aes_key, mode5Data.GetIV(), mode5Data.EncryptedBlocks * 16, false);
                    if(data is not null)
                    {
                        frame.IsDecryptable = false;
                        frame.SetDecryptedPayload(data);
                        frame.HandlePayload();
                        return true;
                    }
                    return false; // decryption failed
                    
            }
            else
            {
                throw new DecryptionFailureException("Missing transport data for Profile A encrypted frame");
            }
        }

        /// <summary>
        /// Profile B needs an AFL that carries a message counter. It picks the key from the KDF
        /// bits of Config, then runs AES-CBC from the shared ZERO IV over EncryptedBlocks × 16
        /// bytes, with the same start-byte check as Profile A.
        /// </summary>
        private static bool DecryptProfileB(Frame frame, byte[] aeskey)
        {
            if (frame.AFL is null)
                throw new DecryptionFailureException("Missing AFL in Profile B encrypted frame");
            if (frame.AFL.MessageCounter is null)
                throw new DecryptionFailureException("Missing message counter in AFL for Profile B encrypted frame");
            var mode7Data = frame.TransportData as Mode7Data;
            if (mode7Data is not null)
            {
                var derived = aeskey;

                // Masks bits 20 and 21 of Config. 0x000000 keeps the key, 0x100000 derives one,
                // and 0x200000 or 0x300000 throw.
                var kdf = mode7Data.Config & 0x300000;
                switch (kdf)
                {
                case 0x000000:
                    {
                        //nothing - keep aeskey as is
                        break;
                    }
                case 0x100000:
                    {
                            if (!frame.AFL.MessageCounter.HasValue)
                                throw new DecryptionFailureException("Missing message counter in AFL for Key derivation");

                            // The derivation block has the same layout as in DecryptMode10: a zero
                            // byte, the counter least significant byte first, four serial bytes
                            // and seven 0x07 bytes. ComputeCMAC builds the same block with a
                            // leading 1 to get its MAC key.
                            uint mc = frame.AFL.MessageCounter.Value;
                        // CBC-MAC computation - IVs MUST be handled as BigEndian (i.e. least significant byte first)
                        var mac_payload = new byte[] { 0,
                            (byte)(mc & 0xFF),
                            (byte)((mc >> 8) & 0xFF),
                            (byte)((mc >> 16) & 0xFF),
                            (byte)((mc >>  24) & 0xFF),
                            0, 0, 0, 0,
                            0x07, 0x07, 0x07, 0x07,
                            0x07, 0x07, 0x07 };
                        mac_payload[5] = frame.CodedSerial[0];
                        mac_payload[6] = frame.CodedSerial[1];
                        mac_payload[7] = frame.CodedSerial[2];
                        mac_payload[8] = frame.CodedSerial[3];

                            // Generate key
                            derived = AesCmac.CMAC128NoPadding(aeskey, mac_payload);

                        break;
                    }
                default:
                        // other kdf types are reserved
                        throw new DecryptionFailureException("Unsupported KDF for Profile B encrypted frame");
                }

                // Only the start bytes are checked here. The AFL CMAC is checked by VerifyCMAC,
                // not by this method.
                var data = DecryptDataFromBytes_AesCBC(frame.GetEncryptedPayload(), derived, ZERO, mode7Data.EncryptedBlocks * 16, false);
                if (data is not null)
                {
                    frame.IsDecryptable = false;
                    frame.SetDecryptedPayload(data);
                    frame.HandlePayload();
                    return true;
                }
                return false; // decryption failed

            }
            else
            {
                throw new DecryptionFailureException("Missing transport data for Profile B encrypted frame");
            }
        }

        /// <summary>
        /// Returns null when the frame, its AFL or the AFL's CMAC is missing, or when TransportData
        /// is not Mode7Data. Otherwise it returns true when the received CMAC matches the leading
        /// bytes of the computed MAC, and false if not. On true or false an
        /// AutheticationFragmentationData AFL gets Verified or Invalid. Example: an 8-byte received
        /// CMAC is compared with the first 8 computed bytes.
        /// </summary>
        public static bool? VerifyCMAC(Frame frame, byte[] aeskey)
        {
            if (frame?.AFL?.CMAC.IsEmpty ?? true)
            {
                return null;
            }
            var mode7Data = frame.TransportData as Mode7Data;
            if (mode7Data is not null)
            {
                // The MAC is computed over the bytes from GetEncryptedPayload, not over the
                // plaintext.
                var calc = ComputeCMAC(frame, mode7Data, aeskey, frame.GetEncryptedPayload());

                if (frame.AFL.CMAC.SequenceEqual(calc.AsSpan(0, frame.AFL.CMAC.Length)))
                {
                    if(frame.AFL is AutheticationFragmentationData afData)
                        afData.SetMessageAuthenticationStatus(MessageAuthenticationStatus.Verified);
                    return true;
                }
                if (frame.AFL is AutheticationFragmentationData afData2)
                    afData2.SetMessageAuthenticationStatus(MessageAuthenticationStatus.Invalid);
                return false;
            }
            return null;
        }

        /// <summary>
        /// The 16-byte AFL MAC under the (derived) key over MCL, the optional KI, MC and ML, the
        /// TPL header, the given encrypted payload and the plain payload.
        /// </summary>
        internal static byte[] ComputeCMAC(Frame frame, Mode7Data mode7Data, byte[] aeskey, byte[] encryptedPayload)
        {
            var derived = aeskey;

            // Uses the same KDF selection as DecryptProfileB, but the derivation block starts with
            // 1 instead of 0, so it yields a different key from the decryption key. The AFL is
            // dereferenced on every path below, so it must not be null.
            var kdf = mode7Data.Config & 0x300000;
            switch (kdf)
            {
                case 0x000000:
                    //nothing - keep aeskey
                    break;
                case 0x100000:
                    // constant value construct
                    // EN 13757-7:2018, Table 51
                    if (!frame.AFL!.MessageCounter.HasValue)
                        throw new DecryptionFailureException("Missing message counter in AFL for Key derivation");

                    uint mc = frame.AFL.MessageCounter.Value;
                    // CBC-MAC computation - IVs MUST be handled as BigEndian (i.e. least significant byte first)
                    var mac_payload = new byte[] {
                         1,
                         (byte)(mc & 0xFF),
                         (byte)((mc >> 8) & 0xFF),
                         (byte)((mc >> 16) & 0xFF),
                         (byte)((mc >>  24) & 0xFF),
                         frame.CodedSerial[0], frame.CodedSerial[1], frame.CodedSerial[2], frame.CodedSerial[3],
                         0x07, 0x07, 0x07, 0x07,
                         0x07, 0x07, 0x07 };

                    // Generate key
                    derived = AesCmac.CMAC128NoPadding(aeskey, mac_payload);

                    break;
                default:
                    // other kdf types are reserved
                    throw new DecryptionFailureException("Unsupported KDF or Key-ID for Profile B encrypted frame");
            }

            // rebuild message
            // header fields (at most 1 + 1 + 4 + 2 + 9 bytes) followed by the payloads
            var message = new byte[17 + mode7Data.HeaderBytes.Length
                + encryptedPayload.Length
                + frame.GetUnEncryptedPayload().Length];
            // The buffer reserves 17 header bytes, more than the actual header needs. ix counts
            // the bytes actually written, and only message[0..ix] goes into the MAC. Index 0 is
            // the message control byte, so optional fields start at 1.
            int ix = 1;     // we will add the length at the end
            message[0] = (byte)frame.AFL.MessageControl;
            // Key information, counter and length are each written only when present, so the
            // offsets of the later fields shift. Example: no key information, a counter and a
            // length give 1 + 4 + 2 = 7 bytes before the TPL part.
            if (frame.AFL.KeyInformation != null)
                message[ix++] = (byte)frame.AFL.KeyInformation;
            if (frame.AFL.MessageCounter != null)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(ix), frame.AFL.MessageCounter.Value);
                ix += 4;
            }

            if (frame.AFL.MessageLength != null)
            {
                // The cast to ushort puts only the low 16 bits of the length into the MAC,
                // little-endian.
                BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(ix), (ushort)frame.AFL.MessageLength);
                ix += 2;
            }

            // With Radio set, nine bytes follow: a fixed first byte, four serial bytes, the
            // manufacturer code little-endian, the version and the device. Without it, one
            // different fixed byte is written.
            if (frame.Radio is not null)
            {
                message[ix++] = 114;
                message[ix++] = frame.CodedSerial[0];
                message[ix++] = frame.CodedSerial[1];
                message[ix++] = frame.CodedSerial[2];
                message[ix++] = frame.CodedSerial[3];
                BinaryPrimitives.WriteUInt16LittleEndian(
                    message.AsSpan(ix),
                    (ushort)frame.ManufacturerCode);
                ix += 2;
                message[ix++] = (byte)frame.Version;
                message[ix++] = (byte)frame.Device;
            }
            else
            {
                message[ix++] = 122;
            }

            // Then come the Mode7Data header bytes, the given encrypted payload and the
            // unencrypted payload, in that order.
            mode7Data.HeaderBytes.Span.CopyTo(message.AsSpan(ix));
            ix += mode7Data.HeaderBytes.Length;

            encryptedPayload.CopyTo(message.AsSpan(ix));
            ix += encryptedPayload.Length;

            frame.GetUnEncryptedPayload().CopyTo(message.AsMemory(ix));
            ix += frame.GetUnEncryptedPayload().Length;
            // The result is the 16-byte MAC described in the summary. VerifyCMAC compares only as
            // many leading bytes as the received CMAC has.
            return AesCmac.CMAC128(derived, message.AsSpan(0, ix), 16);
        }

        /// <summary>
        /// AES-CTR built on an ECB encryptor. TransportData must be ExtendedLinkLayerData with SN
        /// set, or the cast or .Value throws. The counter block is encrypted once per 16 payload
        /// bytes to make keystream. The first two plaintext bytes are a CRC over the rest.
        /// </summary>
        private static bool DecryptAesCtr(Frame frame, byte[] aes_key)
        {
#pragma warning disable CA5358 // Meter decryption uses AES-CTR, a format-defined non-AEAD mode, despite newer AES-CCM recommendations.
            using (Aes aes = Aes.Create())
            {
                // data
                using (MemoryStream data = new MemoryStream(frame.GetEncryptedPayload()))
                using (MemoryStream results = new MemoryStream(frame.GetEncryptedPayload().Length))
                {
#pragma warning disable CA5358
                    aes.Mode = CipherMode.ECB;
#pragma warning restore CA5358
                    aes.Padding = PaddingMode.None;
                    aes.BlockSize = 128;

                    int block_size = 16;

                    // fabricate IV - 16bytes
                    //   ManID(2) + SerialNo(4) + Version(1) + DevType(1) + CC(1) + AccessNo(4) + GN(3)
                    int access_no = ((ExtendedLinkLayerData)frame.TransportData).SN!.Value;
                    // Bit 0x10 of CC is cleared below before CC enters the counter block.
                    byte cc = (byte)((ExtendedLinkLayerData)frame.TransportData).CC;

                    // clear synchronus content bit
                    cc &= 0xEF;

                    byte[] iv_create = new byte[] { (byte)(frame.ManufacturerCode & 0xFF), (byte)(frame.ManufacturerCode >> 8),
											frame.CodedSerial[0], frame.CodedSerial[1], frame.CodedSerial[2], frame.CodedSerial[3],
											(byte)(frame.Version), (byte)(frame.Device), cc,
											(byte)(access_no & 0xFF), (byte)((access_no >> 8) & 0xFF), (byte)((access_no >> 16) & 0xFF), (byte)((access_no >> 24) & 0xFF),
											0x00, 0x00, 0x00};
                    // ECB ignores this IV. The counter block is passed in as data to
                    // TransformBlock instead.
                    byte[] iv_bytes = new byte[block_size];

                    // generate the decryption keystream
                    using (ICryptoTransform enc = aes.CreateEncryptor(aes_key, iv_bytes))
                    {
                        // A clone is used so the increments below never change iv_create.
                        byte[] iv = (byte[])iv_create.Clone();
                        byte[]? keystream = null;
                        Queue<byte> keydata = new Queue<byte>();

                        int val;
                        while ((val = data.ReadByte()) != -1)
                        {
                            // Buffer management
                            if (keydata.Count == 0)
                            {
                                // A new keystream block is made only when the queue is empty.
                                // Example: a 20-byte payload uses two blocks, and the last 12
                                // keystream bytes are dropped.
                                keystream = new byte[block_size];
                                enc.TransformBlock(iv, 0, iv.Length, keystream, 0);

                                // increment counter
                                for (int i = iv.Length - 1; i >= 0; i--)
                                {
                                    // Increments the counter as a big-endian number: the last byte
                                    // is bumped, and the carry moves left only when a byte wraps
                                    // to 0. Example: ...00 FF becomes ...01 00.
                                    unchecked { iv[i]++; }
                                    if (iv[i] != 0) break;
                                }

                                foreach (byte b in keystream)
                                    keydata.Enqueue(b);
                            }

                            byte nextByte = keydata.Dequeue();

                            results.WriteByte((byte)(((byte)val) ^ nextByte));
                        }
                        // The CRC is read from the first two plaintext bytes, low byte first.
                        // Example: 0x34, 0x12 gives 0x1234.
                        results.Position = 0;
                        int CRC = results.ReadByte();
                        CRC |= (results.ReadByte() << 8);

                        // create array and parse results
                        int payload_length = (int)results.Length - 2;
                        byte[] payload = new byte[payload_length];
                        results.Read(payload, 0, payload_length);

                        // do CRC check
                        if (CRC13757.Calculate(payload) == CRC)
                        {
                            // ok, assign result and prevent double payload decryption
                            frame.IsDecryptable = false;

                            // parse the data
#pragma warning disable CA2000
                            Parser parser = new Parser(frame);
#pragma warning restore CA2000
                            // Unlike the other modes, the plaintext goes to a Parser for the frame
                            // rather than to SetDecryptedPayload and HandlePayload.
                            parser.Parse(payload);
                            return true;
                        }
                        return false; // crc failed
                    }
                }
            }
#pragma warning restore CA5358
        }

        /// <summary>
        /// Decrypt an array of bytes using AES CBC algorithm
        /// </summary>
        /// <param name="cipherText">The encrypted data</param>
        /// <param name="key">The AES key</param>
        /// <param name="iv">The AES Initialisation Vector</param>
        /// <param name="length">The number of bytes to decrypt</param>
        /// <param name="removeFiller">If true, removes the trailing 0x2F filler bytes of the payload</param>
        /// <returns>The decrypted data without the start sequence, or null if the start sequence is missing</returns>
        private static byte[]? DecryptDataFromBytes_AesCBC(byte[] cipherText, byte[] key, byte[] iv, int length, bool removeFiller)
        {
            // The output buffer holds exactly length bytes. ReadExactly throws
            // EndOfStreamException if the decrypting stream ends before that many bytes.
            var data = new byte[length];
#pragma warning disable CA5358 // Meter decryption uses AES-CBC, a format-defined non-AEAD mode, despite newer AES-CCM recommendations.
            using (Aes aes = Aes.Create())
            {
#pragma warning disable CA1416 // AES is available for .NET 7.0 on iOS, tvOS and MacCatalyst
                aes.BlockSize = 128;
                aes.KeySize = 128;
                aes.Key = key;
                aes.IV = iv;
                aes.Padding = PaddingMode.None;
#pragma warning disable CA5358
                aes.Mode = CipherMode.CBC;
#pragma warning restore CA5358

                using var dec = aes.CreateDecryptor();
#pragma warning disable CA1416
                using (MemoryStream memoryStream = new MemoryStream(cipherText))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, dec, CryptoStreamMode.Read))
                    {
                        cryptoStream.ReadExactly(data, 0, length);

                        // Check if start sequence is correct post-decryption
                        if (data[0] == 0x2F && data[1] == 0x2F)
                        {
                            // Filler bytes are trimmed from the end while they are 0x2F. Both
                            // callers in this class pass false, so they get the full length minus
                            // the two start bytes.
                            if (removeFiller)
                            {
                                // from end of payload, remove all 2F filler characters
                                while (data[length - 1] == 0x2F)
                                {
                                    --length;
                                }
                            }

                            // reduce total length
                            length -= 2;
                            // remove start sequence
                            Array.Copy(data, 2, data, 0, length);
                            // Shifting left by two and then resizing drops the start bytes.
                            // Example: 32 decrypted bytes beginning 2F 2F come back as the 30
                            // bytes after them.
                            Array.Resize(ref data, length);

                            return data;
                        }
                        // A missing start sequence is how a wrong key or IV shows up here. Both
                        // callers turn this null into false.
                        return null;
                    }
                }
            }
#pragma warning restore CA5358
        }
    }
}
