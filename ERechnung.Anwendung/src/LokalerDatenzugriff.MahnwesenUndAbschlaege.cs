/*
 * Reads and writes the dunning settings as keyed setting strings, with JSON for reminder stages
 * and base rates and plain text for the payment period and both flags. Before writing, it
 * validates the whole input, then logs the change. After a reminder is issued, it raises the
 * reminder stage and last-reminder date of the invoices it refers to. For a project, it creates a
 * final or partial final invoice and assigns the available down-payment invoices, recomputing
 * prepayment and amount due and returning notices about unpaid or omitted ones. Each public method
 * checks a permission first, and each step opens its own short-lived context from the factory.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Dienste;
using ERechnung.Core.Mahnwesen;
using ERechnung.Data;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.Anwendung;

/// <summary>Arbeitet direkt gegen die lokale SQLite-Datenbank – der einzelbenutzerfähige Betrieb.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Mahneinstellungen> MahneinstellungenAsync(CancellationToken ct = default)
    {
        // Missing or empty lists fall back to the Verzug defaults. A payment period that is
        // missing or not an integer becomes 10 days.
        Pruefe(Recht.Lesen);
        var stufenJson = await EinstellungAsync("Mahn.Stufen", ct);
        var stufen = stufenJson is not null
            ? JsonSerializer.Deserialize<List<Mahnstufe>>(stufenJson, Json)
            : null;
        var zinsenJson = await EinstellungAsync("Mahn.Basiszinsen", ct);
        var zinsen = zinsenJson is not null
            ? JsonSerializer.Deserialize<List<Basiszins>>(zinsenJson, Json)
            : null;
        var fristText = await EinstellungAsync("Mahn.Zahlungsfrist", ct);
        var frist = int.TryParse(fristText, out var f) ? f : 10;
        var zinsenText = await EinstellungAsync("Mahn.Zinsen", ct);
        // Interest is on unless stored exactly as "0", while the flat fee is on only when stored
        // as "1", so when neither setting exists interest is charged and the fee is not.
        var zinsenRechnen = zinsenText != "0";
        var pauschaleText = await EinstellungAsync("Mahn.Pauschale", ct);
        var pauschale = pauschaleText == "1";
        return new Mahneinstellungen(
            stufen is { Count: > 0 } ? stufen : Verzug.StandardStufen,
            zinsen is { Count: > 0 } ? zinsen.OrderBy(x => x.GueltigAb).ToList() : Verzug.StandardBasiszinsen,
            frist, zinsenRechnen, pauschale);
    }

    public async Task MahneinstellungenSpeichernAsync(Mahneinstellungen e, CancellationToken ct = default)
    {
        Pruefe(Recht.Verwaltung);
        var fehler = new List<string>();
        // Stages are sorted by number first, so the loop below compares neighbours in stage order,
        // and this sorted list is what gets stored and logged.
        var stufen = e.Stufen.OrderBy(s => s.Stufe).ToList();
        if (stufen.Count == 0) fehler.Add("Mindestens eine Mahnstufe ist erforderlich.");
        if (stufen.Select(s => s.Stufe).Distinct().Count() != stufen.Count)
            fehler.Add("Jede Mahnstufe darf nur einmal vorkommen.");
        // Days after due date must strictly rise. For example, stage 1 at 14 days followed by
        // stage 2 at 14 days adds an error.
        for (var i = 1; i < stufen.Count; i++)
        {
            if (stufen[i].TageNachFaelligkeit <= stufen[i - 1].TageNachFaelligkeit)
                fehler.Add($"„{stufen[i].Bezeichnung}" + $"“ muss später als „{stufen[i - 1].Bezeichnung}" + "“ fällig werden.");
        }
        if (stufen.Any(s => s.Gebuehr < 0)) fehler.Add("Mahngebühren dürfen nicht negativ sein.");
        if (e.Basiszinsen.Select(b => b.GueltigAb).Distinct().Count() != e.Basiszinsen.Count)
            fehler.Add("Jedes Datum darf beim Basiszinssatz nur einmal vorkommen.");
        if (e.Zahlungsfrist is < 1 or > 90) fehler.Add("Die Zahlungsfrist muss zwischen 1 und 90 Tagen liegen.");
        // All errors are gathered and thrown together, so no setting is written when any check
        // fails.
        if (fehler.Count > 0) throw new EingabeFehlerException(fehler);
        await EinstellungInternAsync("Mahn.Stufen", JsonSerializer.Serialize(stufen, Json), ct);
        await EinstellungInternAsync("Mahn.Basiszinsen", JsonSerializer.Serialize(
            e.Basiszinsen.OrderBy(b => b.GueltigAb), Json), ct);
        await EinstellungInternAsync("Mahn.Zahlungsfrist", e.Zahlungsfrist.ToString(), ct);
        await EinstellungInternAsync("Mahn.Zinsen", e.ZinsenBerechnen ? "1" : "0", ct);
        await EinstellungInternAsync("Mahn.Pauschale", e.PauschaleBerechnen ? "1" : "0", ct);
        await _protokoll.SchreibeAsync("Einstellung", null, Protokollaktion.Geaendert,
            $"Mahneinstellungen: {stufen.Count} Stufen, Frist {e.Zahlungsfrist} Tage, "
            + $"Zinsen {(e.ZinsenBerechnen ? "ja" : "nein")}, Pauschale {(e.PauschaleBerechnen ? "ja" : "nein")} – "
            + JsonSerializer.Serialize(stufen, Json), ct);
    }

    private async Task MahnstandFortschreibenAsync(Beleg mahnung, CancellationToken ct)
    {
        // Collects the invoice ids referenced by the reminder's positions plus its own header
        // reference. A repeated id only matters to Contains below, which tolerates it.
        var rechnungIds = mahnung.Positionen.Select(p => p.BezugBelegId).OfType<int>().Distinct().ToList();
        if (mahnung.BezugBelegId is { } b) rechnungIds.Add(b);
        await using var db = await _factory.CreateDbContextAsync(ct);
        foreach (var rg in await db.Belege.Where(x => rechnungIds.Contains(x.Id)).ToListAsync(ct))
        {
            // The stage never drops: an unset invoice stage counts as -1 and an unset reminder
            // stage as 0. An invoice at stage 2 receiving a stage-1 reminder stays at 2, while an
            // unset one receiving an unset reminder becomes 0. The date is always overwritten.
            rg.Mahnstufe = Math.Max(rg.Mahnstufe ?? -1, mahnung.Mahnstufe ?? 0);
            rg.LetzteMahnungAm = mahnung.Datum;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Formats with thousands grouping and exactly two decimals using the De culture, then appends
    /// the euro sign.
    /// </summary>
    private static string Euro(decimal d) => d.ToString("#,##0.00", De) + " €";

    #region Projekte / Abschlags- und Schlussrechnungen

    public async Task<Beleg> SchlussrechnungAnlegenAsync(int projektId, bool teilschluss,
        CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        Projekt projekt;
        // The project is read untracked in its own context, which is disposed before the new
        // document is created.
        await using (var db = await _factory.CreateDbContextAsync(ct))
            projekt = await db.Projekte.AsNoTracking().SingleAsync(p => p.Id == projektId, ct);
        var (musterVorhanden, teilMusterVorhanden) = await ProjektMusterAsync(projektId, ct);
        await LizenzPruefenAsync(musterVorhanden, teilMusterVorhanden, null, ct);
        // A partial final invoice may still be created after the project is already fully
        // invoiced.
        if (projekt.Schlussgerechnet && !teilschluss)
            throw new InvalidOperationException($"Der Auftrag {projekt.Nummer} ist bereits schlussgerechnet.");

        var art = teilschluss ? Belegart.Teilschlussrechnung : Belegart.Schlussrechnung;
        var beleg = await NeuerBelegAsync(art, projekt.KundeId, ct);
        beleg.ProjektId = projekt.Id;
        beleg.Betreff = projekt.Bezeichnung;
        beleg.Auftragsnummer = projekt.Nummer;
        // The project's cost centre replaces the default only when the project has one.
        beleg.Kostenstelle = projekt.Kostenstelle ?? beleg.Kostenstelle;
        beleg.Kopftext = $"{(teilschluss ? "Teilschlussrechnung" : "Schlussrechnung")} zum Auftrag {projekt.Nummer} " +
            $"„{projekt.Bezeichnung}“ über die Gesamtleistung abzüglich der bereits in Rechnung gestellten Abschläge.";
        beleg = await BelegSpeichernAsync(beleg, ct);

        // Bei der Schlussrechnung sofort zuordnen, bei der Teilschlusssrechnung erst der Anwender.
        var verfuegbar = await AbschlaegeFuerSchlussAsync(beleg.Id, ct);
        // Notices returned by the assignment are discarded here.
        if (!teilschluss)
            await AbschlaegeZuordnenAsync(beleg.Id, verfuegbar.Select(a => a.Id).ToList(), ct);
        // Reloaded because the assignment wrote prepayment and amount due through a different
        // context.
        return await BelegLadenAsync(beleg.Id, ct);
    }

    public async Task<IReadOnlyList<Pruefmeldung>> AbschlaegeZuordnenAsync(int schlussId, IReadOnlyList<int> abschlagIds,
        CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        var verfuegbar = await AbschlaegeFuerSchlussAsync(schlussId, ct);
        // Every requested id must be among the available ones. Requesting the same id twice is
        // accepted.
        if (abschlagIds.Except(verfuegbar.Select(v => v.Id)).Any())
            throw new InvalidOperationException("Mindestens eine gewählte Abschlagsrechnung gehört nicht zum Auftrag, " +
                "ist storniert oder bereits in einer anderen Schlussrechnung verrechnet.");
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            var schluss = await db.Belege.SingleAsync(x => x.Id == schlussId, ct);
            if (schluss.IstFestgeschrieben) throw new GoBDVerletzungException(
                "Die Schlussrechnung ist festgeschrieben – die Zuordnung kann nicht mehr geändert werden.");
            if (schluss.Art != Belegart.Schlussrechnung && schluss.Art != Belegart.Teilschlussrechnung)
                throw new InvalidOperationException("Abschlagsrechnungen können nur einer Schluss- oder Teilschlussrechnung zugeordnet werden.");
            var ids = verfuegbar.Select(v => v.Id).ToList();
            var abschlaege = await db.Belege.Where(b => ids.Contains(b.Id)).ToListAsync(ct);
            // Every available down payment is rewritten: selected ones point to this invoice and
            // the rest are cleared. A call therefore replaces the earlier assignment, and an empty
            // list unassigns all of them.
            foreach (var a in abschlaege)
                a.VerrechnetInBelegId = abschlagIds.Contains(a.Id) ? schlussId : null;
            schluss.Vorauszahlung = abschlaege.Where(a => abschlagIds.Contains(a.Id)).Sum(a => a.SummeBrutto);
            // Example: gross 10,000 with assigned down payments of 3,000 and 2,000 gives
            // Vorauszahlung 5,000 and Zahlbetrag 5,000.
            schluss.Zahlbetrag = schluss.SummeBrutto - schluss.Vorauszahlung;
            await db.SaveChangesAsync(ct);
        }
        // The notices use the list read before saving. Unpaid selected ones report Brutto minus
        // Bezahlt as the open amount, and unselected ones report their full gross.
        var ergebnis = new List<Pruefmeldung>();
        foreach (var a in verfuegbar.Where(a => abschlagIds.Contains(a.Id) && !a.IstBezahlt))
            ergebnis.Add(new(Schwere.Hinweis, $"{a.AbschlagNummer}. Abschlagsrechnung {a.Nummer} ist noch nicht (vollständig) bezahlt (offen: {Euro(a.Brutto - a.Bezahlt)})."));
        foreach (var a in verfuegbar.Where(a => !abschlagIds.Contains(a.Id)))
            ergebnis.Add(new(Schwere.Hinweis, $"{a.AbschlagNummer}. Abschlagsrechnung {a.Nummer} ({Euro(a.Brutto)}) des Auftrags wird nicht abgezogen."));
        return ergebnis;
    }

    /// <summary>
    /// Only clears the links on tracked entities, so the caller must save on the same context for
    /// the release to persist.
    /// </summary>
    private static async Task AbschlaegeFreigebenAsync(ERechnungDbContext db, int schlussId, CancellationToken ct)
    {
        foreach (var a in await db.Belege.Where(b => b.VerrechnetInBelegId == schlussId).ToListAsync(ct))
            a.VerrechnetInBelegId = null;
    }
    #endregion

    #region Zahlungen / Mahnwesen

    public async Task<List<Zahlung>> ZahlungenAsync(int belegId, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sorting by date and then id keeps payments on the same day in a stable order.
        return await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(db.Zahlungen.AsNoTracking()
            .Where(z => z.BelegId == belegId)
            .OrderBy(z => z.Datum).ThenBy(z => z.Id), ct);
    }
    #endregion
}
