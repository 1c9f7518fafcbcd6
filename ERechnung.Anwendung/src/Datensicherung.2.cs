/*
 * Backs up the SQLite database and its archive folder into one ZIP with a JSON info entry, checks
 * such a ZIP, restores it into a new folder, and moves the data by chaining backup and restore.
 * ErstellenAsync snapshots the database through the SQLite backup API into a temp file, hashes it,
 * zips it with the archive files and records time and path under the Einstellung key. PruefenAsync
 * re-extracts the database and compares its hash, integrity and the archive entry count with the
 * info entry. WiederherstellenAsync runs only after a check without messages, and UmziehenAsync
 * calls ErstellenAsync and then WiederherstellenAsync through a temporary folder.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using static ERechnung.Anwendung.Netz.Rpc;

namespace ERechnung.Anwendung;

/// <summary>
/// Sicherung der gesamten Kanzlei: Datenbank (konsistent per SQLite-Backup) und
/// Archiv (festgeschriebene Rechnungen) werden in EINER .zip-Datei gesichert,
/// die sich auf einem anderen PC wiederherstellen lässt.
/// </summary>
public static class Datensicherung
{
    /// <summary>
    /// Used both to write and to read sicherung.json, so both sides share the same serializer
    /// options.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Settings key whose value ErstellenAsync writes as "timestamp|zip path" and LetzteAsync
    /// splits apart again.
    /// </summary>
    public const string Einstellung = "Sicherung.Letzte";
    const string DbName = "datenbank.erechnung";
    const string InfoName = "sicherung.json";
    const string ArchivPraefix = "Archiv/";

    /// <summary>Einstellung, in der die alte Datenbank nach dem Umziehen den Pfad
    /// der neuen Datenbank festhält.</summary>
    public const string VerschobenNach = "Datenbank.VerschobenNach";

    // ---- Erstellen ----------------------------------------------------------

    static string Datenbankpfad(ERechnungDbContext db)
        => Path.GetFullPath(db.Database.GetDbConnection().DataSource);

    /// <summary>
    /// A configured "Archiv.Ordner" value wins; otherwise the archive is the "Archiv" folder next
    /// to the database file, or "./Archiv" if the path has no directory part.
    /// </summary>
    static async Task<string> ArchivordnerAsync(ERechnungDbContext db, CancellationToken ct)
    {
        var wert = await db.Einstellungen.AsNoTracking().SingleOrDefaultAsync(e => e.Schluessel == "Archiv.Ordner", ct);
        // Standard: Archiv neben der Datenbank.
        return string.IsNullOrWhiteSpace(wert?.Wert)
            ? Path.Combine(Path.GetDirectoryName(Datenbankpfad(db)) ?? ".", "Archiv")
            : wert.Wert;
    }

    /// <summary>Erstellt die Sicherungsdatei im Zielordner; gibt deren Pfad zurück.</summary>
    public static async Task<string> ErstellenAsync(
        IDbContextFactory<ERechnungDbContext> factory, string zielordner, string benutzer,
        CancellationToken ct = default)
    {
        // Creates the target folder if needed; UmziehenAsync relies on this for its fresh temp
        // folder.
        Directory.CreateDirectory(zielordner);
        await using var db = await factory.CreateDbContextAsync(ct);
        var dbPfad = Datenbankpfad(db);
        var archiv = await ArchivordnerAsync(db, ct);
        // These figures go into the info entry; of them only the archive file count is checked
        // again later, and a missing firm gives an empty name.
        var firmenname = (await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct))?.Name ?? "";
        var anzahlBelege = await db.Belege.CountAsync(ct);
        var anzahlFestg = await db.Belege.CountAsync(b => b.FestgeschriebenAm != null, ct);

        // A GUID in the name keeps parallel runs from sharing one temp copy.
        var temp = Path.Combine(Path.GetTempPath(), $"erechnung-sicherung-{Guid.NewGuid():N}.db");
        try
        {
            // Pooling aus, damit danach kein Handle auf die temporäre Datei liegen bleibt.
            var quelle = new SqliteConnection(Datenbank.Verbindung(dbPfad));
            await using (quelle)
            await using (var ziel = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = temp, Pooling = false }.ToString()))
            {
                await quelle.OpenAsync(ct);
                await ziel.OpenAsync(ct);
                // Copies a consistent snapshot of the open database into the temp file instead of
                // copying the live file bytes.
                quelle.BackupDatabase(ziel);
            }
            // Empties the connection pools so no pooled connection keeps the temp copy open and
            // blocks the File.Delete in the finally block.
            SqliteConnection.ClearAllPools();

            // Without an archive folder the backup holds only the database, and the recorded
            // archive count is 0.
            var archivDateien = Directory.Exists(archiv)
                ? Directory.GetFiles(archiv, "*", SearchOption.AllDirectories) : Array.Empty<string>();

            // The hash is taken from the temp copy, which is the exact file stored as the database
            // entry.
            var info = new Sicherungsinfo(
                Programmversion, DateTime.Now, benutzer, firmenname,
                anzahlBelege, anzahlFestg, archivDateien.Length, Sha256(temp));

            // The name has second resolution, and FileMode.CreateNew throws if a ZIP with the same
            // name already exists in the target folder.
            var zip = Path.Combine(zielordner,
                $"OBVOLIN-Kontor-Sicherung_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip");
            await using (var stream = new FileStream(zip, FileMode.CreateNew))
            using (var z = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                z.CreateEntryFromFile(temp, DbName, CompressionLevel.Optimal);
                // Archive files are stored under "Archiv/" with their path relative to the archive
                // folder and forward slashes, so a restore can rebuild the same tree.
                foreach (var datei in archivDateien)
                    z.CreateEntryFromFile(datei,
                        ArchivPraefix + Path.GetRelativePath(archiv, datei).Replace('\\', '/'),
                        CompressionLevel.Optimal);
                var meta = z.CreateEntry(InfoName);
                await using (var s = meta.Open())
                    await System.Text.Json.JsonSerializer.SerializeAsync(s, info, Json, ct);
            }

            // Zeitpunkt und Datei der Sicherung vermerken.
            var e = await db.Einstellungen.SingleOrDefaultAsync(x => x.Schluessel == Einstellung, ct);
            // The "O" format round-trips, which lets LetzteAsync parse the timestamp back with
            // RoundtripKind.
            var wert = $"{info.Zeitpunkt:O}|{zip}";
            // The row was queried with tracking, so changing Wert on an existing row is saved by
            // SaveChangesAsync.
            if (e is null) db.Einstellungen.Add(new Einstellung { Schluessel = Einstellung, Wert = wert });
            else e.Wert = wert;
            await db.SaveChangesAsync(ct);
            return zip;
        }
        finally
        {
            // Only an IOException during cleanup is swallowed; the backup result is returned
            // regardless.
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    /// <summary>Letzter Sicherungszeitpunkt (null = nie gesichert).</summary>
    public static async Task<(DateTime Zeit, string Datei)?> LetzteAsync(
        IDbContextFactory<ERechnungDbContext> factory, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var wert = (await db.Einstellungen.AsNoTracking()
            .SingleOrDefaultAsync(e => e.Schluessel == Einstellung, ct))?.Wert;
        // Split with a limit of 2 keeps everything after the first '|' as the path; a missing
        // setting, no '|' or an unparsable timestamp gives null.
        if (wert?.Split('|', 2) is [var a, var b] && DateTime.TryParse(a, null,
            DateTimeStyles.RoundtripKind, out var z)) return (z, b);
        return null;
    }

    // ---- Umziehen -------------------------------------------------------

    /// <summary>
    /// Die Datenbank umziehen: sichern, in einen neuen Ordner im Zielordner
    /// wiederherstellen und in der alten Datenbank den neuen Pfad vermerken;
    /// gibt den Pfad der neuen Datenbank zurück.
    /// </summary>
    public static async Task<string> UmziehenAsync(
        IDbContextFactory<ERechnungDbContext> factory, string zielordner, string benutzer,
        CancellationToken ct = default)
    {
        // The ZIP is only an intermediate file here; this whole folder is deleted in the finally
        // block whether or not the move succeeded.
        var temp = Path.Combine(Path.GetTempPath(), $"obvolin-umzug-{Guid.NewGuid():N}");
        try
        {
            // Den bisherigen Sicherungsvermerk merken; die Sicherung für den Umzug ist nur temporär.
            string? vorher;
            // Read before ErstellenAsync overwrites the last-backup setting, so it can be put back
            // later.
            await using (var db0 = await factory.CreateDbContextAsync(ct))
                vorher = (await db0.Einstellungen.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Schluessel == Einstellung, ct))?.Wert;
            var zip = await ErstellenAsync(factory, temp, benutzer, ct);
            // Existiert der klassische Ordner schon (Wechsel zurück), nicht überschreiben.
            var unter = Directory.Exists(Path.Combine(zielordner, "Hauptinstanz"))
                ? $"Hauptinstanz_{DateTime.Now:yyyy-MM-dd_HHmmss}" : "Hauptinstanz";
            // Throws if the check of the fresh ZIP reports anything, in which case nothing is
            // recorded in the current database.
            var neu = await WiederherstellenAsync(zip, zielordner, ct, unterordner: unter);

            // In der ALTEN Datenbank festhalten, wo ihre Daten nachher stehen.
            await using var db = await factory.CreateDbContextAsync(ct);
            // Recorded in the current database only after the restore has succeeded; the old data
            // stays in place.
            var e = await db.Einstellungen.SingleOrDefaultAsync(x => x.Schluessel == VerschobenNach, ct);
            if (e is null) db.Einstellungen.Add(new Einstellung { Schluessel = VerschobenNach, Wert = neu });
            else e.Wert = neu;
            // The intermediate ZIP is deleted afterwards, so the previous last-backup value is
            // restored, or the row is removed if there was none before.
            var letzte = await db.Einstellungen.SingleOrDefaultAsync(x => x.Schluessel == Einstellung, ct);
            if (letzte is not null)
            {
                if (vorher is null) db.Einstellungen.Remove(letzte);
                else letzte.Wert = vorher;
            }
            // One save writes both the move target and the restored last-backup value.
            await db.SaveChangesAsync(ct);
            return neu;
        }
        finally
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    // ---- Prüfen & Wiederherstellen ------------------------------------------

    /// <summary>
    /// Prüft eine Sicherungsdatei: SHA-256 der Datenbank, Integrität der
    /// Datenbank und die Vollständigkeit des Archivs gegen die gespeicherte
    /// Anzahl der Archivdateien.
    /// </summary>
    public static async Task<Sicherungspruefung> PruefenAsync(string zipDatei, CancellationToken ct = default)
    {
        var meldungen = new List<string>();
        using var zip = ZipFile.OpenRead(zipDatei);
        // Structural problems throw, while content problems are collected as messages so one check
        // can report several of them.
        var meta = zip.GetEntry(InfoName)
            ?? throw new InvalidOperationException("Die Datei ist keine OBVOLIN-Kontor-Sicherung (sicherung.json fehlt).");
        Sicherungsinfo info;
        await using (var s = meta.Open())
        {
            info = await System.Text.Json.JsonSerializer.DeserializeAsync<Sicherungsinfo>(s, Json, ct)
                ?? throw new InvalidOperationException("sicherung.json ist leer.");
        }

        var db = zip.GetEntry(DbName)
            ?? throw new InvalidOperationException("Die Sicherung enthält keine Datenbank.");
        var temp = Path.Combine(Path.GetTempPath(), $"erechnung-pruefung-{Guid.NewGuid():N}.db");
        try
        {
            db.ExtractToFile(temp);
            // Sha256 yields upper-case hex, so the comparison ignores case.
            if (!string.Equals(Sha256(temp), info.DatenbankSha256, StringComparison.OrdinalIgnoreCase))
                meldungen.Add("Prüfsumme der Datenbank stimmt nicht – die Sicherung ist beschädigt.");
            // A database that cannot be opened or read becomes a message instead of an exception,
            // so the archive count is still checked.
            try
            {
                await using var c = new SqliteConnection(new SqliteConnectionStringBuilder
                    { DataSource = temp, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                await c.OpenAsync(ct);
                await using var cmd = c.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check;";
                var ergebnis = (string?)await cmd.ExecuteScalarAsync(ct);
                // SQLite returns the single row "ok" when it finds no problems; any other text is
                // passed on as the message.
                if (ergebnis != "ok") meldungen.Add("Integritätsprüfung der Datenbank: " + ergebnis);
            }
            catch (SqliteException ex)
            {
                meldungen.Add("Die Datenbank in der Sicherung ist nicht lesbar: " + ex.Message);
            }

            // Counts every entry under "Archiv/" and compares it with the count recorded when the
            // backup was made; for example 41 entries against 42 recorded gives "41 von 42".
            var enthalten = zip.Entries.Count(e
                => e.FullName.StartsWith(ArchivPraefix, StringComparison.Ordinal));
            if (enthalten != info.ArchivDateien)
                meldungen.Add($"Archiv unvollständig: {enthalten} von {info.ArchivDateien} Dateien.");
        }
        finally
        {
            // Clears pools before deleting, and also removes the -wal and -shm files that opening
            // the copy may leave next to it.
            SqliteConnection.ClearAllPools();
            // Lesend geöffnet bleiben -wal/-shm der Sicherung liegen; sie gehören mit weg.
            foreach (var datei in new[] { temp, temp + "-wal", temp + "-shm" })
                try { File.Delete(datei); } catch (IOException) { }
        }
        // Ok is true only when no message at all was collected.
        return new Sicherungspruefung(info, meldungen.Count == 0, meldungen);
    }

    /// <summary>
    /// Stellt eine Sicherung als neuen Kanzlei-Ordner im Zielordner wieder her;
    /// gibt den Pfad der dortigen Datenbank zurück.
    /// </summary>
    public static async Task<string> WiederherstellenAsync(
        string zipDatei, string zielordner, CancellationToken ct = default,
        string? unterordner = null)
    {
        // Any message, even a single archive count mismatch, makes the restore refuse to start.
        var prüfung = await PruefenAsync(zipDatei, ct);
        if (!prüfung.Ok)
            throw new InvalidOperationException("Die Sicherung ist fehlerhaft:\n"
                + string.Join("\n", prüfung.Meldungen));

        // Without an explicit subfolder the folder name comes from the backup time in the info
        // entry, not from the current time.
        var ordner = Path.Combine(zielordner,
            unterordner ?? $"OBVOLIN-Kontor-Wiederhergestellt_{prüfung.Info.Zeitpunkt:yyyy-MM-dd_HHmmss}");
        // An existing target folder is rejected, so a restore never writes into existing data.
        if (Directory.Exists(ordner))
            throw new InvalidOperationException("Der Ordner existiert bereits: " + ordner);
        Directory.CreateDirectory(ordner);

        // The database is saved under a different file name than inside the ZIP.
        var dbPfad = Path.Combine(ordner, "Rechnungen.avokontor");
        var archiv = Path.Combine(ordner, "Archiv");
        using (var zip = ZipFile.OpenRead(zipDatei))
        {
            zip.GetEntry(DbName)!.ExtractToFile(dbPfad);
            // Entries with an empty Name are directory entries and are skipped.
            foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith(ArchivPraefix,
                                                        StringComparison.Ordinal) && e.Name.Length > 0))
            {
                var ziel = Path.GetFullPath(Path.Combine(archiv, e.FullName[ArchivPraefix.Length..]));
                // The resolved target must lie inside the new archive folder; an entry such as
                // "Archiv/../x" resolves outside it and aborts the restore.
                if (!ziel.StartsWith(Path.GetFullPath(archiv) + Path.DirectorySeparatorChar,
                                     StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Ungültiger Pfad in der Sicherung: " + e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                e.ExtractToFile(ziel);
                // Restored archive files are marked read-only.
                File.SetAttributes(ziel, FileAttributes.ReadOnly);
            }
        }

        // Archivordner in der Kopie auf den neuen Ort zeigen lassen.
        await using var db = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = dbPfad, Pooling = false }.ToString());
        await db.OpenAsync(ct);
        await using var cmd = db.CreateCommand();
        // Upserts "Archiv.Ordner" so ArchivordnerAsync on the restored database finds the new
        // archive folder; ON CONFLICT needs a unique constraint on Schluessel.
        cmd.CommandText = "INSERT INTO Einstellungen (Schluessel, Wert) VALUES ($s, $w) "
                        + "ON CONFLICT(Schluessel) DO UPDATE SET Wert = excluded.Wert;";
        cmd.Parameters.AddWithValue("$s", "Archiv.Ordner");
        cmd.Parameters.AddWithValue("$w", archiv);
        await cmd.ExecuteNonQueryAsync(ct);
        return dbPfad;
    }

    /// <summary>
    /// Returns the SHA-256 of the whole file as an upper-case hex string, the form stored in and
    /// compared with the info entry.
    /// </summary>
    static string Sha256(string datei)
    {
        using var stream = File.OpenRead(datei);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
