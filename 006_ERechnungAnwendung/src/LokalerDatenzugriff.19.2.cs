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
        Pruefe(Recht.Einsehen);

        await using var db = await _factory.CreateDbContextAsync(ct);
        var projekte = await db.Projekte
            .AsNoTracking()
            .Include(p => p.Kunde)
            .Where(p => kundeId == null || p.KundeId == kundeId)
            .OrderByDescending(p => p.Id)
            .ToListAsync(ct);

        // Alle Schlussrechnungen und alle Zahlungen mit jeweils einer einzigen
        // Abfrage holen, nicht je Zeile.
        var ids = projekte.Select(p => p.Id).ToList();
        var abschlaege = await db.Belege
            .AsNoTracking()
            .Where(b => b.Art == Belegart.Schlussrechnung && b.ProjektId != null
                && ids.Contains(b.ProjektId.Value)
                && b.FestgeschriebenAm != null && b.Status != Belegstatus.Entwurf)
            .Select(b => new { b.Id, b.ProjektId, b.SummeNetto, b.SummeBrutto })
            .ToListAsync(ct);
        var bezahlt = await BezahltAsync(db, abschlaege.Select(a => a.Id).ToList(), ct);

        return projekte.Select(p =>
        {
            var schluesse = abschlaege.Where(a => a.ProjektId == p.Id).ToList();
            return new Projektzeile(p, p.Kunde?.FirmaName ?? "", schluesse.Sum(a => a.SummeNetto),
                schluesse.Sum(a => a.SummeBrutto), schluesse.Sum(a => bezahlt.GetValueOrDefault(a.Id)));
        }).ToList();
    }
}
