/*
 * Manages dunning settings, dunning progress, final invoices with their down-payment invoices, and
 * payment lists for documents. Dunning settings live as separate string settings: JSON for the
 * stage and base-rate lists, "0"/"1" for the flags, and a number for the payment term.
 * SchlussrechnungAnlegenAsync saves a new final invoice first, then passes all available down
 * payments to AbschlaegeZuordnenAsync and reloads it. AbschlaegeZuordnenAsync links the chosen
 * down payments and recomputes the prepayment and the amount due. Each public method first checks
 * a permission with Pruefe, and every database step opens its own context from _factory.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Zugferd;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // ------------------------------------------------------------------
    // Mahnwesen
    // ------------------------------------------------------------------

    public async Task<Mahneinstellungen> MahneinstellungenAsync(CancellationToken ct = default)
    {
        // Reading needs only the Belege right, while saving below needs Voll.
        Pruefe(Recht.Belege);
        // A missing setting yields null. Null and empty lists fall back to the Verzug defaults in
        // the constructor call below.
        var gestuft = (await EinstellungAsync("Mahn.Stufen", ct))
            is { } s ? JsonSerializer.Deserialize<List<Mahnstufe>>(s, Json) : null;
        var basis = (await EinstellungAsync("Mahn.Basiszinsen", ct))
            is { } z ? JsonSerializer.Deserialize<List<Basiszins>>(z, Json) : null;
        // If this value is missing or is not an integer, the payment term falls back to 10 days.
        var frist = await EinstellungAsync("Mahn.Zahlungsfrist", ct);

        // Interest is on unless the stored value is exactly "0", so a missing setting means on.
        var zinsen = await EinstellungAsync("Mahn.Zinsen", ct);
        // The flat fee is on only for exactly "1", so a missing setting means off.
        var pauschale = await EinstellungAsync("Mahn.Pauschale", ct);
        return new Mahneinstellungen(
            gestuft is { Count: > 0 } ? gestuft : Verzug.StandardStufen,
            basis is { Count: > 0 } ? basis.OrderBy(b => b.GueltigAb).ToList() : Verzug.StandardBasiszinsen,
            int.TryParse(frist, out var tage) ? tage : 10,
            zinsen != "0",
            pauschale == "1");
    }

    /// <summary>
    /// Every check runs and the messages are collected, so the user sees all errors at once.
    /// Nothing is written if any check fails.
    /// </summary>
    public async Task MahneinstellungenSpeichernAsync(Mahneinstellungen einstellungen, CancellationToken ct = default)
    {
        Pruefe(Recht.Voll);
        var fehler = new List<string>();

        // Sorting by stage number lets the loop below compare neighbours. For example, stage 1 at
        // 14 days and stage 2 at 14 days fails, because 14 <= 14.
        var stufen = einstellungen.Stufen.OrderBy(s => s.Stufe).ToList();
        if (stufen.Count == 0)
            fehler.Add("Mindestens eine Mahnstufe ist erforderlich.");
        if (stufen.Select(s => s.Stufe).Distinct().Count() != stufen.Count)
            fehler.Add("Jede Mahnstufe darf nur einmal vorkommen.");
        for (var i = 1; i < stufen.Count; i++)
        {
            if (stufen[i].TageNachFaelligkeit <= stufen[i - 1].TageNachFaelligkeit)
                fehler.Add($"„{stufen[i].Bezeichnung}“ muss später als „{stufen[i - 1].Bezeichnung}“ fällig werden.");
        }
        if (stufen.Any(s => s.Gebuehr < 0m))
            fehler.Add("Mahngebühren dürfen nicht negativ sein.");
        // An empty base-rate list passes here. On reading, the defaults then replace it.
        if (einstellungen.Basiszinsen.Select(b => b.GueltigAb).Distinct().Count() != einstellungen.Basiszinsen.Count)
            fehler.Add("Jedes Datum darf beim Basiszinssatz nur einmal vorkommen.");
        // Both bounds are inclusive: 1 and 90 are accepted.
        if (einstellungen.Zahlungsfrist is < 1 or > 90)
            fehler.Add("Die Zahlungsfrist muss zwischen 1 und 90 Tagen liegen.");

        if (fehler.Count > 0)
            throw new EingabeFehlerException(fehler);

        // The five settings are written one after another. The stages go in the sorted order
        // checked above, and the base rates are sorted by date.
        await EinstellungInternAsync(
            "Mahn.Stufen", JsonSerializer.Serialize(stufen, Json), ct);
        await EinstellungInternAsync(
            "Mahn.Basiszinsen",
            JsonSerializer.Serialize(einstellungen.Basiszinsen.OrderBy(b => b.GueltigAb).ToList(), Json), ct);
        await EinstellungInternAsync(
            "Mahn.Zahlungsfrist", einstellungen.Zahlungsfrist.ToString(), ct);
        await EinstellungInternAsync(
            "Mahn.Zinsen", einstellungen.ZinsenBerechnen ? "1" : "0", ct);
        await EinstellungInternAsync(
            "Mahn.Pauschale", einstellungen.PauschaleBerechnen ? "1" : "0", ct);
    }

    private async Task MahnstandFortschreibenAsync(Beleg mahnung, CancellationToken ct)
    {
        // Collects the distinct non-null BezugBelegId values of the positions, plus the header
        // reference. A duplicate from the header does no harm, because Contains only filters.
        var ids = mahnung.Positionen.Select(p => p.BezugBelegId).OfType<int>().Distinct().ToList();
        if (mahnung.BezugBelegId is { } bezug)
            ids.Add(bezug);

        await using var db = await _factory.CreateDbContextAsync(ct);
        foreach (var beleg in await db.Belege.Where(x => ids.Contains(x.Id)).ToListAsync(ct))
        {
            // The stage only rises. A document at stage 2 stays at 2 after a stage-1 reminder. A
            // null stage counts as -1, so it takes the reminder's stage, and a reminder without a
            // stage counts as 0.
            beleg.Mahnstufe = Math.Max(beleg.Mahnstufe ?? -1, mahnung.Mahnstufe ?? 0);
            // The date is set even when the stage does not rise.
            beleg.LetzteMahnungAm = mahnung.Datum;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Formats with grouping and two decimals using the De format provider, then appends the euro
    /// sign. Used in the warning texts below.
    /// </summary>
    private static string Euro(decimal d) => d.ToString("#,##0.00", De) + " €";

    // ------------------------------------------------------------------
    // Schlussrechnung und Abschläge
    // ------------------------------------------------------------------

    public async Task<Beleg> SchlussrechnungAnlegenAsync(int projektId, bool teilschluss, CancellationToken ct = default)
    {
        Pruefe(Recht.Bearbeiten);
        Projekt projekt;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // SingleAsync throws if the project does not exist.
            projekt = await db.Projekte.AsNoTracking().SingleAsync(p => p.Id == projektId, ct);
        }

        var (istMuster, musterId) = await ProjektMusterAsync(projektId, ct);
        await LizenzPruefenAsync(istMuster, musterId, null, ct);

        // A partial final invoice is still allowed on an already finalised project; only a full
        // one is refused.
        if (projekt.Schlussgerechnet && !teilschluss)
            throw new InvalidOperationException("Der Auftrag " + projekt.Nummer + " ist bereits schlussgerechnet.");

        var art = teilschluss ? Belegart.Teilschlussrechnung : Belegart.Schlussrechnung;
        var beleg = await NeuerBelegAsync(art, projekt.KundeId, ct);
        beleg.ProjektId = projekt.Id;
        beleg.Betreff = projekt.Bezeichnung;
        beleg.Auftragsnummer = projekt.Nummer;
        // When the project has no cost centre, the default from NeuerBelegAsync remains.
        beleg.Kostenstelle = projekt.Kostenstelle ?? beleg.Kostenstelle;
        beleg.Kopftext =
            $"{(teilschluss ? "Teilschlussrechnung" : "Schlussrechnung")} zum Auftrag {projekt.Nummer} „{projekt.Bezeichnung}“ "
            + "über die Gesamtleistung abzüglich der bereits in Rechnung gestellten Abschläge.";
        // Saving first gives the document its Id, which the assignment needs.
        beleg = await BelegSpeichernAsync(beleg, ct);

        var abschlaege = await AbschlaegeFuerSchlussAsync(beleg.Id, ct);
        // Only a full final invoice gets every available down payment assigned here. The returned
        // warnings are discarded.
        if (!teilschluss)
            await AbschlaegeZuordnenAsync(beleg.Id, abschlaege.Select(a => a.Id).ToList(), ct);

        // Reloading returns the Vorauszahlung and Zahlbetrag written by the assignment.
        return await BelegLadenAsync(beleg.Id, ct);
    }

    /// <summary>
    /// abschlagIds is the complete desired selection. Available down payments not in it are
    /// released, so an empty list releases all and sets the prepayment to 0.
    /// </summary>
    public async Task<IReadOnlyList<Pruefmeldung>> AbschlaegeZuordnenAsync(int schlussId, IReadOnlyList<int> abschlagIds, CancellationToken ct = default)
    {
        Pruefe(Recht.Bearbeiten);
        var verfuegbar = await AbschlaegeFuerSchlussAsync(schlussId, ct);
        // An unknown or unavailable id rejects the whole call before anything is changed.
        if (abschlagIds.Except(verfuegbar.Select(v => v.Id)).ToList().Count > 0)
            throw new InvalidOperationException("Mindestens eine gewählte Abschlagsrechnung gehört nicht zum Auftrag, ist storniert oder bereits in einer anderen Schlussrechnung verrechnet.");

        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            var schluss = await db.Belege.SingleAsync(x => x.Id == schlussId, ct);
            if (schluss.IstFestgeschrieben)
                throw new GoBDVerletzungException("Die Schlussrechnung ist festgeschrieben – die Zuordnung kann nicht mehr geändert werden.");
            if (schluss.Art is not (Belegart.Schlussrechnung or Belegart.Teilschlussrechnung))
                throw new InvalidOperationException("Abschlagsrechnungen können nur einer Schluss- oder Teilschlussrechnung zugeordnet werden.");

            var ids = verfuegbar.Select(v => v.Id).ToList();
            // All available down payments are loaded, not only the selected ones, so deselected
            // ones get their link cleared.
            var abschlaege = await db.Belege.Where(b => ids.Contains(b.Id)).ToListAsync(ct);
            foreach (var abschlag in abschlaege)
                abschlag.VerrechnetInBelegId = abschlagIds.Contains(abschlag.Id) ? schlussId : null;

            schluss.Vorauszahlung = abschlaege.Where(a => abschlagIds.Contains(a.Id)).Sum(a => a.SummeBrutto);
            // Example: gross 10000 with selected down payments of 3000 and 2000 gives
            // Vorauszahlung 5000 and Zahlbetrag 5000.
            schluss.Zahlbetrag = schluss.SummeBrutto - schluss.Vorauszahlung;
            await db.SaveChangesAsync(ct);
        }

        var meldungen = new List<Pruefmeldung>();
        // Warns about each selected down payment that is not fully paid. For example, 3000 gross
        // with 1000 paid shows 2000 open.
        foreach (var z in verfuegbar.Where(a => abschlagIds.Contains(a.Id) && !a.IstBezahlt))
        {
            meldungen.Add(new Pruefmeldung(
                Schwere.Warnung,
                $"{z.AbschlagNummer}. Abschlagsrechnung {z.Nummer} ist noch nicht (vollständig) bezahlt (offen: {Euro(z.Brutto - z.Bezahlt)}).",
                null));
        }
        // Also warns about each available down payment left out, because its amount will not be
        // deducted.
        foreach (var z in verfuegbar.Where(a => !abschlagIds.Contains(a.Id)))
        {
            meldungen.Add(new Pruefmeldung(
                Schwere.Warnung,
                $"{z.AbschlagNummer}. Abschlagsrechnung {z.Nummer} ({Euro(z.Brutto)}) des Auftrags wird nicht abgezogen.",
                null));
        }
        return meldungen;
    }

    /// <summary>
    /// Clears the link on every down payment pointing to this final invoice, but does not save. The
    /// caller must call SaveChangesAsync on the same context.
    /// </summary>
    private static async Task AbschlaegeFreigebenAsync(ERechnungDbContext db, int schlussId, CancellationToken ct)
    {
        foreach (var abschlag in await db.Belege.Where(b => b.VerrechnetInBelegId == schlussId).ToListAsync(ct))
            abschlag.VerrechnetInBelegId = null;
    }

    // ------------------------------------------------------------------
    // Zahlungen
    // ------------------------------------------------------------------

    public async Task<List<Zahlung>> ZahlungenAsync(int belegId, CancellationToken ct = default)
    {
        Pruefe(Recht.Belege);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sorting by Id after date keeps same-day payments in a stable order. The results are
        // untracked, so changes to them are not saved by this context.
        return await db.Zahlungen.AsNoTracking()
            .Where(z => z.BelegId == belegId)
            .OrderBy(z => z.Datum)
            .ThenBy(z => z.Id)
            .ToListAsync(ct);
    }
}
