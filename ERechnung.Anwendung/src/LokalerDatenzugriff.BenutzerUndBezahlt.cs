/*
 * Serves user creation and paid-amount lookups from the local database. Creating a user checks the
 * permission, rejects a duplicate login name, delegates the insert to LokaleBenutzerverwaltung,
 * writes an audit entry and returns the user with the hash blanked. The private helper sums the
 * valid payments per invoice in one query; Zeile builds one row of the document list.
 */
using ERechnung.Core.Belege;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Implementiert <see cref="IDatenzugriff"/> direkt gegen den lokalen <see cref="ERechnungDbContext"/>.
/// Schreibende Operationen protokollieren sich über <see cref="ERechnung.Core.Dienste.IProtokoll"/>.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>Legt einen neuen Benutzer an und protokolliert die Anlage.</summary>
    public async Task<Benutzer> BenutzerAnlegenAsync(
        string anmeldename, string anzeigename, string passwort, Benutzerrolle rolle, CancellationToken ct = default)
    {
        // Runs before any context is opened, so a caller without the right never reaches the
        // database.
        Pruefe(Recht.Verwaltung);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The trimmed input is compared exactly against the stored names.
        if (await db.Benutzer.AnyAsync(b => b.Anmeldename == anmeldename.Trim(), ct))
            throw new EingabeFehlerException($"Der Anmeldename „{anmeldename}“ ist bereits vergeben.");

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
    private static async Task<Dictionary<int, decimal>> BezahltAsync(
        ERechnungDbContext db, IReadOnlyCollection<int> belegIds, CancellationToken ct)
    {
        // Returns an empty map without querying; invoices with no matching payments also get no
        // key.
        if (belegIds.Count == 0) return [];
        var zahlungen = await db.Zahlungen.AsNoTracking()
            .Where(x => belegIds.Contains(x.BelegId) && x.Art != Zahlungsart.Einbehalt
                        && !x.Storniert && x.StornoVonId == null)
            .Select(x => new { x.BelegId, x.Betrag, x.Skonto })
            .ToListAsync(ct);
        // Grouped in memory: payments of 100 and 98 with skonto 2 give 200.
        return zahlungen.GroupBy(x => x.BelegId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Betrag + x.Skonto));
    }

    /// <summary>Eine Zeile der Belegliste; aufzubewahren ist ein Beleg erst ab seiner Festschreibung.</summary>
    private static Belegzeile Zeile(int aufbewahrungJahre, decimal bezahlt, int id, Belegart art, Belegstatus status,
        string? nummer, DateOnly datum, string? firma, string? name, string? kundennummer, decimal netto,
        decimal brutto, decimal zahlbetrag, DateOnly? faelligkeit, DateTime? festgeschriebenAm, string? betreff)
        => new(id, art, status, nummer, datum, firma ?? name, kundennummer, netto, brutto, zahlbetrag, faelligkeit,
            festgeschriebenAm, festgeschriebenAm is null ? null : Aufbewahrung.Bis(datum, aufbewahrungJahre), betreff,
            bezahlt);
}
