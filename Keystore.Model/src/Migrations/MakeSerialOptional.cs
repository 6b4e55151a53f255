/*
 * Rebuilds the MeterKeys table so that its Serial column accepts null, by creating a copy with the
 * new column rule, moving every row across and swapping the tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Keystore.Model.Migrations
{
    public partial class MakeSerialOptional : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id keeps its autoincrement annotation in the copy, and the INSERT below copies Id
            // values explicitly, so existing key ids stay the same.
            migrationBuilder.CreateTable(
                name: "MeterKeysTemp",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Manufacturer = table.Column<string>(nullable: true),
                    Serial = table.Column<int>(nullable: true),
                    Version = table.Column<int>(nullable: true),
                    Device = table.Column<int>(nullable: true),
                    Cipher = table.Column<string>(nullable: true),
                    IV = table.Column<string>(nullable: true),
                    KeyId = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MeterKeys", x => x.Id);
                });

            // The copy, drop and rename run as one SQL batch after the new table exists, because
            // dropping MeterKeys before the INSERT would lose every stored key.
            migrationBuilder.Sql(@"
					INSERT INTO MeterKeysTemp(Id,Manufacturer,Serial,Version,Device,Cipher,IV,KeyId) SELECT Id,Manufacturer,Serial,Version,Device,Cipher,IV,KeyId FROM MeterKeys;
					DROP TABLE MeterKeys;
					ALTER TABLE MeterKeysTemp RENAME TO MeterKeys;");

        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
