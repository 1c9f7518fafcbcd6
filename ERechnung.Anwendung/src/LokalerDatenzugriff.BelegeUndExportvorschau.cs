/*
 * Loads, deletes, checks and previews documents, and reads and writes export settings and export
 * previews. Every public method starts with a Pruefe rights check. Checks, archive reads and
 * printing go to _festschreibung, while the other methods open their own short-lived contexts. The
 * export preview builds both its rows and its account totals from one VorbereitenAsync result.
 * Both use the same rule for which documents count as exported.
 */
using System.IO.Compression;
using System.Text.Json;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export.ERechnung;
using ERechnung.Export.Pdf;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Benutzerseitiger Datenzugriff über die lokale Datenbankdatei. Alle Rechteprüfungen liegen hier.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Beleg> BelegLadenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An unknown id throws here, whereas BelegLoeschenAsync treats a missing document as
        // nothing to do.
        var b = await db.Belege.AsNoTracking().Include(x => x.Positionen).Include(x => x.Zahlungen)
            .SingleOrDefaultAsync(x => x.Id == id, ct) ?? throw new InvalidOperationException("Der Beleg existiert nicht mehr.");
        // Included rows come back in no guaranteed order, so positions are sorted by the
        // Reihenfolge that BelegSpeichernAsync renumbers before saving.
        b.Positionen = b.Positionen.OrderBy(p => p.Reihenfolge).ToList();
        return b;
    }

    public async Task BelegLoeschenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var b = await db.Belege.SingleOrDefaultAsync(x => x.Id == id, ct);
        // Deleting an id that no longer exists is a silent no-op.
        if (b is null) return;
        if (b.IstFestgeschrieben)
            throw new GoBDVerletzungException("Festgeschriebene Belege können nicht gelöscht werden (stattdessen stornieren).");
        // Eine beim begonnenen Festschreiben vergebene Nummer bleibt belegt, damit die Nummernfolge lückenlos bleibt.
        if (!string.IsNullOrWhiteSpace(b.Nummer))
            throw new GoBDVerletzungException($"Der Entwurf hat bereits die Nummer {b.Nummer} erhalten und kann nicht gelöscht werden – bitte festschreiben, bei Bedarf danach stornieren.");
        // This runs on the same context before Remove, so its pending changes are saved together
        // with the deletion.
        await AbschlaegeFreigebenAsync(db, id, ct);
        db.Belege.Remove(b);
        await db.SaveChangesAsync(ct);
        // The log entry is written only after the deletion has been saved.
        await _protokoll.SchreibeAsync("Beleg", id, Protokollaktion.Geloescht, $"{b.Art} (Entwurf)", ct);
    }

    public Task<IReadOnlyList<Pruefmeldung>> BelegPruefenAsync(Beleg beleg, CancellationToken ct = default)
    { Pruefe(Recht.Lesen); return _festschreibung.PruefeAsync(beleg, ct); }

    public Task<BelegDateien> ArchivAsync(int id, CancellationToken ct = default)
    { Pruefe(Recht.Lesen); return _festschreibung.ArchivLesenAsync(id, ct); }

    public Task<byte[]> DruckPdfAsync(int id, Briefkopf briefkopf, CancellationToken ct = default)
    { Pruefe(Recht.Lesen); return _festschreibung.DruckPdfAsync(id, briefkopf, ct); }

    public async Task<byte[]> VorschauPdfAsync(Beleg beleg, Briefkopf briefkopf, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var firma = await Festschreibung.FirmaFuerAsync(db, beleg, ct);
        // The caller's object is changed only for the duration of the render. The finally block
        // restores both fields even when creating the PDF throws, so the editor keeps its draft
        // state.
        var nummer = beleg.Nummer; var pflicht = beleg.Pflichtangabentext;
        try
        {
            // A number that is already assigned is kept. Only a draft without one prints as
            // ENTWURF.
            beleg.Nummer ??= "ENTWURF";
            beleg.Pflichtangabentext ??= await Festschreibung.StandardPflichtangabenAsync(db, ct);
            var optionen = await _festschreibung.OptionenAsync(beleg, ct);
            return BelegPdf.ErzeugeDruck(beleg, firma, briefkopf, _zeit.GetLocalNow().DateTime, optionen.Verweise, optionen.Layout);
        }
        finally { beleg.Nummer = nummer; beleg.Pflichtangabentext = pflicht; }
    }
    // ------------------------------------------------------------------ Buchhaltung / DATEV

    public static string Programmname => "OBVOLIN-Kontor " + typeof(LokalerDatenzugriff).Assembly.GetName().Version?.ToString(3);

    public async Task<Exporteinstellungen> ExporteinstellungenAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        var roh = await EinstellungAsync("Export.Einstellungen", ct);
        // A missing or whitespace-only setting, or JSON that deserializes to null, yields default
        // settings.
        return string.IsNullOrWhiteSpace(roh)
            ? new Exporteinstellungen()
            : JsonSerializer.Deserialize<Exporteinstellungen>(roh, ExportJson) ?? new Exporteinstellungen();
    }

    public async Task ExporteinstellungenSpeichernAsync(Exporteinstellungen e, CancellationToken ct = default)
    {
        Pruefe(Recht.Verwaltung);
        // The length is measured after trimming. A blank name gives 0 and 41 characters give 41,
        // and both are rejected.
        if (e.Ordnerbezeichnung.Trim().Length is > 40 or 0)
            throw new EingabeFehlerException("Die DATEV-Ordnerbezeichnung muss 1–40 Zeichen haben.");
        await EinstellungInternAsync("Export.Einstellungen",
            JsonSerializer.Serialize(e, ExportJson), ct);   // bewusst ohne Protokolleintrag: reine Voreinstellung
    }

    public async Task<List<Exportprotokoll>> ExportprotokolleAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Only the newest 500 logs are returned, each with its linked documents.
        return await db.Exportprotokolle.AsNoTracking().Include(p => p.Belege)
            .OrderByDescending(p => p.Zeitpunkt).Take(500).ToListAsync(ct);
    }

    public async Task<Exportvorschau> ExportVorschauAsync(Exportauftrag a, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        var v = await VorbereitenAsync(a, ct);
        // Each booking line is shown as account (or "–"), then "/BU" and the key only when one is
        // set, then the rate and the amount. For example, account 8400 with 19 % and 100 gives
        // "8400 19 %: 100.00", with the current culture's separators. Errors and hints are merged
        // into one list, and the error flag is set when at least one error exists.
        var zeilen = v.Belege.Select(x => new Exportzeile(
            x.beleg.Beleg.Id, x.beleg.Beleg.Nummer ?? "", x.beleg.Beleg.Art, x.beleg.Beleg.Datum, x.beleg.Kundenname, x.beleg.Summe,
            string.Join(", ", x.beleg.Zeilen.Select(z => $"{z.Konto?.ToString() ?? "–"}{(z.BuSchluessel is { } bu ? $"/BU {bu}" : "")} {z.SteuerProzent:0.##} %: {z.Betrag:N2}")),
            x.bereitsExportiert, [.. x.beleg.Fehler, .. x.beleg.Hinweise], x.beleg.Fehler.Count > 0,
            x.beleg.Exportierbar && (!x.bereitsExportiert || a.BereitsExportierteEinbeziehen))).ToList();
        // The totals use the same selection rule as the rows. They are grouped by account, tax
        // rate and category, and ordered by account and then by rate from high to low, so 19 %
        // comes before 7 % on the same account.
        var summen = v.Belege.Where(x => x.beleg.Exportierbar && (!x.bereitsExportiert || a.BereitsExportierteEinbeziehen))
            .SelectMany(x => x.beleg.Zeilen).GroupBy(z => (z.Konto, z.SteuerProzent, z.Kategorie))
            .OrderBy(g => g.Key.Konto).ThenByDescending(g => g.Key.SteuerProzent)
            .Select(g => new Exportsumme(g.Key.Konto, g.Key.SteuerProzent, g.Key.Kategorie, g.Sum(z => z.Netto), g.Sum(z => z.Betrag)))
            .ToList();
        return new Exportvorschau(zeilen, v.Allgemein, summen);
    }
}
