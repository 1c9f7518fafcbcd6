using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Data;

public static class Datenbank
{
    /// <summary>
    /// Optionen für EF Core.
    /// Cache=Shared ist für Netzlaufwerk-Betrieb verpflichtend (zwei Prozesse auf derselben Datei).
    /// </summary>
    public static DbContextOptions<ERechnungDbContext> Optionen(string dateipfad)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dateipfad,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 30, // Sekunden
            Pooling = true
        };
        return new DbContextOptionsBuilder<ERechnungDbContext>()
            .UseSqlite(builder.ToString())
            .Options;
    }

    public static string Verbindung(string dateipfad) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = dateipfad,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 30,
            Pooling = true
        }.ToString();

    /// <summary>Legt die Datenbank an / führt Migrationen aus + Vorbelegung.</summary>
    public static async Task InitialisierenAsync(string dateipfad, CancellationToken ct = default)
    {
        await using var db = new ERechnungDbContext(Optionen(dateipfad));
        // Vor jeder Schema-Migration: Sicherung.
        if (File.Exists(dateipfad) &&
            (await db.Database.GetPendingMigrationsAsync(ct)).Any() &&
            (await db.Database.GetAppliedMigrationsAsync(ct)).Any())
        {
            SicherungAnlegen(dateipfad);
        }
        await db.Database.MigrateAsync(ct);
        // WAL-Modus; ignoriert, falls das Dateisystem das nicht kann.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", ct);
        await Vorbelegung.AusfuehrenAsync(db, ct);
    }

    /// <summary>Legt eine zeitgestempelte Sicherungskopie neben der Datenbankdatei an.</summary>
    public static string SicherungAnlegen(string dateipfad)
    {
        var ziel = $"{dateipfad}.{DateTime.Now:yyyyMMdd-HHmmss}.bak";
        File.Copy(dateipfad, ziel, overwrite: false);
        return ziel;
    }

    /// <summary>
    /// Erkennt UNC-Pfade (\\server\share) und Netzlaufwerke (DriveType = Network).
    /// </summary>
    public static bool LiegtAufNetzlaufwerk(string dateipfad)
    {
        var vollstaendigerPfad = Path.GetFullPath(dateipfad);
        if (vollstaendigerPfad.StartsWith(@"\\", StringComparison.Ordinal))
            return true;

        var wurzel = Path.GetPathRoot(vollstaendigerPfad);
        if (string.IsNullOrEmpty(wurzel))
            return false;

        try
        {
            var laufwerk = new DriveInfo(wurzel);
            return laufwerk.DriveType == DriveType.Network;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Ermöglicht EF-Tools (dotnet ef migrations) Zugriff auf den ERechnungDbContext.</summary>
public class DesignZeitFactory : Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<ERechnungDbContext>
{
    public ERechnungDbContext CreateDbContext(string[] args) =>
        new(Datenbank.Optionen(Path.Combine(Path.GetTempPath(), "erechnung-design.db")));
}
