/*
 * Creates local user accounts after a rights check and a duplicate-name check, and logs each
 * creation. It also computes per-document payment aggregates keyed by document id. The two
 * aggregate helpers split payment rows by kind: one sums every kind except SkontoKaltstellung, and
 * the other sums open SkontoKaltstellung entries due by a cutoff date.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // ---- Benutzerkonten in der lokalen Benutzertabelle ---------------------------

    public async Task<Benutzer> AnlegenAsync(string anmeldename, string anzeigename,
                                             string passwort, Benutzerrolle rolle,
                                             CancellationToken ct = default)
    {
        // The rights check runs before any database context is opened, so an unauthorised caller
        // triggers no query.
        Pruefe(Recht.BenutzerVerwalten);
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // The stored name is compared against the trimmed input, so an input of "anna " counts
            // as taken when "anna" exists.
            if (await db.Benutzer.AnyAsync(b => b.Anmeldename == anmeldename.Trim(), ct))
                throw new EingabeFehlerException(
                    ["Der Anmeldename „" + anmeldename + "“ ist bereits vergeben."]);
        }

        var angelegt = await new LokaleBenutzerverwaltung(_factory, _zeit)
            .AnlegenAsync(anmeldename, anzeigename, passwort, rolle, ct);
        await _protokoll.SchreibeAsync("Benutzer", angelegt.Id, Protokollaktion.Angelegt,
            $"{angelegt.Anmeldename} ({rolle})", ct);
        // The hash is cleared only after the log entry is written, on the object handed back to
        // the caller.
        angelegt.PasswortHash = ""; // nie außerhalb der Verwaltung
        return angelegt;
    }

    // ---- Aggregatberechnungen --------------------------------------------------

    private static async Task<Dictionary<int, decimal>> BerechneBezahltBetraegeAsync(
        IReadOnlyCollection<int> belegIds, ERechnungDbContext db, CancellationToken ct)
    {
        // Empty input yields an empty dictionary without a query, and ids with no matching rows
        // are absent from the result.
        if (belegIds.Count == 0) return [];

        var eintraege = await db.Zahlungen
            .AsNoTracking()
            .Where(x => belegIds.Contains(x.BelegId)
                     && x.Art != Zahlungsart.SkontoKaltstellung)  // nur Geldflüsse zählen
            .Select(x => new { x.BelegId, x.Betrag, x.Skonto })
            .ToListAsync(ct);

        // A row with Betrag 98 and Skonto 2 adds 100 to its document.
        return eintraege.GroupBy(x => x.BelegId)
                        .ToDictionary(g => g.Key, g => g.Sum(x => x.Betrag + x.Skonto));
    }

    private static async Task<Dictionary<int, decimal>> BerechneOffeneSummeAsync(
        IReadOnlyCollection<int> belegIds, DateOnly stichtag, ERechnungDbContext db, CancellationToken ct)
    {
        if (belegIds.Count == 0) return [];

        var eintraege = await db.Zahlungen
            .AsNoTracking()
            .Where(x => belegIds.Contains(x.BelegId)
                     && x.Art == Zahlungsart.SkontoKaltstellung
                     && !x.Storniert && x.StornoVonId == null)   // Gegenbuchung UND ihr Ziel zählen nicht
            .Select(x => new { x.BelegId, x.Betrag, x.FaelligAm })
            .ToListAsync(ct);

        // The due-date filter runs in memory after loading, and rows without FaelligAm always
        // count.
        return eintraege.Where(x => x.FaelligAm is null || x.FaelligAm <= stichtag)
                        .GroupBy(x => x.BelegId)
                        .ToDictionary(g => g.Key, g => g.Sum(x => x.Betrag));
    }
}
