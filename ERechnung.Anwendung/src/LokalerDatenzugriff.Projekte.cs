/*
 * Lists projects, all or one customer's, with totals from their committed, non-cancelled progress
 * invoices. The work takes three queries, for projects, their invoices and those invoices'
 * payments, and the totals per project are then summed in memory.
 */
using ERechnung.Core;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Kern des Programms — sämtliche Arbeiten mit der Datenbank laufen hier.
/// Die Oberflächen rufen nur diese Methoden.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<List<Projektzeile>> ProjekteAsync(int? kundeId, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);

        await using var db = await _factory.CreateDbContextAsync(ct);
        var projekte = await db.Projekte
            .AsNoTracking()
            .Include(p => p.Kunde)
            .Where(p => kundeId == null || p.KundeId == kundeId)
            .OrderByDescending(p => p.Id)
            .ToListAsync(ct);

        // Alle Abschlagsrechnungen und alle Zahlungen mit jeweils einer einzigen
        // Abfrage holen, nicht je Zeile.
        var ids = projekte.Select(p => p.Id).ToList();
        // Only committed, non-cancelled progress invoices of the loaded projects count toward the
        // totals.
        var abschlaege = await db.Belege
            .AsNoTracking()
            .Where(b => b.Art == Belegart.Abschlagsrechnung && b.ProjektId != null
                && ids.Contains(b.ProjektId.Value)
                && b.FestgeschriebenAm != null && b.Status != Belegstatus.Storniert)
            .Select(b => new { b.Id, b.ProjektId, b.SummeNetto, b.SummeBrutto })
            .ToListAsync(ct);
        // The result is used as a lookup by invoice id; an invoice without an entry counts as 0
        // paid.
        var bezahlt = await BezahltAsync(db, abschlaege.Select(a => a.Id).ToList(), ct);

        return projekte.Select(p =>
        {
            var eigene = abschlaege.Where(a => a.ProjektId == p.Id).ToList();
            var netto = eigene.Sum(a => a.SummeNetto);
            // The remainder is contract net minus invoiced net, 10000 − 3000 giving 7000, and is
            // not clamped at 0. A project without a customer shows an empty name.
            return new Projektzeile(p.Id, p.Nummer, p.Bezeichnung, p.KundeId, p.Kunde?.Anzeigename ?? "",
                p.AuftragssummeNetto, eigene.Count, netto, eigene.Sum(a => a.SummeBrutto),
                eigene.Sum(a => bezahlt.GetValueOrDefault(a.Id)), p.AuftragssummeNetto - netto, p.Schlussgerechnet);
        }).ToList();
    }
}
