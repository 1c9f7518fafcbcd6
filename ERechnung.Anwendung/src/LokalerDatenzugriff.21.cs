/*
 * Builds one invoicing summary row per project, after a read-permission check. It loads the
 * projects with their customer, newest first. A second query loads the booked, non-cancelled
 * down-payment invoices of those projects as bare numbers, and BezahltAsync supplies what has been
 * paid on each. The rows are then built in memory, combining the fixed down payments stored on
 * each project with these invoices.
 */
using ERechnung.Core.Extensions;
using ERechnung.Core.Model;
using ERechnung.Core.Rechnung;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Lokaler Datenzugriff ueber den EF-Context mit Rechteprüfung.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<List<Projektzeile>> ProjekteAsync(CancellationToken ct = default, int? kundeId = null)
    {
        // The permission check runs before any context is opened, so a refused call never touches
        // the database.
        Pruefe(Recht.ProjektLesen);
        // The context is disposed when the method returns, so all three queries must finish before
        // the rows are built.
        await using var db = await _factory.CreateDbContextAsync(ct);

        // A null kundeId keeps every project, and the descending Id order carries through to the
        // returned list.
        var projekte = await db.Projekte.AsNoTracking()
            .Include(p => p.Kunde)
            .Where(p => kundeId == null || p.KundeId == kundeId)
            .OrderByDescending(p => p.Id)
            .ToListAsync(ct);

        // Aggregate pro Projekt als reine Zahlen laden, dann in Memory joinen —
        // vermeidet verschachtelte Async-Lambdas im Select.
        var ids = projekte.Select(p => p.Id).ToList();
        // Only invoices with FestgeschriebenAm set and a status other than Storniert count, and
        // only for the project ids loaded above.
        var abschlaege = await db.Belege.AsNoTracking()
            .Where(b => b.Art == BelegArt.Abschlagsrechnung && b.ProjektId != null
                        && ids.Contains(b.ProjektId!.Value)
                        && b.FestgeschriebenAm != null
                        && b.Status != BelegStatus.Storniert)
            .Select(b => new
            {
                b.Id,
                b.ProjektId,
                b.SummeNetto,
                b.SummeBrutto
            })
            .ToListAsync(ct);

        // The result is keyed by invoice Id, and GetValueOrDefault below yields 0 for invoices
        // with no entry.
        var bezahlt = await BezahltAsync(db, abschlaege.Select(a => a.Id).ToList(), ct);

        return projekte.Select(p =>
        {
            var terrain = p.Flaechen.Where(f => !f.AktiverZuschlag).ToList();
            var zuschl = p.Flaechen.Where(f => f.AktiverZuschlag).ToList();
            var festerAbschlag = p.Abschlaege.Sum(a => a.Betrag);
            var softAbschlaege = abschlaege.Where(b => b.ProjektId == p.Id).ToList();
            var softSummeBrutto = softAbschlaege.Sum(b => b.SummeBrutto);
            // The gross and net amounts both add the invoice totals to the fixed down payments.
            var abschlagProzent = RabattSchuldrechnung.AbschlagProzent(
                p.AuftragssummeBrutto, p.AuftragssummeNetto, festerAbschlag + softSummeBrutto,
                p.Abschlaege.Sum(a => a.Netto) + softAbschlaege.Sum(b => b.SummeNetto));
            var bereitsBezahltFest = RabattSchuldrechnung.BezahltSumme(
                p.AuftragssummeBrutto, p.AuftragssummeNetto, festerAbschlag, 1m / 1.19m,
                kundeIstKleinunternehmer: false);
            var bereitsBezahltSoft = softAbschlaege.Sum(b => bezahlt.GetValueOrDefault(b.Id));
            var bereitsBezahlt = bereitsBezahltFest + bereitsBezahltSoft;
            var offen = RabattSchuldrechnung.OffenerBestand(p.AuftragssummeSoll, p.SchlussrechnungGestelltAm != null,
                festerAbschlag, 1m / 1.19m,
                kundeIstKleinunternehmer: false);
            // Once the final invoice has a date, this is 0; otherwise it equals offen, so offen
            // 5000 gives 5000.
            var schlussNetto = p.SchlussrechnungGestelltAm == null ? offen : 0m;

            return new Projektzeile(
                p.Id, p.ProjektNr, p.ProjektBezeichnung, p.KundeId, p.Kunde.Firma,
                p.Status.ToString(), p.AerztlicheLeitungId,
                p.AuftragssummeSoll, zuschl.Sum(f => f.Quadratmeter), terrain.Sum(f => f.Quadratmeter),
                p.Abschlaege.Sum(a => a.Betrag), p.Abschlaege.Sum(a => a.Netto),
                softSummeBrutto, softAbschlaege.Sum(b => b.SummeNetto),
                abschlagProzent, bereitsBezahlt, offen, schlussNetto,
                p.SchlussrechnungGestelltAm, p.AufmassBeendetAm, p.MinimaumS17ErhaltenAm,
                p.IstAbgeschlossen);
        }).ToList();
    }
}
