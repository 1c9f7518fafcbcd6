/*
 * Loads, deletes, checks and previews invoices (Belege), and stores export and DATEV settings for
 * one local database. Every public method first checks a right with Pruefe, and only then opens
 * its own short-lived context from _factory. Writes call SaveChangesAsync before _protokoll
 * records the change, so an entry is logged only after the save succeeds. Checking, archive reads
 * and print PDFs are handed on to _festschreibung, and the export preview groups the booking lines
 * that VorbereitenAsync prepares.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export.ERechnung;
using ERechnung.Export.Pdf;

namespace ERechnung.Anwendung;

/// <summary>
/// Greift lokal auf die Mandantendatenbank zu: jede Operation arbeitet mit
/// einem eigenen Kontext (<see cref="ERechnungDbContext"/>), der danach
/// entsorgt wird.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Beleg> BelegLadenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // The invoice is read without tracking, so changes the caller makes to it are not saved
        // here. A missing id throws InvalidOperationException, and SingleOrDefaultAsync also
        // throws if more than one row matches.
        Beleg b = await db.Belege.AsNoTracking()
            .Include(x => x.Positionen)
            .Include(x => x.Zahlungen)
            .SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new InvalidOperationException("Der Beleg existiert nicht mehr.");
        // Include gives no ordering, so the positions are sorted by Reihenfolge and the list is
        // replaced.
        b.Positionen = b.Positionen.OrderBy(p => p.Reihenfolge).ToList();
        return b;
    }

    public async Task BelegLoeschenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeKorrigieren);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // The invoice is loaded with tracking because Remove needs a tracked entity. An unknown id
        // does nothing and throws nothing.
        Beleg? b = await db.Belege.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (b is not null)
        {
            // Finalized invoices are rejected before the number check, so they always get the
            // cancel-instead message.
            if (b.IstFestgeschrieben)
                throw new GoBDVerletzungException("Festgeschriebene Belege können nicht gelöscht werden (stattdessen stornieren).");
            // Auch der Entwurf hat ab dem Start des Festschreibens eine (Prüf-)
            // Nummer – löschen würde sie ungenutzt frei machen ("ENTWURF"/"PRUEFUNG"
            // sind noch nummernlose Anfangszustände).
            if (!string.IsNullOrWhiteSpace(b.Nummer)
                && b.Nummer is not ("ENTWURF" or "PRUEFUNG"))
                throw new GoBDVerletzungException(
                    $"Der Entwurf hat bereits die Nummer {b.Nummer} erhalten (Festschreiben wurde begonnen) und kann nicht gelöscht werden – bitte die gemeldeten Fehler beheben und festschreiben, bei Bedarf danach stornieren. So bleibt die Nummernfolge lückenlos.");
            // This runs on the same context before SaveChangesAsync, so any changes it makes in db
            // are saved in one call together with the removal.
            await AbschlaegeFreigebenAsync(db, id, ct);
            db.Belege.Remove(b);
            await db.SaveChangesAsync(ct);
            // b.Art is still readable in memory after the removal, and the log names only the
            // invoice type.
            await _protokoll.SchreibeAsync("Beleg", id, Protokollaktion.Loeschung,
                $"{b.Art} (Entwurf)", ct);
        }
    }

    public Task<IReadOnlyList<Pruefmeldung>> BelegPruefenAsync(Beleg beleg, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        // Nothing is saved, and only the read right is needed.
        return _festschreibung.PruefeAsync(beleg, ct);
    }

    public Task<BelegDateien> ArchivAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        return _festschreibung.ArchivLesenAsync(id, ct);
    }

    public Task<byte[]> DruckPdfAsync(int id, Briefkopf briefkopf, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        return _festschreibung.DruckPdfAsync(id, briefkopf, ct);
    }

    public async Task<byte[]> VorschauPdfAsync(Beleg beleg, Briefkopf briefkopf, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        // Die Vorschau druckt den Entwurf: mangels Nummer → „ENTWURF“,
        // mangels hinterlegter Pflichtangaben → die Standardpflichtangaben.
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Firma firma = await Festschreibung.FirmaFuerAsync(db, beleg, ct);
        // The caller's values are kept here so that the finally block can restore them. For
        // example, a null Nummer prints as "ENTWURF" and is null again afterwards. ??= replaces
        // only null, so an empty number stays empty.
        string? nummer = beleg.Nummer, pflicht = beleg.Pflichtangabentext;
        beleg.Nummer ??= "ENTWURF";
        beleg.Pflichtangabentext ??= await Festschreibung.StandardPflichtangabenAsync(db, ct);
        ERechnung.Export.ERechnung.ERechnungOptionen optionen = await _festschreibung.OptionenAsync(beleg, ct);
        // The finally block puts the number and the mandatory-text values back even when PDF
        // generation throws. The preview therefore never leaves placeholders on the caller's
        // invoice.
        try
        {
            return BelegPdf.ErzeugeDruck(beleg, firma, briefkopf, _zeit.GetLocalNow().DateTime,
                optionen.Verweise, optionen.Layout);
        }
        finally
        {
            beleg.Nummer = nummer;
            beleg.Pflichtangabentext = pflicht;
        }
    }

    public static string Programmname => $"REE-Kontor {typeof(LokalerDatenzugriff).Assembly.GetName().Version?.ToString(3)}";

    public async Task<ERechnung.Core.Export.Exporteinstellungen> ExporteinstellungenAsync(
        CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        string? ein = await EinstellungAsync("Export.Einstellungen", ct);
        // A missing or blank setting gives default settings. So does stored JSON that deserializes
        // to null, such as the literal null.
        return string.IsNullOrWhiteSpace(ein)
            ? new ERechnung.Core.Export.Exporteinstellungen()
            : JsonSerializer.Deserialize<ERechnung.Core.Export.Exporteinstellungen>(ein, ExportJson)
              ?? new ERechnung.Core.Export.Exporteinstellungen();
    }

    public async Task ExporteinstellungenSpeichernAsync(ERechnung.Core.Export.Exporteinstellungen e,
        CancellationToken ct = default)
    {
        Pruefe(Recht.Administration);
        // Length is measured after trimming, so "   " counts as 0 and is rejected, as are 41
        // characters. The value is still stored untrimmed.
        if (e.Ordnerbezeichnung.Trim().Length is > 40 or 0)
            throw new EingabeFehlerException(new[] { "Die DATEV-Ordnerbezeichnung muss 1–40 Zeichen haben." });
        await EinstellungInternAsync("Export.Einstellungen", JsonSerializer.Serialize(e, ExportJson), ct);
        // The log gets the complete new settings as JSON, not a diff.
        await _protokoll.SchreibeAsync("Einstellung", null, Protokollaktion.Aenderung,
            $"Exporteinstellungen: {JsonSerializer.Serialize(e, ExportJson)}", ct);
    }

    /// <summary>DATEV-Kennungen (Berater-/Mandantennummer, WJ-Beginn,
    /// Sachkontenlänge, Kontenrahmen) der Firma – protokolliert.</summary>
    public async Task DatevKennungenSpeichernAsync(DatevKennungen k, CancellationToken ct = default)
    {
        Pruefe(Recht.Administration);
        // All range errors are collected before throwing, so Beraternummer 1000 with month 13
        // reports two messages and writes nothing. Kontenrahmen is not checked.
        var feh = new List<string>();
        if (k.Beraternummer is < 1001 or > 9999999)
            feh.Add("Die Beraternummer muss zwischen 1001 und 9999999 liegen.");
        if (k.Mandantennummer is < 1 or > 99999)
            feh.Add("Die Mandantennummer muss zwischen 1 und 99999 liegen.");
        if (k.WirtschaftsjahrBeginnMonat is < 1 or > 12)
            feh.Add("Der Beginn des Wirtschaftsjahres muss ein Monat 1–12 sein.");
        if (k.Sachkontenlaenge is < 4 or > 8)
            feh.Add("Die Sachkontenlänge muss 4 bis 8 Stellen haben.");
        if (feh.Count > 0) throw new EingabeFehlerException(feh);

        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // FirstAsync takes the first firm row with no ordering, and it throws if there is none.
        Firma f = await db.Firmen.FirstAsync(ct);
        // The old values are captured before they are overwritten, so the log can show them before
        // and after.
        string alt = $"Berater {f.DatevBeraternummer}, Mandant {f.DatevMandantennummer}, WJ ab Monat {f.WirtschaftsjahrBeginnMonat}, Sachkonten {f.Sachkontenlaenge}, {f.Kontenrahmen}";
        f.DatevBeraternummer = k.Beraternummer;
        f.DatevMandantennummer = k.Mandantennummer;
        f.WirtschaftsjahrBeginnMonat = k.WirtschaftsjahrBeginnMonat;
        f.Sachkontenlaenge = k.Sachkontenlaenge;
        f.Kontenrahmen = k.Kontenrahmen;
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Firma", f.Id, Protokollaktion.Aenderung,
            $"DATEV-Kennungen: alt {alt} → neu Berater {k.Beraternummer}, Mandant {k.Mandantennummer}, WJ ab Monat {k.WirtschaftsjahrBeginnMonat}, Sachkonten {k.Sachkontenlaenge}, {k.Kontenrahmen}", ct);
    }

    public async Task<List<Exportprotokoll>> ExportprotokolleAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // Only the 500 newest logs are returned, newest first, each with its linked invoices.
        return await db.Exportprotokolle.AsNoTracking().Include(p => p.Belege)
            .OrderByDescending(p => p.Zeitpunkt).Take(500).ToListAsync(ct);
    }

    /// <summary>Vorschau des Exports: die Exportzeilen mit Kurztext der Buchungszeilen
    /// und die Summen je Konto, Steuersatz und Steuerkategorie; bereits exportierte
    /// Belege zählen nur, wenn der Auftrag sie einbezieht.</summary>
    public async Task<Exportvorschau> ExportVorschauAsync(Exportauftrag a, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        Vorbereitung vorbereitung = await VorbereitenAsync(a, ct);
        IEnumerable<(ERechnung.Core.Export.Exportbeleg Beleg, bool Bereitsexportiert)> belege = vorbereitung.Belege;
        // Each booking line is shown as account, BU key, rate and amount. Konto 8400, BU 3, 19 %
        // and 119 give "8400/BU 3 19 %: 119.00", with the number format following the current
        // culture. A missing account shows "–". The last flag marks a row for export only if it is
        // exportable and either not yet exported or included by the job.
        List<Exportzeile> zeilen = belege.Select(x => new Exportzeile(x.Beleg.Beleg.Id,
                x.Beleg.Beleg.Nummer ?? "",
                x.Beleg.Beleg.Art, x.Beleg.Beleg.Datum, x.Beleg.Kundenname,
                x.Beleg.Summe,
                string.Join(", ", x.Beleg.Zeilen.Select(z => $"{(z.Konto.HasValue ? $"{z.Konto}" : "–")}{(z.BuSchluessel is { } bu ? $"/BU {bu}" : "")} {z.SteuerProzent:0.##} %: {z.Betrag:N2}")),
                x.Bereitsexportiert, x.Beleg.Fehler.Concat(x.Beleg.Hinweise).ToList(), x.Beleg.Fehler.Count > 0,
                x.Beleg.Exportierbar && (!x.Bereitsexportiert || a.BereitsExportierteEinbeziehen)))
            .ToList();
        // The filter is the same as the row flag, so the totals cover exactly the rows marked for
        // export. Lines with the same account, rate and category are added up. Two 8400/19 % lines
        // with net 100 and 50 give net 150. Groups are sorted by account ascending, with a null
        // account first, and then by rate descending.
        List<Exportsumme> summen = belege
            .Where(x => x.Beleg.Exportierbar && (!x.Bereitsexportiert || a.BereitsExportierteEinbeziehen))
            .SelectMany(x => x.Beleg.Zeilen)
            .GroupBy(z => (z.Konto, z.SteuerProzent, z.Kategorie))
            .OrderBy(g => g.Key.Konto).ThenByDescending(g => g.Key.SteuerProzent)
            .Select(g => new Exportsumme(g.Key.Konto, g.Key.SteuerProzent, g.Key.Kategorie,
                g.Sum(z => z.Netto), g.Sum(z => z.Betrag)))
            .ToList();
        return new Exportvorschau(zeilen, vorbereitung.Allgemein, summen);
    }
}
