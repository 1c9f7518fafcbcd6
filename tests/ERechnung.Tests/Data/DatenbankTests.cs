/*
 * Tests opening a SQLite workspace file through Datenbank.InitialisierenAsync. A new file gets
 * every mapped table plus seed rows, and opening it again changes nothing. A file with a foreign
 * migration history is backed up before migrating. Opening also converts old data: number
 * patterns, the company's bank details and customer numbers.
 */
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Tests.Data;

public class DatenbankTests : Datenordner
{
    /// <summary>
    /// Reads the user table names, excluding EF's __ tables and SQLite's internal ones, plus the
    /// counts of seeded rows and sample customers. A fresh context is used each time, so it reads
    /// what is in the file.
    /// </summary>
    private async Task<(List<string> Tabellen, int[] Anzahlen)> StandAsync()
    {
        await using var db = new ERechnungDbContext(Datenbank.Optionen(Pfad));
        // SqlQueryRaw<string> needs the column aliased as Value. The underscores are escaped
        // because _ is a LIKE wildcard.
        var tabellen = await db.Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table' AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite%'")
            .ToListAsync();
        int[] anzahlen = [await db.Steuersaetze.CountAsync(), await db.Nummernkreise.CountAsync(),
            await db.Zahlungsbedingungen.CountAsync(), await db.Textbausteine.CountAsync(),
            await db.Kunden.CountAsync(k => k.IstMuster)];
        return (tabellen, anzahlen);
    }

    [Fact]
    public async Task Neue_Datei_bekommt_alle_Tabellen_und_Vorbelegung_und_zweites_Oeffnen_aendert_nichts()
    {
        await Datenbank.InitialisierenAsync(Pfad);
        var erster = await StandAsync();

        await using (var db = new ERechnungDbContext(Datenbank.Optionen(Pfad)))
            Assert.Equal(db.Model.GetEntityTypes().Select(t => t.GetTableName()).Order(), erster.Tabellen.Order());
        Assert.Equal(24, erster.Tabellen.Count);
        // The counts follow StandAsync's order: tax rates, number ranges, payment terms, text
        // blocks and sample customers.
        Assert.Equal([9, 10, 5, 7, 1], erster.Anzahlen);

        await Datenbank.InitialisierenAsync(Pfad);
        var zweiter = await StandAsync();
        Assert.Equal(erster.Anzahlen, zweiter.Anzahlen);
        // Initialising an up-to-date file again creates no backup.
        Assert.Empty(Directory.GetFiles(Ordner, "*.bak"));
    }

    [Fact]
    public async Task Vor_der_Schemamigration_einer_bestehenden_Datei_entsteht_eine_Sicherung()
    {
        // Eine Datei mit einer früheren Migration, der Erstversion fehlt.
        await using (var con = new SqliteConnection(Datenbank.Verbindung(Pfad)))
        {
            await con.OpenAsync();
            var cmd = con.CreateCommand();
            cmd.CommandText = "CREATE TABLE __EFMigrationsHistory (MigrationId TEXT PRIMARY KEY, ProductVersion TEXT NOT NULL);"
                + "INSERT INTO __EFMigrationsHistory VALUES ($id, $version);";
            // The history holds a single entry without the initial migration, so the file counts
            // as existing and needing migration.
            cmd.Parameters.AddWithValue("$id", "20250101000000_Vorversion");
            cmd.Parameters.AddWithValue("$version", "9.0.0");
            await cmd.ExecuteNonQueryAsync();
        }

        await Datenbank.InitialisierenAsync(Pfad);

        // Exactly one backup is created, named with an infix between the file name and .bak.
        Assert.Single(Directory.GetFiles(Ordner, "daten.avokontor.*.bak"));
        Assert.Equal(24, (await StandAsync()).Tabellen.Count);
    }

    [Fact]
    public async Task Oeffnen_uebernimmt_Bankkonto_stellt_Nummernmuster_um_und_vereinheitlicht_Kundennummern()
    {
        await Datenbank.InitialisierenAsync(Pfad);
        await using (var db = new ERechnungDbContext(Datenbank.Optionen(Pfad)))
        {
            db.Firmen.Add(new Firma { Name = "Beispiel GmbH", Bankname = "Beispielbank", Iban = "DE02120300000000202051" });
            db.Kunden.Add(new Kunde { Kundennummer = "K-1", Firmenname = "Alt" });
            (await db.Nummernkreise.SingleAsync(n => n.Belegart == Belegart.Rechnung)).Muster = "RE-{JJJJ}-{####}";
            await db.SaveChangesAsync();
        }

        // The second opening converts braces to parentheses and turns the company's bank name and
        // IBAN into one standard bank account. It also renumbers the non-numeric K-1 as 10001 with
        // the same debitor number.
        await Datenbank.InitialisierenAsync(Pfad);

        await using var neu = new ERechnungDbContext(Datenbank.Optionen(Pfad));
        Assert.Equal("RE-(JJJJ)-(####)", (await neu.Nummernkreise.SingleAsync(n => n.Belegart == Belegart.Rechnung)).Muster);
        var konto = await neu.Bankkonten.SingleAsync();
        Assert.Equal(("Beispielbank", "DE02120300000000202051", true), (konto.Bezeichnung, konto.Iban, konto.Standard));
        var kunde = await neu.Kunden.SingleAsync(k => k.Firmenname == "Alt");
        Assert.Equal(("10001", 10001L), (kunde.Kundennummer, kunde.Debitorennummer));
    }
}
