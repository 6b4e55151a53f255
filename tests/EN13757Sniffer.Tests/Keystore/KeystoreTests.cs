/*
 * Tests the SQLite key store through EF Core migrations, and each test uses its own database file
 * in a new temporary folder. A test opens a context, writes rows and disposes it, then reopens the
 * file through Migrated. The values are therefore read back from the file and not from entities
 * the context still tracks. Dispose clears the SQLite connection pools before deleting the folder,
 * so no pooled connection still holds the file open.
 */
using Keystore.Model;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace EN13757Sniffer.Tests;

public sealed class KeystoreTests : IDisposable
{
    /// <summary>
    /// The GUID-named folder keeps tests apart, because xUnit creates one class instance per test
    /// and so each test gets a fresh path.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"keystore-{Guid.NewGuid():N}", "meterkeys.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // The recursive delete removes the database file and anything else in the folder. The
        // null-forgiving operator holds because the combined path always has a directory part.
        Directory.Delete(Path.GetDirectoryName(_file)!, true);
    }

    /// <summary>
    /// Applies every pending migration to the test's file. The first call creates the schema; a
    /// later call on the same file has nothing left to apply.
    /// </summary>
    private FileKeystoreContext Migrated()
    {
        var db = new FileKeystoreContext(_file);
        db.Database.Migrate();
        return db;
    }

    [Fact]
    public void NewStoreKeepsMeterKeysAndMiotyDevices()
    {
        using (var db = Migrated())
        {
            db.Add(new MeterKey { Manufacturer = "KAM", Serial = 12345678, Cipher = "c", IV = "i" });
            // A manufacturer-wide key has no serial; the key store's query matches it to every meter.
            db.Add(new MeterKey { Manufacturer = "KAM", KeyId = "manufacturer" });
            db.Add(new MiotyDevice { ShortAddress = "1234", EUI = "0102030405060708", CipherNetwork = "n", IVNetwork = "v" });
            db.SaveChanges();
        }
        // A second context on the same file, so the assertions see only what was saved.
        using (var db = Migrated())
        {
            Assert.Equal("manufacturer", Assert.Single(db.MeterKeys.Where(m => m.Serial == null)).KeyId);
            var k = Assert.Single(db.MeterKeys.Where(m => m.Serial != null));
            Assert.Equal(("KAM", 12345678, "c", "i"), (k.Manufacturer, k.Serial, k.Cipher, k.IV));
            var d = Assert.Single(db.MiotyDevices.Where(m => m.ShortAddress == "1234"));
            // CipherApp was never set, so it reads back as null.
            Assert.Equal(("0102030405060708", "n", "v", null), (d.EUI, d.CipherNetwork, d.IVNetwork, d.CipherApp));
        }
    }

    [Fact]
    public void StoreOfOldSchemaUpgradesAndKeepsKeys()
    {
        using (var db = new FileKeystoreContext(_file))
        {
            // Migrates only up to the migration named MakeSerialOptional. The MiotyDevices table
            // doesn't exist yet, which is why querying it throws SqliteException below.
            db.GetService<IMigrator>().Migrate("MakeSerialOptional");
            db.Add(new MeterKey { Manufacturer = "KAM", Serial = 1 });
            db.SaveChanges();
            Assert.Throws<SqliteException>(() => db.MiotyDevices.Count());
        }
        // Migrated applies the remaining migrations to the same file. The key written under the
        // older schema must survive, and the new table must accept rows.
        using (var db = Migrated())
        {
            Assert.Equal(1, Assert.Single(db.MeterKeys).Serial);
            db.Add(new MiotyDevice { ShortAddress = "1234" });
            db.SaveChanges();
        }
    }

    [Fact]
    public void OptionsConstructorOpensTheGivenStore()
    {
        using (var db = Migrated())
        {
            db.Add(new MeterKey { Manufacturer = "KAM", Serial = 1 });
            db.SaveChanges();
        }
        // Builds the options by hand with a plain Data Source string to exercise the options
        // constructor instead of the path constructor. No migration runs because the store already
        // exists.
        var options = new DbContextOptionsBuilder<FileKeystoreContext>().UseSqlite("Data Source=" + _file).Options;
        using (var db = new FileKeystoreContext(options))
            Assert.Equal(1, Assert.Single(db.MeterKeys).Serial);
    }
}
