using System.IO.Compression;
using System.Text.Json;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Liste;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export.DATEV;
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
        Pruefe(Recht.BelegLesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var b = await db.Belege.AsNoTracking().Include(x => x.Positionen).Include(x => x.Zahlungen)
            .SingleOrDefaultAsync(x => x.Id == id, ct) ?? throw new InvalidOperationException("Der Beleg existiert nicht mehr.");
        b.Positionen = b.Positionen.OrderBy(p => p.Reihenfolge).ToList();
        return b;
    }

    public async Task<Beleg> BelegSpeichernAsync(Beleg beleg, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegBearbeiten);
        if (beleg.IstFestgeschrieben)
            throw new GoBDVerletzungException("Festgeschriebene Belege können nicht geändert werden.");

        // Musterbeleg- und Musterkunden-Markierung liegt beim Datenzugriff.
        beleg.IstMuster = beleg.Id == 0 ? (beleg.IstMuster || await MusterFuerAsync(beleg.KundeId, ct))
                                        : (await IstMusterbelegAsync(beleg.Id, ct) || await IstMusterkundeAsync(beleg.KundeId, ct));
        beleg.IstMuster |= await IstMusterbelegAsync(beleg.BezugBelegId, ct);

        await LizenzPruefenAsync(beleg.IstMuster, beleg.KundeId, ModulFuer(beleg.Art), ct);

        // Saldo-Rechnung: bereits eingesetzte Abschlagsrechnungen.
        if (beleg.Id > 0 && beleg.Art is Belegart.Schlussrechnung or Belegart.Abschlagsrechnung)
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            beleg.Vorauszahlung = (await db.Belege.Where(b => b.VerrechnetInBelegId == beleg.Id)
                .Select(b => b.SummeBrutto).ToListAsync(ct)).Sum();
        }

        Belegvorlage.Neunummerieren(beleg.Positionen);
        var s = Belegrechner.Berechne(beleg, beleg.Vorauszahlung);
        beleg.SummeNetto = s.SummeNetto;
        beleg.SummeSteuer = s.SummeSteuer;
        beleg.SummeBrutto = s.SummeBrutto;
        beleg.Zahlbetrag = s.Zahlbetrag;

        await using var dbSpeichern = await _factory.CreateDbContextAsync(ct);
        var neu = beleg.Id == 0;
        if (neu)
        {
            foreach (var p in beleg.Positionen) { p.Id = 0; p.BelegId = 0; }
            // Navigations-Zyklus vermeiden: Kunde und Projekt gehören der aktuellen Ansicht, nicht dem neuen Datensatz.
            beleg.Kunde = null!; beleg.Projekt = null!;
            dbSpeichern.Belege.Add(beleg);
        }
        else
        {
            var vorhanden = await dbSpeichern.Belege.Include(x => x.Positionen)
                .SingleAsync(x => x.Id == beleg.Id, ct);
            if (vorhanden.IstFestgeschrieben)
                throw new GoBDVerletzungException("Der Beleg wurde inzwischen festgeschrieben.");
            dbSpeichern.Entry(vorhanden).CurrentValues.SetValues(beleg);
            dbSpeichern.Entry(vorhanden).Property(x => x.Version).OriginalValue = beleg.Version;
            dbSpeichern.Belegpositionen.RemoveRange(vorhanden.Positionen);
            foreach (var p in beleg.Positionen) { p.Id = 0; p.BelegId = vorhanden.Id; p.Version = 0; dbSpeichern.Belegpositionen.Add(p); }
        }
        try { await dbSpeichern.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException)
        { throw new InvalidOperationException("Der Beleg wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden."); }

        await _protokoll.SchreibeAsync("Beleg", beleg.Id, neu ? Protokollaktion.Anlage : Protokollaktion.Änderung, $"{beleg.Art} (Entwurf)", ct);
        return await BelegLadenAsync(beleg.Id, ct);
    }

    public async Task BelegLoeschenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegBearbeiten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var b = await db.Belege.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (b is null) return;
        if (b.IstFestgeschrieben)
            throw new GoBDVerletzungException("Festgeschriebene Belege können nicht gelöscht werden (stattdessen stornieren).");
        await AbschlaegeFreigebenAsync(db, id, ct);
        db.Belege.Remove(b);
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Beleg", id, Protokollaktion.Löschung, $"{b.Art} (Entwurf)", ct);
    }

    public Task<IReadOnlyList<Pruefmeldung>> BelegPruefenAsync(Beleg beleg, CancellationToken ct = default)
    { Pruefe(Recht.BelegLesen); return _festschreibung.PruefeAsync(beleg, ct); }

    public Task<BelegDateien> ArchivAsync(int id, CancellationToken ct = default)
    { Pruefe(Recht.BelegLesen); return _festschreibung.ArchivLesenAsync(id, ct); }

    public Task<byte[]> DruckPdfAsync(int id, Briefkopf briefkopf, CancellationToken ct = default)
    { Pruefe(Recht.BelegLesen); return _festschreibung.DruckPdfAsync(id, briefkopf, ct); }

    public async Task<byte[]> VorschauPdfAsync(Beleg beleg, Briefkopf briefkopf, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegLesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var firma = await Festschreibung.FirmaFuerAsync(db, beleg, ct);
        var nummer = beleg.Nummer; var pflicht = beleg.Pflichtangabentext;
        beleg.Nummer ??= "ENTWURF";
        beleg.Pflichtangabentext ??= await Festschreibung.StandardPflichtangabenAsync(db, ct);
        var optionen = await _festschreibung.OptionenAsync(beleg, ct);
        try { return BelegPdf.ErzeugeDruck(beleg, firma, briefkopf, _zeit.GetLocalNow().DateTime, optionen.Verweise, optionen.Layout); }
        finally { beleg.Nummer = nummer; beleg.Pflichtangabentext = pflicht; }
    }
    // ------------------------------------------------------------------ Buchhaltung / DATEV

    public static string Programmname => "OBVOLIN-Kontor " + typeof(LokalerDatenzugriff).Assembly.GetName().Version?.ToString(3);

    public async Task<Exporteinstellungen> ExporteinstellungenAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.BelegLesen);
        var roh = await EinstellungAsync("Export.Einstellungen", ct);
        return string.IsNullOrWhiteSpace(roh)
            ? new Exporteinstellungen()
            : JsonSerializer.Deserialize<Exporteinstellungen>(roh, ExportJson) ?? new Exporteinstellungen();
    }

    public async Task ExporteinstellungenSpeichernAsync(Exporteinstellungen e, CancellationToken ct = default)
    {
        Pruefe(Recht.Einstellungen);
        if (e.Ordnerbezeichnung.Trim().Length is > 40 or 0)
            throw new EingabeFehlerException("Die DATEV-Ordnerbezeichnung muss 1–40 Zeichen haben.");
        await EinstellungInternAsync("Export.Einstellungen",
            JsonSerializer.Serialize(e, ExportJson), ct);   // bewusst ohne Protokolleintrag: reine Voreinstellung
    }

    public async Task<List<Exportprotokoll>> ExportprotokolleAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.BelegLesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Exportprotokolle.AsNoTracking().Include(p => p.Belege)
            .OrderByDescending(p => p.Zeitpunkt).Take(500).ToListAsync(ct);
    }

    public async Task<Exportvorschau> ExportVorschauAsync(Exportauftrag a, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegLesen);
        var v = await VorbereitenAsync(a, ct);
        var zeilen = v.Belege.Select(x => new Exportzeile(
            x.Item1.Beleg.Id, x.Item1.Beleg.Nummer ?? "", x.Item1.Beleg.Art, x.Item1.Beleg.Datum, x.Item1.Kundenname, x.Item1.Summe,
            string.Join(", ", x.Item1.Zeilen.Select(z => $"{z.Konto?.ToString() ?? "–"}{(z.BuSchluessel is { } bu ? $"/BU {bu}" : "")} {z.SteuerProzent:0.##} %: {z.Betrag:N2}")),
            x.Item2, [.. x.Item1.Fehler, .. x.Item1.Hinweise], x.Item1.Fehler.Count > 0,
            x.Item1.Exportierbar && (!x.Item2 || a.BereitsExportierteEinbeziehen))).ToList();
        var summen = v.Belege.Where(x => x.Item1.Exportierbar && (!x.Item2 || a.BereitsExportierteEinbeziehen))
            .SelectMany(x => x.Item1.Zeilen).GroupBy(z => (z.Konto, z.SteuerProzent, z.Kategorie))
            .OrderBy(g => g.Key.Konto).ThenByDescending(g => g.Key.SteuerProzent)
            .Select(g => new Exportsumme(g.Key.Konto, g.Key.SteuerProzent, g.Key.Kategorie, g.Sum(z => z.Netto), g.Sum(z => z.Betrag)))
            .ToList();
        return new Exportvorschau(zeilen, v.Allgemein, summen);
    }
}
