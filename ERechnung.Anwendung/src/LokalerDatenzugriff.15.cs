/*
 * Runs a filtered, read-only search over stored documents and returns at most the requested number
 * of rows, newest first. Each row is enriched with its paid amount, fetched in one batch for
 * finalized documents only, and with the company's retention period.
 */
using ERechnung.Core;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<List<Belegzeile>> BelegeSuchenAsync(Belegfilter filter, CancellationToken ct)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Retention years come from the first company row read; with no company row, 10 is used.
        var jahre = (await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct))?.AufbewahrungJahre
                    ?? 10;
        var q = db.Belege.AsNoTracking();
        // Each filter set on the request adds one more condition that must also hold, and filter
        // fields left unset add none.
        if (filter.Art is { } art) q = q.Where(b => (int)b.Art == (int)art);
        if (filter.Status is { } st) q = q.Where(b => (int)b.Status == (int)st);
        if (filter.KundeId is { } kid) q = q.Where(b => b.KundeId == kid);
        if (filter.NurAbo) q = q.Where(b => b.AboId != null);
        if (filter.Jahr is { } jahr)
        {
            // A year filter covers its first through last day inclusive.
            var von = new DateOnly(jahr, 1, 1);
            var bis = new DateOnly(jahr, 12, 31);
            q = q.Where(b => b.Datum >= von && b.Datum <= bis);
        }
        if (!string.IsNullOrWhiteSpace(filter.Suchtext))
        {
            // Surrounding spaces are trimmed and the text is wrapped in wildcards, so " abc "
            // becomes "%abc%" and matches anywhere in the five fields.
            var s = $"%{filter.Suchtext.Trim()}%";
            q = q.Where(b => EF.Functions.Like(b.Nummer ?? "", s)
                             || EF.Functions.Like(b.EmpfaengerFirma ?? "", s)
                             || EF.Functions.Like(b.EmpfaengerName ?? "", s)
                             || EF.Functions.Like(b.KundeKundennummer ?? "", s)
                             || EF.Functions.Like(b.Betreff ?? "", s));
        }
        // Id breaks ties between equal dates.
        var basis = await q.OrderByDescending(b => b.Datum).ThenByDescending(b => b.Id)
            .Take(filter.Max)
            .Select(b => new
            {
                b.Id, b.Art, b.Status, b.Nummer, b.Datum, b.EmpfaengerFirma,
                b.EmpfaengerName, b.KundeKundennummer, b.SummeNetto, b.SummeBrutto, b.Zahlbetrag,
                b.Faelligkeit, b.FestgeschriebenAm, b.Betreff
            })
            .ToListAsync(ct);
        // Bezahlt-Zahlbeträge in einer einzigen Gruppenabfrage (kein N+1).
        var bezahlt = await BezahltAsync(db,
            basis.Where(b => b.FestgeschriebenAm != null).Select(b => b.Id).ToList(), ct);
        // Rows missing from the paid lookup get the default value.
        return basis.Select(b => new Belegzeile(b.Id, b.Art, b.Status, b.Nummer, b.Datum,
            b.EmpfaengerFirma, b.EmpfaengerName, b.KundeKundennummer, b.SummeNetto,
            b.SummeBrutto, b.Zahlbetrag, b.Faelligkeit, b.FestgeschriebenAm, b.Betreff,
            bezahlt.GetValueOrDefault(b.Id), jahre)).ToList();
    }
}
