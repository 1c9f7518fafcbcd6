/*
 * Rolls the database back past its first schema migration by dropping each of the listed tables in
 * a fixed sequence, which Entity Framework Core runs when this migration is reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ERechnung.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Erstversion : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes the table along with all its rows, so reverting this
            // migration discards every record stored in these tables.
            migrationBuilder.DropTable(
                name: "Abos");

            migrationBuilder.DropTable(
                name: "Ansprechpartner");

            migrationBuilder.DropTable(
                name: "Artikel");

            migrationBuilder.DropTable(
                name: "Bankkonten");

            migrationBuilder.DropTable(
                name: "Belegpositionen");

            migrationBuilder.DropTable(
                name: "Benutzer");

            migrationBuilder.DropTable(
                name: "Einstellungen");

            migrationBuilder.DropTable(
                name: "ExportBelege");

            migrationBuilder.DropTable(
                name: "Firmen");

            migrationBuilder.DropTable(
                name: "Formularlayouts");

            migrationBuilder.DropTable(
                name: "Kundenanschriften");

            migrationBuilder.DropTable(
                name: "Layoutversionen");

            migrationBuilder.DropTable(
                name: "Nummernzaehler");

            migrationBuilder.DropTable(
                name: "Protokoll");

            migrationBuilder.DropTable(
                name: "Textbausteine");

            migrationBuilder.DropTable(
                name: "Versandprotokolle");

            migrationBuilder.DropTable(
                name: "Zahlungen");

            migrationBuilder.DropTable(
                name: "Zahlungsbedingungen");

            // The last six tables are dropped after all the others. Any table that holds a foreign
            // key to one of them must already be gone by this point, so add drops for referencing
            // tables above here.
            migrationBuilder.DropTable(
                name: "Steuersaetze");

            migrationBuilder.DropTable(
                name: "Exportprotokolle");

            migrationBuilder.DropTable(
                name: "Nummernkreise");

            migrationBuilder.DropTable(
                name: "Belege");

            migrationBuilder.DropTable(
                name: "Projekte");

            // Kunden is dropped last, so any earlier table that still points to it by foreign key
            // is already gone and the drop is not blocked.
            migrationBuilder.DropTable(
                name: "Kunden");
        }
    }
}
