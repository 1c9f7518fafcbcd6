/*
 * Opens a SQLite workspace file and returns a context factory, which every other method here uses
 * to create short-lived contexts. Callers then check whether setup is complete, run first setup
 * once to store the company and create the first administrator, or sign in. Setup and sign-in both
 * return a data-access object bound to the resulting user.
 */
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Erzeugt den Zugriff auf einen Arbeitsbereich (eine SQLite-Datei).</summary>
public static class Arbeitsbereich
{
    /// <summary>
    /// Öffnet den Arbeitsbereich unter <paramref name="dateipfad"/>. Fehlende Verzeichnisse werden
    /// angelegt und die Datenbank wird initialisiert.
    /// </summary>
    public static async Task<IDbContextFactory<ERechnungDbContext>> OeffnenAsync(string dateipfad, CancellationToken ct = default)
    {
        // The path is made absolute first so that a bare file name still yields a directory, and
        // GetDirectoryName gives null for a root path, hence the check.
        string? verzeichnis = Path.GetDirectoryName(Path.GetFullPath(dateipfad));
        if (!string.IsNullOrEmpty(verzeichnis))
        {
            Directory.CreateDirectory(verzeichnis);
        }

        // Initialization is awaited before the factory is built, so callers never receive a
        // factory for an uninitialized file.
        await Datenbank.InitialisierenAsync(dateipfad, ct);
        return new EinfacheDbFactory(Datenbank.Optionen(dateipfad));
    }

    /// <summary>Ob der Arbeitsbereich bereits eingerichtet ist (es gibt mindestens einen Benutzer und eine Firma).</summary>
    public static async Task<bool> IstEingerichtetAsync(IDbContextFactory<ERechnungDbContext> f, CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await f.CreateDbContextAsync(ct);
        // A database with users but no company counts as not set up, and the company query runs
        // only if a user exists.
        return await db.Benutzer.AnyAsync(ct) && await db.Firmen.AnyAsync(ct);
    }

    /// <summary>
    /// Richtet einen leeren Arbeitsbereich ein: speichert die Firma, falls noch keine vorhanden ist,
    /// und legt den ersten Administrator an. Anschließend ist der Administrator angemeldet.
    /// </summary>
    public static async Task<IDatenzugriff> ErsteinrichtungAsync(
        IDbContextFactory<ERechnungDbContext> f,
        Firma firma,
        string anmeldename,
        string anzeigename,
        string passwort,
        CancellationToken ct = default)
    {
        // Validation happens before any database access, so invalid company data leaves the file
        // untouched.
        List<string> mangel = firma.PruefePflichtangaben().ToList();
        if (mangel.Count > 0)
        {
            throw new EingabeFehlerException(mangel);
        }

        await using (ERechnungDbContext db = await f.CreateDbContextAsync(ct))
        {
            // Setup is allowed only while no user exists, so a second call throws instead of
            // creating another administrator.
            if (await db.Benutzer.AnyAsync(ct))
            {
                throw new InvalidOperationException("Die Datenbank ist bereits eingerichtet.");
            }

            // A company that already exists is kept and the passed one is discarded, so a repeated
            // setup does not duplicate it.
            if (!await db.Firmen.AnyAsync(ct))
            {
                db.Firmen.Add(firma);
            }

            await db.SaveChangesAsync(ct);
        }

        // The administrator is created only after the company has been saved and its context
        // disposed. If this step fails, the company stays saved, and setup can be repeated because
        // no user exists yet.
        var verwaltung = new LokaleBenutzerverwaltung(f, TimeProvider.System);
        Benutzer benutzer = await verwaltung.AnlegenAsync(anmeldename, anzeigename, passwort, Benutzerrolle.Administrator, ct);

        return new LokalerDatenzugriff(f, benutzer);
    }

    /// <summary>Meldet einen Benutzer an; <see langword="null"/>, wenn Name oder Passwort falsch sind.</summary>
    public static async Task<IDatenzugriff?> AnmeldenAsync(
        IDbContextFactory<ERechnungDbContext> f, string anmeldename, string passwort, CancellationToken ct = default)
    {
        var verwaltung = new LokaleBenutzerverwaltung(f, TimeProvider.System);
        // Only the name is trimmed, and the password is passed on unchanged.
        Benutzer? benutzer = await verwaltung.AnmeldenAsync(anmeldename.Trim(), passwort, ct);
        if (benutzer is null)
        {
            return null;
        }

        var protokoll = new LokalesProtokoll(f, new BenutzerKontext(benutzer), TimeProvider.System);
        // Only successful sign-ins are logged, because a failed one has already returned null
        // above.
        await protokoll.SchreibeAsync("Benutzer", benutzer.Id, Protokollaktion.Angemeldet, null, ct);
        benutzer.PasswortHash = ""; // Geheimnis nicht im Speicher streuen
        return new LokalerDatenzugriff(f, benutzer);
    }
}

/// <summary>
/// As a positional record, two instances are equal only when all eight values, including the hash,
/// match.
/// </summary>
public sealed record Sicherungsinfo(
    string Programmversion,
    DateTime Zeitpunkt,
    string Benutzer,
    string Firma,
    int Belege,
    int Festgeschrieben,
    int ArchivDateien,
    string DatenbankSha256);
