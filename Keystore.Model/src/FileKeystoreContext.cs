using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Keystore.Model
{
    /// <summary>
    /// A simple database for keeping keys
    /// </summary>
    public class FileKeystoreContext : DbContext, IKeystore
    {
        /// <summary>
        /// Path of the SQLite file; set only by the string constructor, so it is null when the
        /// options constructor is used.
        /// </summary>
        private readonly string KeyFile;
        private DbContextOptions<FileKeystoreContext> options;

        /// <summary>
        /// List of device keys in the system.
        /// </summary>
        public DbSet<MeterKey> MeterKeys { get; set; }

        /// <summary>
        /// List of device keys using the MIoTy protocol in the system.
        /// </summary>
        public DbSet<MiotyDevice> MiotyDevices { get; set; }

        /// <summary>
        /// Create a new keystore based on the file passes in.  A null file name means use the default
        /// at %appdata%\MilaTix\meterkeys.db.
        /// </summary>
        /// <param name="keyFile"></param>
        public FileKeystoreContext(string keyFile = null)
        {
            // The default path joins with a backslash, so it assumes a Windows path layout.
            KeyFile = keyFile ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MilaTix\\meterkeys.db";
            // SQLite creates the file but not missing folders, so the folder must exist before the
            // first connection.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
        }

        public FileKeystoreContext(DbContextOptions<FileKeystoreContext> options) : base(options)
        {
            // The options passed here are given to the base class; OnConfiguring then keeps them
            // instead of building the connection from KeyFile.
            this.options = options;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // ReadWriteCreate lets the first use create an empty database file instead of failing.
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseSqlite("Mode=ReadWriteCreate;Data Source=" + KeyFile);
        }

    }
}
