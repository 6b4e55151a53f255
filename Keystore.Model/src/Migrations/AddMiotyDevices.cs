/*
 * Entity Framework Core migration for the SQLite keystore that adds the MiotyDevices table. Up
 * creates it with an auto-incrementing integer key and seven nullable text columns. Down drops the
 * table, and with it every device row stored there.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Keystore.Model.Migrations
{
    public partial class AddMiotyDevices : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "MiotyDevices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ShortAddress = table.Column<string>(type: "TEXT", nullable: true),
                    EUI = table.Column<string>(type: "TEXT", nullable: true),
                    CipherNetwork = table.Column<string>(type: "TEXT", nullable: true),
                    CipherApp = table.Column<string>(type: "TEXT", nullable: true),
                    IVNetwork = table.Column<string>(type: "TEXT", nullable: true),
                    IVApp = table.Column<string>(type: "TEXT", nullable: true),
                    TypeEUI = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Id alone is the primary key; the migration adds no index or unique
                    // constraint on ShortAddress, EUI or any other column.
                    table.PrimaryKey("PK_MiotyDevices", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "MiotyDevices");
        }
    }
}
