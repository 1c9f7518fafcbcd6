/*
 * Lists the committed, non-cancelled down-payment documents of a final document's project, each
 * paired with its paid amount.
 */
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;

namespace ERechnung.Anwendung;

/// <summary>
/// Direkter (Einzelplatz-)Datenzugriff gegen die SQLite-Datenbank über Entity
/// Framework Core.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<List<Abschlagzeile>> AbschlaegeAsync(int schlussId, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws when no document or more than one has this Id.
        var schluss = await db.Belege.AsNoTracking().SingleAsync(x => x.Id == schlussId, ct);
        // A document without a project yields an empty list.
        if (schluss.ProjektId is not int pid) return [];
        // Down payments not yet settled are kept, as are those settled into this same document;
        // ones settled into another document are dropped.
        var abschlaege = await db.Belege.AsNoTracking()
            .Where(b => b.ProjektId == pid && b.Art == BelegArt.Abschlag
                     && b.FestgeschriebenAm != null && b.Status != BelegStatus.Storniert
                     && (b.VerrechnetInBelegId == null || b.VerrechnetInBelegId == schlussId))
            .OrderBy(b => b.AbschlagNummer).ThenBy(b => b.Datum)
            .ToListAsync(ct);
        var bezahlt = await BezahltAsync(db, abschlaege.Select(b => b.Id).ToList(), ct);
        // Ids missing from the paid lookup get the default of its value type.
        return abschlaege.Select(b => new Abschlagzeile(b, bezahlt.GetValueOrDefault(b.Id))).ToList();
    }
}
