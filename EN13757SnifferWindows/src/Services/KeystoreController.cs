/*
 * Keeps meter keys and Mioty device keys in a local EF Core database, each encrypted under a
 * master key derived from a passphrase. The constructor reads or creates a random salt and test
 * value in the per-user registry and prepares the database. SetPassphrase must run before keys are
 * added or looked up on a cache miss, since those paths throw KeystoreException while no master
 * key is set. Every stored key is one AES-CBC block with its own random IV, kept as base64 text,
 * and a test row lets IsTestKeyCorrect check the passphrase. Meter key lookups are cached by
 * manufacturer and serial, and the add and delete methods drop the cache entries they affect.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Keystore.Model;
using EN13757SnifferWindows.Models;
using Microsoft.EntityFrameworkCore;

namespace EN13757SnifferWindows.Services;

internal class KeystoreController
{
    /// <summary>
    /// Random 32-byte salt for the passphrase derivation, kept in the registry so the same
    /// passphrase gives the same master key on every run.
    /// </summary>
    private readonly byte[] _masterSalt;
    /// <summary>
    /// Random value stored encrypted in the test row; when that row decrypts back to these bytes,
    /// the master key is right.
    /// </summary>
    private readonly byte[] _masterTest;
    /// <summary>
    /// Null until SetPassphrase runs; every encrypt and decrypt in this class uses it as the AES
    /// key.
    /// </summary>
    private byte[]? _masterKey;
    /// <summary>
    /// Maps (manufacturer, serial) to the keys that apply to that meter: rows for that serial plus
    /// manufacturer-wide rows with no serial.
    /// </summary>
    private readonly Dictionary<(string, int), IEnumerable<(KeyType, byte[])>> _keysCache;

    public static void Migrate()
    {
        // Applies pending EF Core migrations, creating the database if it does not exist.
        using var db = new FileKeystoreContext();
        db.Database.Migrate();
    }

    public static void Restart()
    {
        using var db = new FileKeystoreContext();
        // Drops the whole database before migrating, so every stored key and device is lost.
        db.Database.EnsureDeleted();
        db.Database.Migrate();
    }

    public KeystoreController()
    {
        // Obtain master salt and test key from Registry; generate both if needed
        var masterSalt = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MasterSalt", null) as byte[];
        var masterTest = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MasterTest", null) as byte[];
        // New values are made only when both are missing. A new salt changes the derived key, so
        // rows encrypted earlier could not be decrypted and the database is reset.
        if (masterSalt == null && masterTest == null)
        {
            using var aes = Aes.Create();
            // A new AES instance gets a random 256-bit key, used here only as a source of 32
            // random bytes.
            masterSalt = aes.Key;
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MasterSalt", masterSalt);
            using var testAes = Aes.Create();
            masterTest = testAes.Key;
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MilaTix\CollectorApp", "MasterTest", masterTest);
            Restart();
        }
        else
        {
            Migrate();
        }
        _masterSalt = masterSalt!;
        _masterTest = masterTest!;
        // Prepare key cache
        _keysCache = [];
    }

    // Derive and store master key from passphrase and master salt
    public void SetPassphrase(string passphrase)
    {
        // These Argon2d settings and the salt must stay fixed; changing any of them changes the
        // derived key, and no stored row, the test row included, decrypts correctly.
        using var argon = new Konscious.Security.Cryptography.Argon2d(Encoding.UTF8.GetBytes(passphrase))
        {
            DegreeOfParallelism = 16,
            MemorySize = 8192,
            Iterations = 40,
            Salt = _masterSalt
        };
        // 32 bytes make an AES-256 key.
        _masterKey = argon.GetBytes(32);
    }

    public IEnumerable<(KeyType, byte[])> GetWmbusMeterKeys(string manufacturer, int serial)
    {
        // An empty or whitespace-only manufacturer also throws, not just null.
        if (string.IsNullOrWhiteSpace(manufacturer))
        {
            throw new ArgumentNullException(nameof(manufacturer));
        }

        // A cache hit returns without needing the master key.
        if (_keysCache.TryGetValue((manufacturer, serial), out IEnumerable<(KeyType, byte[])>? keys))
        {
            return keys;
        }

        // Compute on cache miss
        if (_masterKey is null)
        {
            throw new KeystoreException("Must login to keys database before decrypting telegrams");
        }

        using var con = new FileKeystoreContext();
        // Matches rows for this serial and manufacturer-wide rows with a null Serial. For example,
        // with ABC/123 and ABC/null stored, the result is (Meter, key1) then (Manufacturer, key2).
        // ToList loads the rows before the context is disposed, and decryption runs in memory.
        // Select is deferred, so the cached sequence is decrypted again each time it is
        // enumerated. Rows that fail to decrypt are dropped.
        keys = con.MeterKeys
            .Where(m => m.Manufacturer == manufacturer && (m.Serial == serial || m.Serial == null))
            .ToList()
            .Select(mk => (mk.Serial is null ? KeyType.Manufacturer : KeyType.Meter,
                            DecryptKey(mk.IV, mk.Cipher)))
            .Where(k => k.Item2 is not null);

        _keysCache.Add((manufacturer, serial), keys);
        return keys;
    }

    /// <summary>
    /// Returns null instead of throwing for bad base64, a wrong IV length, a missing master key, or
    /// a cipher that is not exactly one 16-byte block. With padding off, a wrong master key raises
    /// no error; it just yields 16 wrong bytes.
    /// </summary>
    private byte[]? DecryptKey(string base64IV, string base64Cipher)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = _masterKey!;
            aes.Padding = PaddingMode.None;
            aes.Mode = CipherMode.CBC;
            aes.IV = Convert.FromBase64String(base64IV);
            using var decryptor = aes.CreateDecryptor();
            byte[] cipher = Convert.FromBase64String(base64Cipher);
            // The test row's 32-byte cipher fails this check, so it never shows up as a meter key.
            if (cipher.Length != 16)
            {
                return null;
            }

            byte[] key = decryptor.TransformFinalBlock(cipher, 0, 16);
            return key;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// An empty or null address throws. Each device's keys are decrypted after loading, and a key
    /// that fails to decrypt is left null while the device itself is still returned.
    /// </summary>
    public IEnumerable<MiotyDeviceData?> GetMiotyDevicesForShortAddress(string shortAdr)
    {
        ArgumentException.ThrowIfNullOrEmpty(shortAdr);
        using var con = new FileKeystoreContext();
        return con.MiotyDevices
            .Where(d => d.ShortAddress == shortAdr)
            .ToList()
            .Select(MiotyDeviceToData)
            .Where(k => k is not null);
    }

    public IEnumerable<MiotyDeviceData?> GetAllMiotyDevices()
    {
        using var con = new FileKeystoreContext();
        return con.MiotyDevices
            .ToList()
            .Select(MiotyDeviceToData)
            .Where(k => k is not null);
    }

    /// <summary>
    /// A key is decrypted only when its cipher is stored; otherwise that key property is left
    /// unset.
    /// </summary>
    private MiotyDeviceData MiotyDeviceToData(MiotyDevice dev)
    {
        var ddata = new MiotyDeviceData()
        {
            Id = dev.Id,
            ShortAddress = dev.ShortAddress,
            LongAddress = dev.EUI,
            TypeEUI = dev.TypeEUI
        };
        if (dev.CipherNetwork is not null)
        {
            ddata.NetworkKey = DecryptKey(dev.IVNetwork, dev.CipherNetwork);
        }
        if (dev.CipherApp is not null)
        {
            ddata.ApplicationKey = DecryptKey(dev.IVApp, dev.CipherApp);
        }
        return ddata;
    }

    public void UpdateMiotyKey(MiotyDeviceData dd)
    {
        ArgumentNullException.ThrowIfNull(dd, nameof(dd));
        using var con = new FileKeystoreContext();
        // A missing Id becomes 0, the default key value.
        var mk = new MiotyDevice()
        {
            Id = dd.Id ?? 0,
            EUI = dd.LongAddress,
            ShortAddress = dd.ShortAddress,
            TypeEUI = dd.TypeEUI,
        };
        // Any non-empty key is encrypted with the master key, so SetPassphrase must have run
        // before then.
        if (!dd.NetworkKey.IsEmpty)
        {
            (mk.IVNetwork, mk.CipherNetwork) = EncryptKey(dd.NetworkKey.ToArray());
        }
        if(!dd.ApplicationKey.IsEmpty)
        {
            (mk.IVApp, mk.CipherApp) = EncryptKey(dd.ApplicationKey.ToArray());
        }
        // Update marks every property as modified, so an empty key writes a null IV and cipher,
        // clearing any key saved before.
        con.Update(mk);
        con.SaveChanges();
    }

    /// <summary>
    /// Static and needs no passphrase; it only checks whether a test row exists.
    /// </summary>
    public static bool IsTestKeyAvailable()
    {
        using var con = new FileKeystoreContext();
        return con.MeterKeys.Any(m => m.Manufacturer == "DummyManufacturer");
    }

    /// <summary>
    /// Adds a new test row every time, without checking for an existing one; IsTestKeyCorrect
    /// accepts a match in any of them.
    /// </summary>
    public void StoreTestKey()
    {
        if (_masterKey is null)
        {
            throw new KeystoreException("Must login to keys database before decryption telegrams");
        }

        using var con = new FileKeystoreContext();
        using var aes = Aes.Create();
        aes.Key = _masterKey;
        aes.Padding = PaddingMode.None;
        aes.Mode = CipherMode.CBC;
        using var encryptor = aes.CreateEncryptor();
        using var memoryStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
        // The 32-byte test value is exactly two blocks, so no padding is needed. Close flushes the
        // last block into memoryStream before ToArray reads it.
        cryptoStream.Write(_masterTest);
        cryptoStream.Close();
        byte[] cipher = memoryStream.ToArray();
        var mk = new MeterKey
        {
            Cipher = Convert.ToBase64String(cipher),
            IV = Convert.ToBase64String(aes.IV),
            Manufacturer = "DummyManufacturer"
        };
        con.Add(mk);
        con.SaveChanges();
    }

    /// <summary>
    /// True if any test row decrypts to _masterTest; false when there are no test rows or every row
    /// fails.
    /// </summary>
    public bool IsTestKeyCorrect()
    {
        // A buffer the size of the test value, into which each row's plaintext is read.
        byte[] decrypted = (byte[])_masterTest.Clone();
        int length = decrypted.Length;
        using var con = new FileKeystoreContext();
        return con.MeterKeys
            .Where(m => m.Manufacturer == "DummyManufacturer")
            .ToList()
            .Select(mk =>
            {
                try
                {
                    using var aes = Aes.Create();
                    aes.Key = _masterKey!;
                    aes.Padding = PaddingMode.None;
                    aes.Mode = CipherMode.CBC;
                    aes.IV = Convert.FromBase64String(mk.IV);
                    using var decryptor = aes.CreateDecryptor();
                    using var memoryStream = new MemoryStream(Convert.FromBase64String(mk.Cipher));
                    using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                    cryptoStream.Read(decrypted, 0, length);
                    return decrypted;
                }
                catch (Exception)
                {
                    return null;
                }
            })
            .Any(k => k.AsSpan().SequenceEqual(_masterTest));
    }

    public IEnumerable<MeterKey> GetAllKeys()
    {
        using var con = new FileKeystoreContext();
        // Leaves out the test row. The collection expression loads the rows before the context is
        // disposed.
        return [.. from mk in con.MeterKeys
                   where mk.Manufacturer != "DummyManufacturer"
                   select mk];
    }

    /// <summary>
    /// Encrypts and stores the <paramref name="key"/> in the key database.
    /// </summary>
    /// <param name="manufacturer">Manufacturer code of the meter.</param>
    /// <param name="serial">Manufacturer serial number of the meter.</param>
    /// <param name="key">Plaintext encryption key to store.</param>
    /// <param name="version">Optional meter version.</param>
    /// <param name="device">Optional device type.</param>
    public void AddMeterKey(string manufacturer, int serial, byte[] key, int? version = null, int? device = null)
    {
        if (_masterKey is null)
        {
            throw new KeystoreException("Must login to keys database before decryption telegrams");
        }

        // A key must be exactly 16 bytes, one AES block, which is the only length DecryptKey
        // accepts.
        if (key == null || key.Length != 16)
        {
            throw new KeystoreException("Malformed key");
        }
        using var con = new FileKeystoreContext();
        var (iv, cipher) = EncryptKey(key);
        var mk = new MeterKey
        {
            Cipher = cipher,
            IV = iv,
            Manufacturer = manufacturer,
            Serial = serial,
            Version = version,
            Device = device
        };
        con.Add(mk);
        con.SaveChanges();
        // Only the cache entry for this serial can include the new key, so only that entry is
        // dropped.
        if (mk.Serial is not null)
        {
            _keysCache.Remove((mk.Manufacturer, (int)mk.Serial));
        }
        else
        {
            _keysCache.Clear();
        }
    }

    /// <summary>
    /// Each call gets a fresh random IV from Aes.Create, returned first, both as base64. Only the
    /// first 16 bytes of key are encrypted, and a shorter key makes TransformFinalBlock throw.
    /// </summary>
    private (string, string) EncryptKey(byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = _masterKey!;
        aes.Padding = PaddingMode.None;
        aes.Mode = CipherMode.CBC;
        using var encryptor = aes.CreateEncryptor();
        byte[] cipher = encryptor.TransformFinalBlock(key, 0, 16);
        return (Convert.ToBase64String(aes.IV), Convert.ToBase64String(cipher));
    }

    internal void AddManufacturerKey(string manufacturer, byte[] key)
    {
        if (_masterKey is null)
        {
            throw new KeystoreException("Must login to keys database before decryption telegrams");
        }

        if (key == null || key.Length != 16)
        {
            throw new KeystoreException("Malformed key");
        }
        using var con = new FileKeystoreContext();
        var (iv, cipher) = EncryptKey(key);
        var mk = new MeterKey
        {
            Cipher = cipher,
            IV = iv,
            Manufacturer = manufacturer
        };
        con.Add(mk);
        con.SaveChanges();
        // A manufacturer-wide key applies to every serial, so every cached lookup is dropped.
        _keysCache.Clear();
    }

    internal void DeleteKey(MeterKey mk)
    {
        // Cache entries go before the row is deleted. A manufacturer-wide key removes every cached
        // entry for that manufacturer.
        if (mk.Serial is not null)
        {
            _keysCache.Remove((mk.Manufacturer, (int)mk.Serial));
        }
        else
        {
            foreach (var ckey in _keysCache.Keys.Where(k => k.Item1 == mk.Manufacturer))
            {
                _keysCache.Remove(ckey);
            }
        }
        using var con = new FileKeystoreContext();
        con.Remove(mk);
        con.SaveChanges();
    }

    internal void DeleteMiotyDevice(MiotyDeviceData? md)
    {
        // Null data or a null Id does nothing; otherwise a stub holding only the Id lets EF Core
        // delete the row.
        if (md?.Id is not null)
        {
            using var con = new FileKeystoreContext();
            con.Remove(new MiotyDevice { Id = (int)md.Id });
            con.SaveChanges();
        }
    }
}
