/*
 * Loads a filtered document list for display, newest first. It reads the retention period from the
 * first company record, narrows the query by each filter value that is set and caps the number of
 * rows. It then looks up paid amounts for committed documents only and hands each row to Zeile.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

/// <summary>Direkter Datenzugriff auf die SQLite-Datei.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<List<Belegzeile>> BelegeAsync(Belegfilter filter, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct);
        // Without a company record, retention defaults to 10 years.
        var jahre = firma?.AufbewahrungJahre ?? 10;
        IQueryable<Beleg> q = db.Belege.AsNoTracking();
        if (filter.Art is { } art) q = q.Where(b => b.Art == art);
        if (filter.Status is { } st) q = q.Where(b => b.Status == st);
        if (filter.KundeId is { } kid) q = q.Where(b => b.KundeId == kid);
        if (filter.NurAbo) q = q.Where(b => b.AboId != null);
        // The year filter covers both ends inclusively: 2024 gives 2024-01-01 through 2024-12-31.
        if (filter.Jahr is { } j)
        {
            var von = new DateOnly(j, 1, 1); var bis = new DateOnly(j, 12, 31);
            q = q.Where(b => b.Datum >= von && b.Datum <= bis);
        }
        if (!string.IsNullOrWhiteSpace(filter.Suchtext))
        {
            // The trimmed text is wrapped in percent signs so LIKE matches anywhere, and " Meyer "
            // becomes "%Meyer%". Null columns are compared as empty strings.
            var t = $"%{filter.Suchtext.Trim()}%";
            q = q.Where(b => EF.Functions.Like(b.Nummer ?? "", t) || EF.Functions.Like(b.EmpfaengerFirma ?? "", t)
                || EF.Functions.Like(b.EmpfaengerName ?? "", t) || EF.Functions.Like(b.KundeKundennummer ?? "", t)
                || EF.Functions.Like(b.Betreff ?? "", t));
        }
        // Id breaks ties between equal dates so the order stays stable. Take runs after sorting,
        // so Max keeps the newest rows.
        var daten = await q.OrderByDescending(b => b.Datum).ThenByDescending(b => b.Id)
            .Take(filter.Max)
            .Select(b => new { b.Id, b.Art, b.Status, b.Nummer, b.Datum, b.EmpfaengerFirma, b.EmpfaengerName,
                b.KundeKundennummer, b.SummeNetto, b.SummeBrutto, b.Zahlbetrag, b.Faelligkeit, b.FestgeschriebenAm, b.Betreff })
            .ToListAsync(ct);
        // Only committed documents are queried for payments. Uncommitted ones get 0 through
        // GetValueOrDefault.
        var bezahlt = await BezahltAsync(db, daten.Where(b => b.FestgeschriebenAm != null).Select(b => b.Id).ToList(), ct);
        return daten.Select(b => Zeile(jahre, bezahlt.GetValueOrDefault(b.Id), b.Id, b.Art, b.Status, b.Nummer, b.Datum,
            b.EmpfaengerFirma, b.EmpfaengerName, b.KundeKundennummer, b.SummeNetto, b.SummeBrutto, b.Zahlbetrag,
            b.Faelligkeit, b.FestgeschriebenAm, b.Betreff)).ToList();
    }
}
