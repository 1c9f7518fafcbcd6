/*
 * Serves user creation and paid-amount lookups from the local database. Creating a user checks the
 * permission, rejects a duplicate login name, delegates the insert to LokaleBenutzerverwaltung,
 * writes an audit entry and returns the user with the hash blanked. The two private helpers sum
 * the valid payments per invoice in one query, either in total or up to a cut-off date.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Implementiert <see cref="IDatenzugriff"/> direkt gegen den lokalen <see cref="ERechnungDbContext"/>.
/// Schreibende Operationen protokollieren sich über <see cref="IProtokollService"/>.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>Legt einen neuen Benutzer an und protokolliert die Anlage.</summary>
    public async Task<Benutzer> AnlegenAsync(
        string anmeldename, string? anzeigename, string passwort, Benutzerrolle rolle, CancellationToken ct)
    {
        // Runs before any context is opened, so a caller without the right never reaches the
        // database.
        Pruefe(Recht.BenutzerVerwalten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The trimmed input is compared exactly against the stored names.
        if (await db.Benutzer.AnyAsync(b => b.Anmeldename == anmeldename.Trim(), ct))
            throw new EingabeFehlerException(new Meldung($"Der Anmeldename „{anmeldename}“ ist bereits vergeben."));

        // Uses its own context from the same factory, so the insert does not go through db.
        var benutzer = await new LokaleBenutzerverwaltung(_factory, _zeit)
            .AnlegenAsync(anmeldename, anzeigename, passwort, rolle, ct);
        // Logged only after the insert succeeded, keyed by the new Id.
        await _protokoll.SchreibeAsync("Benutzer", benutzer.Id, Protokollaktion.Angelegt, $"{benutzer.Anmeldename} ({rolle})", ct);
        // Blanked after logging, so the returned object carries no password hash.
        benutzer.PasswortHash = "";
        return benutzer;
    }

    /// <summary>
    /// Summe der nicht stornierten Zahlungen inklusive Skonto je Beleg.
    /// </summary>
    /// <remarks>Eine einzelne gruppierte Abfrage über alle angefragten Belege.</remarks>
    private static async Task<Dictionary<int, decimal>> LadeBezahltJeBelegAsync(
        ERechnungDbContext db, IReadOnlyCollection<int> belegIds, CancellationToken ct)
    {
        // Returns an empty map without querying; invoices with no matching payments also get no
        // key.
        if (belegIds.Count == 0) return [];
        var zahlungen = await db.Zahlungen.AsNoTracking()
            .Where(x => belegIds.Contains(x.BelegId) && x.Art != ZahlungsArt.Gutschrift
                        && !x.Storniert && x.StornoVonId == null)
            .Select(x => new { x.BelegId, x.Betrag, x.Skonto })
            .ToListAsync(ct);
        // Grouped in memory: payments of 100 and 98 with skonto 2 give 200.
        return zahlungen.GroupBy(x => x.BelegId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Betrag + x.Skonto));
    }

    /// <remarks>Wie <see cref="LadeBezahltJeBelegAsync"/> eine einzelne gruppierte Abfrage über alle
    /// angefragten Belege, begrenzt auf den Stichtag.</remarks>
    private static async Task<Dictionary<int, decimal>> LadeBezahltJeBelegBisAsync(
        ERechnungDbContext db, IReadOnlyCollection<int> belegIds, DateOnly stichtag, CancellationToken ct)
    {
        if (belegIds.Count == 0) return [];
        // The cut-off uses BucheAm, or Datum when it is null; skonto is not added here.
        var zahlungen = await db.Zahlungen.AsNoTracking()
            .Where(x => belegIds.Contains(x.BelegId) && x.Art != ZahlungsArt.Gutschrift
                        && !x.Storniert && x.StornoVonId == null
                        && (x.BucheAm ?? x.Datum) <= stichtag)
            .Select(x => new { x.BelegId, x.Betrag, x.FaelligAm })
            .ToListAsync(ct);
        // Applied in memory: booked 1 March and due 15 March is excluded at a 10 March cut-off.
        return zahlungen.Where(x => x.FaelligAm is null || x.FaelligAm <= stichtag)
            .GroupBy(x => x.BelegId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Betrag));
    }
}
