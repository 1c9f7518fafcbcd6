/*
 * Collects the cross-references of one document for display, after a read-permission check. It
 * loads the document, then in one query every document it links to through its four link fields
 * and every document that links back through origin, reference or settlement. Outgoing links come
 * first in fixed order, then incoming ones grouped by field, each labelled with text from Anzeige.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<List<Belegverweis>> VerweiseAsync(int belegId, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegLesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws when no document has this id, so an unknown id never yields an empty
        // list.
        Beleg b = await db.Belege.AsNoTracking().SingleAsync(x => x.Id == belegId, ct);
        // OfType<int> drops the unset links, so a document with only HerkunftBelegId 7 gives ids
        // [7].
        var ids = new[] { b.HerkunftBelegId, b.StorniertDurchBelegId, b.BezugBelegId, b.VerrechnetInBelegId }.OfType<int>().ToList();
        var andere = await db.Belege.AsNoTracking()
            .Where(x => ids.Contains(x.Id) || x.HerkunftBelegId == belegId || x.BezugBelegId == belegId
                || x.VerrechnetInBelegId == belegId)
            .Select(x => new { x.Id, x.Art, x.Nummer, x.Datum, x.HerkunftBelegId, x.BezugBelegId, x.VerrechnetInBelegId })
            .ToListAsync(ct);
        var verweise = new List<Belegverweis>();
        if (b.HerkunftBelegId is int h) verweise.Add(new Belegverweis(h, $"erstellt aus {Anzeige(h)}"));
        if (b.BezugBelegId is int z) verweise.Add(new Belegverweis(z, $"Korrektur/Storno zu {Anzeige(z)}"));
        if (b.StorniertDurchBelegId is int s) verweise.Add(new Belegverweis(s, $"storniert durch {Anzeige(s)}"));
        if (b.VerrechnetInBelegId is int v) verweise.Add(new Belegverweis(v, $"verrechnet in {Anzeige(v)}"));
        // A document that refers back through more than one field is listed once per matching
        // field.
        foreach (var a in andere.Where(a => a.HerkunftBelegId == belegId))
            verweise.Add(new Belegverweis(a.Id, $"Folgebeleg {Anzeige(a.Id)}"));
        foreach (var a in andere.Where(a => a.VerrechnetInBelegId == belegId))
            verweise.Add(new Belegverweis(a.Id, $"enthält Abschlag {Anzeige(a.Id)}"));
        foreach (var a in andere.Where(a => a.BezugBelegId == belegId))
            verweise.Add(new Belegverweis(a.Id, $"Korrekturbeleg {Anzeige(a.Id)}"));
        return verweise;
    }
}
