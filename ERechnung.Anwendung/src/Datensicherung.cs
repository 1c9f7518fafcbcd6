/*
 * Backs up the SQLite invoice database and its archive folder into one ZIP with a JSON info entry,
 * checks such a ZIP, restores it into a new folder, and moves the data by chaining backup and
 * restore. ErstellenAsync copies the database through the SQLite backup API into a temp file,
 * hashes that copy, zips it with every archive file, and records the backup time and path in the
 * settings table. PruefenAsync re-extracts the database, compares hash and integrity, and matches
 * each finalized document's archive files against the stored checksum. WiederherstellenAsync only
 * proceeds after a clean check, and UmziehenAsync runs create then restore through a temporary
 * folder.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Datensicherung: eine komplette Kopie der Datenbank plus Archiv in einer ZIP-Datei samt Prüfsummen.
/// </summary>
public static class Datensicherung
{
    /// <summary>
    /// Settings key whose value is written as "timestamp|zip path" by ErstellenAsync and split
    /// apart again by LetzteAsync.
    /// </summary>
    public const string Einstellung = "Sicherung.Letzte";
    /// <summary>
    /// Settings key in the current database that UmziehenAsync sets to the restored database path;
    /// the old data stays in place.
    /// </summary>
    public const string VerschobenNach = "Datenbank.VerschobenNach";

    const string DbName = "datenbank.erechnung";
    const string InfoName = "sicherung.json";
    const string ArchivPraefix = "Archiv/";

    /// <summary>
    /// Shared by writing and reading sicherung.json, so both sides use the same serializer options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Resolves the connection's DataSource to an absolute path, which is used as the backup source
    /// and as the base for the default archive folder.
    /// </summary>
    static string Datenbankpfad(ERechnungDbContext db)
        => Path.GetFullPath(db.Database.GetDbConnection().DataSource);

    static async Task<string> ArchivordnerAsync(ERechnungDbContext db, CancellationToken ct)
    {
        var gemeinsam = (await db.Einstellungen.AsNoTracking().SingleOrDefaultAsync(e => e.Schluessel == "Archiv.Ordner", ct))?.Wert;
        // A configured "Archiv.Ordner" value wins; otherwise the archive is the "Archiv" folder
        // next to the database file, or "./Archiv" if the path has no directory.
        return string.IsNullOrWhiteSpace(gemeinsam) ? Path.Combine(Path.GetDirectoryName(Datenbankpfad(db)) ?? ".", "Archiv") : gemeinsam;
    }

    static string Sha256(string datei)
    {
        using var stream = File.OpenRead(datei);
        // Hex string in upper case, so PruefenAsync compares it case-insensitively.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Erstellt eine Sicherung: saubere SQLite-Kopie (über die Sqlite-Backup-API, ein exakter
    /// Schnappschuss) plus Archiv in einer ZIP-Datei samt Prüfsummen.
    /// </summary>
    public static async Task<string> ErstellenAsync(
        IDbContextFactory<ERechnungDbContext> factory, string zielordner, string benutzer, CancellationToken ct = default)
    {
        Directory.CreateDirectory(zielordner);

        await using var db = await factory.CreateDbContextAsync(ct);
        var quelle = Datenbankpfad(db);
        var archiv = await ArchivordnerAsync(db, ct);
        // These figures are stored in the info entry; only the archive file count is checked again
        // later.
        var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct);
        var belege = await db.Belege.CountAsync(ct);
        var festgeschrieben = await db.Belege.CountAsync(b => b.FestgeschriebenAm != null, ct);

        // Temporäre Datenbankkopie mit Backup-API.
        var temp = Path.GetTempPath();
        // A GUID in the name keeps parallel runs from sharing a temp copy.
        var dbKopie = Path.Combine(temp, $"erechnung-sicherung-{Guid.NewGuid():N}.db");
        try
        {
            await using (var source = new SqliteConnection(Datenbank.Verbindung(quelle)))
            await using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbKopie, Pooling = false }.ToString()))
            {
                await source.OpenAsync(ct);
                await target.OpenAsync(ct);
                // Copies a consistent snapshot of the open database into the temp file instead of
                // copying the live file bytes.
                source.BackupDatabase(target);
            }
            // Empties the connection pools so no pooled connection keeps the temp copy open, which
            // would block the later File.Delete.
            SqliteConnection.ClearAllPools();

            var dateien = Directory.Exists(archiv)
                ? Directory.GetFiles(archiv, "*", SearchOption.AllDirectories)
                : [];

            var info = new Sicherungsinfo(
                Anwendung.Netz.Rpc.Programmversion, DateTime.Now, benutzer, firma?.Name ?? "",
                belege, festgeschrieben, dateien.Length, Sha256(dbKopie));

            // FileMode.CreateNew below throws if a ZIP with the same second-resolution name
            // already exists in the target folder.
            var sicherungspfad = Path.Combine(zielordner, $"REE-Kontor-Sicherung_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip");
            await using (var ziel = new FileStream(sicherungspfad, FileMode.CreateNew))
            using (var zip = new ZipArchive(ziel, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(dbKopie, DbName, CompressionLevel.Optimal);
                foreach (var datei in dateien)
                    zip.CreateEntryFromFile(datei, ArchivPraefix + Path.GetRelativePath(archiv, datei).Replace('\\', '/'), CompressionLevel.Optimal);

                // The info entry holds the hash of the temp copy, which is the exact file stored
                // as the database entry.
                var eintrag = zip.CreateEntry(InfoName);
                await using (var stream = eintrag.Open())
                    await JsonSerializer.SerializeAsync(stream, info, Json, ct);
            }

            // Queried with tracking so that changing Wert on an existing row is saved by
            // SaveChangesAsync.
            var letzte = await db.Einstellungen.SingleOrDefaultAsync(e => e.Schluessel == Einstellung, ct);
            var wert = $"{info.Zeitpunkt:O}|{sicherungspfad}";
            if (letzte is null) db.Einstellungen.Add(new Einstellung { Schluessel = Einstellung, Wert = wert });
            else letzte.Wert = wert;
            await db.SaveChangesAsync(ct);
            return sicherungspfad;
        }
        finally
        {
            try { File.Delete(dbKopie); } catch (IOException) { /* unkritisch (temp) */ }
        }
    }

    public static async Task<(DateTime Zeit, string Datei)?> LetzteAsync(IDbContextFactory<ERechnungDbContext> factory, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var wert = (await db.Einstellungen.AsNoTracking().SingleOrDefaultAsync(e => e.Schluessel == Einstellung, ct))?.Wert;
        var teile = wert?.Split('|', 2);
        // Returns null when the setting is missing, has no '|' or holds a timestamp that does not
        // parse; RoundtripKind keeps the kind written by the "O" format.
        return teile is { Length: 2 } && DateTime.TryParse(teile[0], null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var zeit) ? (zeit, teile[1]) : null;
    }

    /// <summary>Prüft eine Sicherung gründlich: Prüfsummen, Integrität und Vollständigkeit.</summary>
    public static async Task<Sicherungspruefung> PruefenAsync(string zipDatei, CancellationToken ct = default)
    {
        var meldungen = new List<string>();
        using var zip = ZipFile.OpenRead(zipDatei);

        // Structural problems throw, while content problems are collected as messages so one check
        // can report several of them.
        var infoEintrag = zip.GetEntry(InfoName) ?? throw new InvalidOperationException("Die Datei ist keine REE-Kontor-Sicherung (sicherung.json fehlt).");
        Sicherungsinfo? info;
        await using (var stream = infoEintrag.Open())
            info = await JsonSerializer.DeserializeAsync<Sicherungsinfo>(stream, Json, ct);
        if (info is null) throw new InvalidOperationException("sicherung.json ist leer.");

        var dbEintrag = zip.GetEntry(DbName) ?? throw new InvalidOperationException("Die Sicherung enthält keine Datenbank.");
        var temp = Path.GetTempPath();
        var dbKopie = Path.Combine(temp, $"erechnung-pruefung-{Guid.NewGuid():N}.db");
        try
        {
            dbEintrag.ExtractToFile(dbKopie);
            if (!string.Equals(Sha256(dbKopie), info.DatenbankSha256, StringComparison.OrdinalIgnoreCase))
                meldungen.Add("Prüfsumme der Datenbank stimmt nicht – die Sicherung ist beschädigt.");

            // A database that cannot be read becomes a message instead of an exception, so the
            // archive count below is still checked.
            try
            {
                await using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbKopie, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                await db.OpenAsync(ct);

                await using var integritaet = db.CreateCommand();
                integritaet.CommandText = "PRAGMA integrity_check;";
                var ergebnis = (string?)await integritaet.ExecuteScalarAsync(ct);
                // SQLite returns the single row "ok" when no problems are found; any other text is
                // passed on as the message.
                if (ergebnis != "ok") meldungen.Add($"Integritätsprüfung der Datenbank: {ergebnis}");

                // Jede festgeschriebene Archivdatei muss in der Sicherung liegen und
                // mit der in der Datenbank hinterlegten Prüfsumme übereinstimmen.
                await using var befehl = db.CreateCommand();
                befehl.CommandText = "SELECT Nummer, ArchivPdfPfad, ArchivXmlPfad, ArchivHash FROM Belege WHERE FestgeschriebenAm IS NOT NULL;";
                await using var reader = await befehl.ExecuteReaderAsync(ct);
                // Reads the archive entry named in the given column fully into memory; returns
                // null for a NULL path or a missing entry, after normalizing backslashes the same
                // way the entries were written.
                byte[]? Holen(int spalte)
                {
                    if (reader.IsDBNull(spalte)) return null;
                    var datei = zip.GetEntry(ArchivPraefix + reader.GetString(spalte).Replace('\\', '/'));
                    if (datei is null) return null;
                    using var stream = datei.Open();
                    using var speicher = new MemoryStream();
                    stream.CopyTo(speicher);
                    return speicher.ToArray();
                }
                var fehlend = 0;
                while (await reader.ReadAsync(ct))
                {
                    var nummer = reader.IsDBNull(0) ? "?" : reader.GetString(0);
                    var pdf = Holen(1);
                    var xml = Holen(2);
                    // The PDF must always be present, while the XML is only required when its path
                    // column is set; a missing XML then counts as missing, not as changed.
                    if (pdf is null || (!reader.IsDBNull(2) && xml is null))
                    {
                        // Only the first ten missing documents are listed; with 13 missing, ten
                        // single messages appear plus the summary "insgesamt fehlen 13".
                        if (fehlend++ < 10) meldungen.Add($"Archivdatei von {nummer} fehlt in der Sicherung.");
                    }
                    else if (!reader.IsDBNull(3) && Festschreibung.Pruefsumme(pdf, xml) != reader.GetString(3))
                        meldungen.Add($"Archivdatei von {nummer} stimmt nicht mit der Prüfsumme überein (verändert).");
                }
                if (fehlend > 10) meldungen.Add($"… insgesamt fehlen {fehlend} Archivbelege.");
            }
            catch (SqliteException ex)
            {
                meldungen.Add($"Die Datenbank in der Sicherung ist nicht lesbar: {ex.Message}");
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            try { File.Delete(dbKopie); } catch (IOException) { /* unkritisch (temp) */ }
        }

        // Counts every entry under "Archiv/" and compares it with the count recorded when the
        // backup was made.
        var archivImZip = zip.Entries.Count(e => e.FullName.StartsWith(ArchivPraefix, StringComparison.Ordinal));
        if (archivImZip != info.ArchivDateien)
            meldungen.Add($"Archiv unvollständig: {archivImZip} von {info.ArchivDateien} Dateien.");

        // Ok is true only when no message at all was collected.
        return new Sicherungspruefung(info, meldungen.Count == 0, meldungen);
    }

    public static async Task<string> WiederherstellenAsync(string zipDatei, string zielordner, CancellationToken ct = default, string? unterordner = null)
    {
        // Any message, even a single changed archive file, makes the restore refuse to start.
        var ergebnis = await PruefenAsync(zipDatei, ct);
        if (!ergebnis.Ok)
            throw new InvalidOperationException("Die Sicherung ist fehlerhaft:\n" + string.Join("\n", ergebnis.Meldungen));

        var ordner = Path.Combine(zielordner, unterordner ?? $"REE-Kontor-Wiederhergestellt_{ergebnis.Info.Zeitpunkt:yyyy-MM-dd_HHmmss}");
        // An existing target folder is rejected, so a restore never writes into existing data.
        if (Directory.Exists(ordner)) throw new InvalidOperationException("Der Ordner existiert bereits: " + ordner);
        Directory.CreateDirectory(ordner);

        var dbPfad = Path.Combine(ordner, "Rechnungen.reekontor");
        var archiv = Path.Combine(ordner, "Archiv");

        using (var zip = ZipFile.OpenRead(zipDatei))
        {
            // PruefenAsync already threw if this entry was absent. The database is saved under a
            // different file name than inside the ZIP.
            zip.GetEntry(DbName)!.ExtractToFile(dbPfad);
            // Entries with an empty Name are directory entries and are skipped.
            foreach (var datei in zip.Entries.Where(e => e.FullName.StartsWith(ArchivPraefix, StringComparison.Ordinal) && e.Name.Length > 0))
            {
                var ziel = Path.GetFullPath(Path.Combine(archiv, datei.FullName[ArchivPraefix.Length..]));
                // The resolved target must lie inside the new archive folder; an entry such as
                // "Archiv/../x" resolves outside it and aborts the restore.
                if (!ziel.StartsWith(Path.GetFullPath(archiv) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Ungültiger Pfad in der Sicherung: " + datei.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                datei.ExtractToFile(ziel);
                // Restored archive files are marked read-only.
                File.SetAttributes(ziel, FileAttributes.ReadOnly);
            }
        }

        // Der Archivpfad in der wiederhergestellten Datenbank zeigt auf den neuen Ordner.
        await using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPfad, Pooling = false }.ToString()))
        {
            await db.OpenAsync(ct);
            await using var befehl = db.CreateCommand();
            // Upserts "Archiv.Ordner" so ArchivordnerAsync on the restored database finds the new
            // archive folder; ON CONFLICT needs a unique constraint on Schluessel.
            befehl.CommandText = "INSERT INTO Einstellungen (Schluessel, Wert) VALUES ($s, $w) ON CONFLICT(Schluessel) DO UPDATE SET Wert = excluded.Wert;";
            befehl.Parameters.AddWithValue("$s", "Archiv.Ordner");
            befehl.Parameters.AddWithValue("$w", archiv);
            await befehl.ExecuteNonQueryAsync(ct);
        }
        return dbPfad;
    }

    /// <summary>
    /// Verschiebt die Datenbank samt Archiv in einen neuen Ordner – als geprüfte
    /// Datensicherung + Wiederherstellung. Die bisherigen Daten bleiben unangetastet.
    /// </summary>
    public static async Task<string> UmziehenAsync(
        IDbContextFactory<ERechnungDbContext> factory, string zielordner, string benutzer, CancellationToken ct = default)
    {
        // The ZIP is only an intermediate file here; the whole temp folder is deleted in the
        // finally block, whether or not the move succeeded.
        var temp = Path.Combine(Path.GetTempPath(), $"ree-umzug-{Guid.NewGuid():N}");
        try
        {
            string? vorher;
            await using (var alt = await factory.CreateDbContextAsync(ct))
                vorher = (await alt.Einstellungen.AsNoTracking().SingleOrDefaultAsync(e => e.Schluessel == Einstellung, ct))?.Wert;
            var zip = await ErstellenAsync(factory, temp, benutzer, ct);
            // The intermediate ZIP is deleted afterwards, so the previous last-backup value is kept.
            await using (var alt = await factory.CreateDbContextAsync(CancellationToken.None))
            {
                var letzte = await alt.Einstellungen.SingleOrDefaultAsync(e => e.Schluessel == Einstellung, CancellationToken.None);
                if (letzte is not null) { if (vorher is null) alt.Einstellungen.Remove(letzte); else letzte.Wert = vorher; }
                await alt.SaveChangesAsync(CancellationToken.None);
            }
            // Den Abschnitt namenskollisionsfrei wählen – kein Überschreiben bestehender Daten.
            var unter = Directory.Exists(Path.Combine(zielordner, "Hauptinstanz")) ? $"Hauptinstanz_{DateTime.Now:yyyy-MM-dd_HHmmss}" : "Hauptinstanz";
            var dbPfad = await WiederherstellenAsync(zip, zielordner, ct, unter);

            // Merken, dass die Datenbank verschoben wurde (aktuelle DB wird nicht gelöscht).
            await using var db = await factory.CreateDbContextAsync(ct);
            // Recorded in the current database after the restore has succeeded.
            var eintrag = await db.Einstellungen.SingleOrDefaultAsync(x => x.Schluessel == VerschobenNach, ct);
            if (eintrag is null) db.Einstellungen.Add(new Einstellung { Schluessel = VerschobenNach, Wert = dbPfad });
            else eintrag.Wert = dbPfad;
            await db.SaveChangesAsync(ct);
            return dbPfad;
        }
        finally
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }
}
