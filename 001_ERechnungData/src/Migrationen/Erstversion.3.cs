#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ERechnung.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Erstversion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ExportBelege",
                columns: table => new
                {
                    ExportprotokollId = table.Column<int>(type: "INTEGER", nullable: false),
                    BelegId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExportBelege", x => new { x.ExportprotokollId, x.BelegId });
                    table.ForeignKey(
                        name: "FK_ExportBelege_Exportprotokolle_ExportprotokollId",
                        column: x => x.ExportprotokollId,
                        principalTable: "Exportprotokolle",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
