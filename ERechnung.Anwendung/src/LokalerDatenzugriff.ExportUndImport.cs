/*
 * Reads invoices prepared for a period and turns them into export files: a ZIP with a booking list
 * plus archived PDFs and XMLs, an EXTF booking batch with a customer master file, or XML document
 * folders. After the files are built, one export log with a SHA-256 checksum is stored per file
 * that carries invoices, and an audit entry is written. Customer and article imports are validated
 * first and then saved in one transaction. Form layouts are loaded read-only by id.
 */
using System.Security.Cryptography;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export.Datev;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // ── Export ───────────────────────────────────────────────────────────────

    public async Task<Exportergebnis> ExportierenAsync(Exportauftrag auftrag, CancellationToken ct = default)
    {
        Pruefe(Recht.Buchhaltung);
        var v = await VorbereitenAsync(auftrag, ct);
        // Each prepared entry pairs an invoice with an already-exported flag, and such invoices
        // are kept only when the order asks for them.
        var auswahl = v.Belege.Where(x => !x.bereitsExportiert || auftrag.BereitsExportierteEinbeziehen).Select(x => x.beleg).ToList();
        var fehlerhaft = auswahl.Where(x => !x.Exportierbar).ToList();
        // Unless faulty invoices may be skipped, the export stops on them and reports at most 30
        // lines; 12 faulty invoices with 3 errors each give 36 lines, of which 30 are shown.
        if (fehlerhaft.Count > 0 && !auftrag.FehlerhafteAuslassen)
            throw new EingabeFehlerException(fehlerhaft.SelectMany(x => x.Fehler.Select(f => $"{x.Beleg.Nummer}: {f}")).Take(30).ToList());
        // When skipping is allowed, the faulty invoices are dropped here, and their count is
        // returned at the end.
        auswahl = auswahl.Where(x => x.Exportierbar).ToList();

        // Allgemeine Meldungen (außer zu Gutschriften) hindern nur EXTF-Exporte.
        var alsExtf = auftrag.Ziel == Exportziel.DatevExtf || (auftrag.Ziel == Exportziel.Simba && auftrag.SimbaAlsExtf);
        // Only messages not containing "Gutschrift" are thrown, so a list holding only such
        // messages lets the export continue.
        if (alsExtf && v.Allgemein.Count > 0 && v.Allgemein.Any(m => !m.Contains("Gutschrift")))
            throw new EingabeFehlerException(v.Allgemein.Where(m => !m.Contains("Gutschrift")).ToList());

        // This check runs after filtering, so a period whose invoices are all faulty or all
        // already exported also ends here.
        if (auswahl.Count == 0)
            throw new EingabeFehlerException(["Im Zeitraum gibt es keine (noch nicht exportierten) Belege."]);

        var jetzt = _zeit.GetLocalNow().DateTime;
        // Without a client number, file names use the literal "Mandant".
        var mandant = v.Firma.DatevMandantennummer?.ToString() ?? "Mandant";
        var zeitraum = $"{auftrag.Von:yyyyMMdd}-{auftrag.Bis:yyyyMMdd}";
        var stempel = jetzt.ToString("yyyyMMddHHmmss");
        // Attachment entries carry zero count, zero sum and an empty invoice list, so only entries
        // that list invoices get an export log later.
        var dateien = new List<(string Name, byte[] Inhalt, int Belege, decimal Summe, IReadOnlyList<Exportbeleg> Belegliste)>();

        if (auftrag.Ziel == Exportziel.Csv)
        {
            // ── ZIP mit Buchungsliste und den Belegen ──
            var ordner = $"Ausgangsrechnungen_{zeitraum}_{stempel}";
            // The booking list comes first and lists every selected invoice, so the ZIP's export
            // log hangs on this CSV.
            dateien.Add(($"{ordner}/Buchungsliste.csv", Buchungsliste.Erzeugen(auswahl), auswahl.Count,
                auswahl.Sum(x => x.Summe), auswahl));
            await using var db = await _factory.CreateDbContextAsync(ct);
            var wurzel = await ArchivwurzelAsync(db, ct);
            foreach (var e in auswahl)
            {
                var pdf = e.Beleg.ArchivPdfPfad;
                // An invoice without an archived PDF path still appears in the booking list but
                // adds no file.
                if (pdf is null) continue;
                var pfad = Path.Combine(wurzel, pdf);
                // A path that points to a missing file aborts the whole export before any log is
                // written, because logging happens only after all files are built.
                if (!File.Exists(pfad)) throw new InvalidOperationException($"Archiv-PDF zu {e.Beleg.Nummer} fehlt: {pfad}");
                var name = $"{ordner}/Belege/{Buchungsliste.Belegdatei(e)}";
                dateien.Add((name, await File.ReadAllBytesAsync(pfad, ct), 0, 0, []));
                var xml = e.Beleg.ArchivXmlPfad;
                // The XML copy is optional: it takes the PDF's name with an .xml extension and is
                // skipped without error when missing.
                if (xml is not null && File.Exists(Path.Combine(wurzel, xml)))
                    dateien.Add((Path.ChangeExtension(name, ".xml"), await File.ReadAllBytesAsync(Path.Combine(wurzel, xml), ct), 0, 0, []));
            }
        }
        else if (alsExtf)
        {
            // ── Buchungsstapel mit EXTF-Kopf + Debitorenstamm ──
            var kopf = new ExtfKopf(v.Firma, auftrag.Von, auftrag.Bis, jetzt, Benutzer.Anmeldename, v.Einstellungen);
            var praefix = auftrag.Ziel == Exportziel.Simba ? "Simba" : "DATEV";
            dateien.Add(($"{praefix}_EXTF_Buchungsstapel_{mandant}_{zeitraum}_{stempel}.csv",
                DatevExtf.Buchungsstapel(kopf, auswahl), auswahl.Count, auswahl.Sum(x => x.Summe), auswahl));
            await using var db = await _factory.CreateDbContextAsync(ct);
            // Invoices without a customer are left out, and Distinct lists each customer only once
            // in the master file.
            var kundenIds = auswahl.Select(x => x.Beleg.KundeId).Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
            var kunden = await db.Kunden.AsNoTracking().Where(k => kundenIds.Contains(k.Id)).ToListAsync(ct);
            dateien.Add(($"{praefix}_EXTF_Debitoren_{mandant}_{zeitraum}_{stempel}.csv",
                DatevExtf.Debitoren(kopf, kunden), 0, 0, []));
        }
        else
        {
            // ── XML-Belege: je Dokumentenordner eine Datei ──
            await using var db = await _factory.CreateDbContextAsync(ct);
            var wurzel = await ArchivwurzelAsync(db, ct);
            var xmlBelege = new List<XmlBeleg>();
            foreach (var e in auswahl)
            {
                var bilder = new List<(string DateinameInDatensatz, byte[] Inhalt)>();
                // Document images are added only when the setting is on and a PDF path exists, and
                // they are always stored as "beleg.pdf".
                if (v.Einstellungen.BelegbilderMitliefern && e.Beleg.ArchivPdfPfad is { } pdf)
                {
                    var pfad = Path.Combine(wurzel, pdf);
                    if (!File.Exists(pfad)) throw new InvalidOperationException($"Archiv-PDF zu {e.Beleg.Nummer} fehlt: {pfad}");
                    bilder.Add(("beleg.pdf", await File.ReadAllBytesAsync(pfad, ct)));
                }
                xmlBelege.Add(new XmlBeleg(e, bilder));
            }
            var basis = auftrag.Ziel == Exportziel.Simba
                ? $"Simba_Ausgangsrechnungen_{mandant}_{zeitraum}_{stempel}"
                : $"DATEV_Ausgangsrechnungen_{mandant}_{zeitraum}_{stempel}";
            try
            {
                // The generator may return several folders, and each becomes its own export file.
                foreach (var kasten in DatevXmlOnline.Erzeuge(xmlBelege, v.Firma, v.Einstellungen, Programmname, jetzt, basis))
                {
                    // Je Ordner nur die Belege, deren Dateien er enthält.
                    var enthalten = new HashSet<string>(kasten.Dateien);
                    // An invoice belongs to a folder when its generated file name is among the
                    // folder's files, so each log links only that folder's invoices.
                    var ordnerBelege = auswahl.Where(km => enthalten.Contains(DatevXmlOnline.Dateinamen(km).Datei)).ToList();
                    dateien.Add((kasten.Dateiname, kasten.Inhalt, kasten.AnzahlBelege, kasten.Summe, ordnerBelege));
                }
            }
            catch (DatevExportException dex) { throw new EingabeFehlerException(dex.Fehler.Take(30).ToList()); }
        }

        // ── Exportprotokolle anlegen ──
        await using (var db2 = await _factory.CreateDbContextAsync(ct))
        {
            // Each file that carries invoices gets its own log, with a checksum over exactly the
            // bytes that are returned.
            foreach (var d in dateien.Where(d => d.Belegliste.Count > 0))
            {
                var protokoll = new Exportprotokoll
                {
                    Ziel = auftrag.Ziel, Zeitpunkt = jetzt, Benutzer = Benutzer.Anmeldename,
                    ZeitraumVon = auftrag.Von, ZeitraumBis = auftrag.Bis, Dateiname = d.Name,
                    Pruefsumme = Convert.ToHexString(SHA256.HashData(d.Inhalt)),
                    AnzahlBelege = d.Belege, SummeBrutto = d.Summe,
                    Belege = [.. d.Belegliste.Select(x => new ExportBeleg { BelegId = x.Beleg.Id })]
                };
                db2.Exportprotokolle.Add(protokoll);
            }
            // All logs are saved in one call, so either all are stored or none are.
            await db2.SaveChangesAsync(ct);
        }
        // The audit text names every produced file, attachments included, with the total gross sum
        // formatted to two decimals.
        await _protokoll.SchreibeAsync(nameof(Exportprotokoll), null, Protokollaktion.Exportiert,
            $"{auftrag.Ziel} {auftrag.Von:dd.MM.yyyy}–{auftrag.Bis:dd.MM.yyyy}: {auswahl.Count} Belege, " +
            $"{auswahl.Sum(x => x.Summe):N2} € → {string.Join(", ", dateien.Select(d => d.Name))}", ct);

        return new Exportergebnis([.. dateien.Select(d => new Exportdatei(d.Name, d.Inhalt))],
            auswahl.Count, auswahl.Sum(x => x.Summe), fehlerhaft.Count);
    }

    /// <summary>
    /// Vorbereitung eines Exports: die festgeschriebenen Rechnungsbelege des Zeitraums mit ihren Buchungszeilen
    /// (<see cref="Buchungsermittlung"/>) und ob sie an dieses Ziel schon übergeben wurden, dazu die allgemeinen
    /// Meldungen des EXTF-Formats (Berater-/Mandantennummer, Wirtschaftsjahr).
    /// </summary>
    private async Task<Vorbereitung> VorbereitenAsync(Exportauftrag auftrag, CancellationToken ct)
    {
        var einstellungen = await ExporteinstellungenAsync(ct);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Bitte zuerst die Firmendaten erfassen.");
        var belege = (await db.Belege.AsNoTracking().Include(b => b.Positionen).Include(b => b.Zahlungen)
                .Where(b => b.FestgeschriebenAm != null && b.Datum >= auftrag.Von && b.Datum <= auftrag.Bis)
                .OrderBy(b => b.Datum).ThenBy(b => b.Nummer).ToListAsync(ct))
            .Where(b => b.IstRechnungsbeleg).ToList();
        var ids = belege.Select(b => b.Id).ToList();
        // "Bereits exportiert" gilt je Ziel: ein Beleg in einem Exportprotokoll dieses Ziels.
        var exportiert = (await db.Exportprotokolle.AsNoTracking().Where(p => p.Ziel == auftrag.Ziel)
            .SelectMany(p => p.Belege).Where(x => ids.Contains(x.BelegId)).Select(x => x.BelegId)
            .ToListAsync(ct)).ToHashSet();
        // In einer Schlussrechnung verrechnete Abschläge werden von deren Buchung abgezogen.
        var abschlaege = await db.Belege.AsNoTracking().Include(b => b.Positionen).Include(b => b.Zahlungen)
            .Where(b => b.VerrechnetInBelegId != null && ids.Contains(b.VerrechnetInBelegId.Value)).ToListAsync(ct);
        var bezugIds = belege.Where(b => b.BezugBelegId != null).Select(b => b.BezugBelegId!.Value).Distinct().ToList();
        var bezugNummern = await db.Belege.AsNoTracking().Where(b => bezugIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Nummer, ct);

        var liste = belege.Select(b => (Buchungsermittlung.Ermitteln(b, firma, einstellungen,
                abschlaege.Where(a => a.VerrechnetInBelegId == b.Id)
                    .SelectMany(a => Buchungsermittlung.Abzugsgrundlage(a, firma, einstellungen)).ToList(),
                b.BezugBelegId is { } bezug ? bezugNummern.GetValueOrDefault(bezug) : null),
            exportiert.Contains(b.Id))).ToList();
        var alsExtf = auftrag.Ziel == Exportziel.DatevExtf || (auftrag.Ziel == Exportziel.Simba && auftrag.SimbaAlsExtf);
        var allgemein = alsExtf
            ? DatevExtf.Pruefe(new ExtfKopf(firma, auftrag.Von, auftrag.Bis, _zeit.GetLocalNow().DateTime,
                Benutzer.Anmeldename, einstellungen), [])
            : [];
        return new Vorbereitung(liste, allgemein, firma, einstellungen);
    }

    // ── Import ───────────────────────────────────────────────────────────────

    public async Task<Importergebnis> ImportierenAsync<T>(IReadOnlyList<T> eintraege, string quelle,
        CancellationToken ct = default) where T : Entitaet
    {
        // The generic constraint allows any entity, so the runtime check narrows the types to
        // customers and articles.
        if (typeof(T) != typeof(Kunde) && typeof(T) != typeof(Artikel))
            throw new NotSupportedException("Importiert werden können nur Kunden und Artikel.");
        Pruefe(Rechte.ZumSchreiben(typeof(T)));

        // Every record is validated before the database is opened; numbering is 1-based, so the
        // third entry is reported as "Datensatz 3", and at most 20 messages are thrown.
        var validierungsfehler = eintraege
            .Select((e, i) => (i, f: Validiere(e).ToList())).Where(x => x.f.Count > 0)
            .Select(x => $"Datensatz {x.i + 1}: {string.Join(" ", x.f)}").ToList();
        if (validierungsfehler.Count > 0)
            throw new EingabeFehlerException(validierungsfehler.Take(20).ToList());

        await using var db = await _factory.CreateDbContextAsync(ct);

        // Der Musterkunde kann per Import nicht geändert werden; importierte Kunden werden nie zum Muster.
        var musterIds = await db.Kunden.Where(k => k.IstMuster).Select(k => k.Id).ToListAsync(ct);
        foreach (var musterzeile in eintraege.OfType<Kunde>())
        {
            // Rows with Id 0 are new and therefore cannot be the sample customer.
            if (musterzeile.Id != 0 && musterIds.Contains(musterzeile.Id))
                throw new EingabeFehlerException(
                    [$"Der Musterkunde ({musterzeile.Kundennummer}) kann nicht per Import geändert werden. Bitte diese Zeile entfernen."]);
            // The flag is always cleared, so an imported row never becomes the sample, even when
            // the CSV sets it.
            musterzeile.IstMuster = false;
        }

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        int neu = 0, geaendert = 0;
        foreach (var e in eintraege)
        {
            // The tax rate of every imported article is cleared before saving.
            if (e is Artikel artikel) artikel.Steuersatz = null;
            // Id 0 means insert; any other id is attached as an update of the stored row with that
            // key.
            if (e.Id == 0) { db.Add(e); neu++; }
            else { db.Update(e); geaendert++; }
        }
        try
        {
            // If saving or committing throws, the uncommitted transaction is rolled back when it
            // is disposed, so no row of the batch remains.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict on any row fails the whole import with a message asking to
            // check and import again.
            throw new InvalidOperationException("Ein Datensatz wurde während des Imports von einem anderen Benutzer geändert. Bitte erneut prüfen und importieren.");
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) == true)
        {
            // A duplicate key is recognised only by "UNIQUE" in the inner exception message; other
            // update errors pass through unchanged.
            throw new EingabeFehlerException([typeof(T) == typeof(Kunde)
                ? "Eine Kunden- oder Debitorennummer ist inzwischen bereits vergeben. Bitte erneut prüfen."
                : "Ein Schlüssel ist bereits vergeben. Bitte erneut prüfen."]);
        }
        // The audit entry is written only after a successful commit and counts inserts and updates
        // separately.
        await _protokoll.SchreibeAsync(typeof(T).Name, null, Protokollaktion.Importiert,
            $"CSV-Import {quelle}: {neu} neu, {geaendert} aktualisiert", ct);
        return new Importergebnis(neu, geaendert);
    }

    // ── Formularlayouts ──────────────────────────────────────────────────────

    public async Task<Formularlayout> LayoutLadenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws when no layout has this id, and the result is not tracked.
        return await db.Formularlayouts.AsNoTracking().SingleAsync(l => l.Id == id, ct);
    }
}
