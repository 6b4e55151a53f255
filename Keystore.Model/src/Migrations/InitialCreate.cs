/*
 * Defines the first schema step for the keys database: Up creates the MeterKeys table and Down
 * drops it, so running Down after Up leaves the database without that table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Keystore.Model.Migrations
{
    public partial class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Serial is created here as a required column, unlike the nullable Serial on MeterKey;
            // MakeSerialOptional rebuilds the table so that it can hold null.
            migrationBuilder.CreateTable(
                name: "MeterKeys",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Manufacturer = table.Column<string>(nullable: true),
                    Serial = table.Column<int>(nullable: false),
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
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "MeterKeys");
        }
    }
}
