/*
 * Computes AES-CMAC tags as described in RFC 4493. Each public method derives subkeys by
 * encrypting a zero block and doubling the result with ByteArrayBSL, then XORs the last message
 * block with a subkey and chains the earlier blocks through AES. CMAC128 accepts any message
 * length, pads a partial or empty last block and can truncate the tag. CMAC128NoPadding accepts
 * only whole blocks and uses just the first subkey. Each call creates its own Aes instance.
 */
using System;
using System.Security.Cryptography;

namespace MeterBus.Encryption
{
    public static class AesCmac
    {
        /// <summary>
        /// This all-zero block serves as the IV and as the plaintext that yields L. It is only
        /// read, even while C starts out referring to it.
        /// </summary>
        private static readonly byte[] ZERO = new byte[16];

        // Used to implement AES CMAC according to RFC 4493 and NIST SP 800-38B.
        private static byte[] ByteArrayBSL(byte[] input)
        {
            // Shifts the whole value left by one bit, carrying each byte's top bit into the byte
            // before it and dropping the top bit of byte 0. For example, {0x01, 0x80} becomes
            // {0x03, 0x00}.
            var result = new byte[input.Length];
            var overflow = 0;
            for (var i = input.Length - 1; i >= 0; i--)
            {
                var v = input[i] << 1;
                v += overflow;
                result[i] = (byte)v;
                overflow = v >> 8;
            }

            return result;
        }

        public static byte[] CMAC128(byte[] key, ReadOnlySpan<byte> message, int size = 16)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            using (var aes = Aes.Create())
            {
                aes.Padding = PaddingMode.None;
                using (var encryptor = aes.CreateEncryptor(key, ZERO))
                {
                    // With the zero IV, each one-block TransformFinalBlock call yields the plain
                    // AES encryption of that block, so the chaining below XORs C into Y by hand.
                    var L = encryptor.TransformFinalBlock(ZERO, 0, 16);

                    var K1 = ByteArrayBSL(L);
                    // If the bit shifted out of L was set, 0x87 is folded into the low byte, which
                    // is the standard's doubling step; K2 is derived from K1 the same way.
                    if ((L[0] & 0x80) > 0)
                        K1[15] ^= 0x87;

                    var K2 = ByteArrayBSL(K1);
                    if ((K1[0] & 0x80) > 0)
                        K2[15] ^= 0x87;

                    // Step 1. If Mlen = 0 then n => 1; Otherwise n > Mlen/16
                    var iLength = message.Length;
                    // A 20-byte message gives n=2 and bits=4, so its last 4 bytes are padded from
                    // offset 16. A 32-byte message gives n=2, bits=0 and padding true. An empty
                    // message gives n=1 and a last block of 0x80 followed by zeros, XORed with K2.
                    var n = iLength / 16;
                    var bits = iLength % 16;
                    var padding = false;
                    if (bits > 0 || iLength == 0) n += 1;
                    else padding = true;

                    // Step 3.
                    var Mn = new byte[16];
                    var Mnstar = (n - 1) * 16;
                    if (padding)
                    {
                        // Complete last block
                        for (var i = 0; i < 16; i++)
                            Mn[i] = (byte)(message[Mnstar + i] ^ K1[i]);
                    }
                    else
                    {
                        // Incomplete last block, padded with 0x80 followed by zeros
                        for (var i = 0; i < bits; i++)
                            Mn[i] = (byte)(message[Mnstar + i] ^ K2[i]);

                        Mn[bits] = (byte)(0x80 ^ K2[bits]);
                        for (var i = bits + 1; i < 16; i++)
                            Mn[i] = K2[i];
                    }

                    // Step 5.
                    var C = ZERO;
                    var Y = new byte[16];
                    // Every block except the last is XORed into the running C and encrypted; the
                    // last block is already combined with its subkey in Mn.
                    for (var i = 0; i < n - 1; i++)
                    {
                        var t = i * 16;
                        for (var j = 0; j < 16; j++)
                            Y[j] = (byte)(C[j] ^ message[t + j]);
                        C = encryptor.TransformFinalBlock(Y, 0, 16);
                    }

                    // Step 6.
                    for (var i = 0; i < 16; i++)
                        Y[i] = (byte)(C[i] ^ Mn[i]);

                    // A size below 16 keeps the leading bytes of the tag, while 16 or more returns
                    // all 16 bytes.
                    if (size < 16)
                    {
                        var T = encryptor.TransformFinalBlock(Y, 0, 16);
                        var S = new byte[size];
                        Array.Copy(T, S, size);
                        return S; // Step 7
                    }

                    // Step 7.  Step 8.
                    return encryptor.TransformFinalBlock(Y, 0, 16);
                }
            }
        }

        // Last block of message must be a full block.
        public static byte[] CMAC128NoPadding(byte[] key, ReadOnlySpan<byte> message)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            // Only the remainder is checked, so the last block is always complete and is keyed
            // with K, the first subkey.
            if (message.Length % 16 > 0)
                throw new ArgumentException("message cannot end with partial block");

            using (var aes = Aes.Create())
            {
                aes.Padding = PaddingMode.None;
                using (var encryptor = aes.CreateEncryptor(key, ZERO))
                {
                    var L = encryptor.TransformFinalBlock(ZERO, 0, 16);
                    var K = ByteArrayBSL(L);
                    if ((L[0] & 0x80) > 0)
                        K[15] ^= 0x87;
                    var n = message.Length / 16;
                    var M = new byte[16];
                    var MOffset = (n - 1) * 16;
                    for (var i = 0; i < 16; i++)
                        M[i] = (byte)(message[MOffset + i] ^ K[i]);
                    var C = ZERO;
                    var Y = new byte[16];
                    for (var i = 0; i < n - 1; i++)
                    {
                        var t = i * 16;
                        for (var j = 0; j < 16; j++)
                            Y[j] = (byte)(C[j] ^ message[t + j]);

                        C = encryptor.TransformFinalBlock(Y, 0, 16);
                    }

                    for (var i = 0; i < 16; i++)
                        Y[i] = (byte)(C[i] ^ M[i]);
                    return encryptor.TransformFinalBlock(Y, 0, 16);
                }
            }
        }
    }
}
