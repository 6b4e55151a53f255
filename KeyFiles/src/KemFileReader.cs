/*
 * Reads a KEM key package in two steps that share the stored cipher bytes. ReadStream opens a zip
 * archive, picks the first entry with a .KEM extension and collects the base64 content of its
 * CipherValue element. Decrypt then derives an AES key from a password, decrypts those bytes as
 * XML and appends one MeterKey per Meter element to Keys. ReadStream must run first, since Decrypt
 * builds its MemoryStream from the stored array. A wrong password shows up as a false result from
 * Decrypt rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace KeyFiles
{
    public class KemFileReader : IKeyFileReader
    {
        private readonly List<MeterKey> _keys = new List<MeterKey>();
        private byte[] _cipher;

        public IReadOnlyList<MeterKey> Keys => _keys;

        public bool Encrypted => true;

        public KemFileReader() { }

        public void ReadStream(Stream input)
        {
            // First throws InvalidOperationException when no entry name ends in .KEM, with case
            // ignored.
            using (ZipArchive arc = new ZipArchive(input))
            using (Stream kemFile = arc.Entries.First(e => Path.GetExtension(e.FullName).Equals(".KEM", StringComparison.OrdinalIgnoreCase)).Open())
            using (XmlReader kemReader = XmlReader.Create(kemFile))
            {
                var cipherValue = new List<byte>(128);
                kemReader.ReadToFollowing("CipherValue");
                byte[] buf = new byte[16];
                // Decodes the base64 text in 16-byte chunks, and the loop stops once the call
                // returns 0 at the end of the element content.
                while (kemReader.ReadElementContentAsBase64(buf, 0, 16) > 0)
                {
                    cipherValue.AddRange(buf);
                }
                _cipher = cipherValue.ToArray();
            }
        }

        /// <summary>
        /// Get the encrypted body inside the KEM file
        /// </summary>
        public byte[] GetCipherValue() => _cipher;

        public bool Decrypt(string password)
        {
            byte[] aesKey = new byte[16];
            byte[] tmp = Encoding.UTF8.GetBytes(password);
            // Password bytes past the sixteenth are dropped and shorter passwords leave the rest
            // as zeros, so a 5-byte UTF-8 password fills aesKey[0..4] and leaves 5..15 at 0.
            Array.Copy(tmp, aesKey, Math.Min(tmp.Length, 16));

            using (Aes aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.IV = aesKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                try
                {
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (MemoryStream ms = new MemoryStream(_cipher))
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (XmlReader xds = XmlReader.Create(cs))
                    {
                        // The schemaVersion attribute decides below how each DEK is read, and it
                        // is null when the attribute or element is absent.
                        xds.ReadToFollowing("MetersInOrder");
                        string? schemaVersion = xds.GetAttribute("schemaVersion");
                        while (xds.ReadToFollowing("Meter"))
                        {
                            MeterKey key = new MeterKey();
                            // ReadSubtree keeps the inner loop within the current Meter element,
                            // and each branch either consumes element content or calls Read, so
                            // the reader always advances toward EOF.
                            var meterReader = xds.ReadSubtree();
                            while (!meterReader.EOF)
                            {
                                if (meterReader.NodeType == XmlNodeType.Element)
                                {
                                    if (meterReader.Name == "SerialNo")
                                    {
                                        key.Serial = meterReader.ReadElementContentAsInt();
                                    }
                                    else if (meterReader.Name == "VendorId")
                                    {
                                        key.Manufacturer = meterReader.ReadElementContentAsString();
                                    }
                                    else if (meterReader.Name == "DEK")
                                    {
                                        // Under schema 3.0 the DEK is base64 bytes that are
                                        // re-encoded with Encode16 into the HexKey string, while
                                        // other versions take the element text as it is.
                                        if (schemaVersion == "3.0")
                                        {
                                            byte[] k = new byte[16];
                                            meterReader.ReadElementContentAsBase64(k, 0, 16);
                                            key.HexKey = DataConverters.Base.Encode16(k, false);
                                        }
                                        else
                                        {
                                            key.HexKey = meterReader.ReadElementContentAsString();
                                        }
                                    }
                                    else if (meterReader.Name != "Meter" && meterReader.Name != "EncKeys")
                                    {
                                        key.MetaData.Add(meterReader.Name, meterReader.ReadElementContentAsString());
                                    }
                                    else
                                    {
                                        meterReader.Read();
                                    }
                                }
                                else
                                {
                                    meterReader.Read();
                                }
                            }
                            _keys.Add(key);
                        }

                        return true;
                    }
                }
                catch (XmlException)
                {
                    // Most likely the PW was bad
                }
                catch (CryptographicException)
                {
                    // Most likely the PW was bad
                }
                // A wrong key usually breaks the padding check or yields bytes that fail XML
                // parsing, so both exceptions end here, and keys added before the failure remain
                // in the list.
                return false;
            }
        }
    }
}
