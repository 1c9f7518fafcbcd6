/*
 * Finalizes a document: it loads the document with its positions and validates it before a number
 * is drawn. It then draws a number if none is set, computes totals and fills placeholders in the
 * texts. Next it generates the PDF and optional XML, validates both, and writes them as read-only
 * files into a year/number folder of the archive. Finally it stores paths, SHA-256 checksum,
 * layout version and status, then writes the log entry. The helpers for company, options, layout
 * and default mandatory-information text are shared with the check path (PruefeAsync) and the
 * print path (DruckPdfAsync). ArchivLesenAsync recomputes the checksum to detect altered archive
 * files.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ERechnung.Core;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Dienste;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;
using ERechnung.Data;
using ERechnung.Export.ERechnung;
using ERechnung.Export.Pdf;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Festschreibt einen Beleg (Rechnung o. Ä.): Berechnung, Nummernvergabe, Erzeugung von
/// ERechnung (PDF/A-3 mit XML) bzw. PDF (PDF/A-3), Prüfung, Archivierung, Protokoll.
/// </summary>
public partial class Festschreibung(
    IDbContextFactory<ERechnungDbContext> factory,
    INummernvergabe nummern,
    IProtokoll protokoll,
    IBenutzerKontext benutzer,
    TimeProvider zeit)
{
    /// <summary>
    /// Matches every character other than ASCII letters, digits, hyphen, underscore and dot, so
    /// Dateiname turns "RE/24 7" into "RE_24_7".
    /// </summary>
    [GeneratedRegex(@"[^A-Za-z0-9\-_.]")]
    private static partial Regex Unzulaessig();

    /// <summary>Ersetzt alle für Dateinamen unzulässigen Zeichen einer Belegnummer durch "_".</summary>
    public static string Dateiname(string nummer) => Unzulaessig().Replace(nummer, "_");

    /// <summary>
    /// Schreibt den Beleg fest. Liefert den festgeschriebenen Beleg, sonst eine Ausnahme mit den
    /// Prüfmeldungen.
    /// </summary>
    public async Task<Beleg> FestschreibenAsync(int belegId, CancellationToken ct = default)
    {
        // Each public entry point opens and disposes its own context; here the document is
        // tracked, so every later SaveChangesAsync persists the changes made to it.
        await using var db = await factory.CreateDbContextAsync(ct);
        // SingleAsync throws if no document has this id.
        var beleg = await db.Belege.Include(b => b.Positionen).SingleAsync(b => b.Id == belegId, ct);
        if (beleg.IstFestgeschrieben)
            throw new InvalidOperationException($"Beleg {beleg.Nummer} ist bereits festgeschrieben.");

        // Filled before validation so the check sees a mandatory-information text; the default
        // text is persisted with the later saves.
        var firma = await FirmaFuerAsync(db, beleg, ct);
        var optionen = await OptionenAsync(db, beleg, ct);
        beleg.Pflichtangabentext ??= await StandardPflichtangabenAsync(db, ct);

        // Prüfung vor Nummernvergabe – eine fehlgeschlagene Prüfung verbraucht keine Nummer.
        var pruefung = Pruefe(beleg, firma, optionen);
        // Only errors abort; hints pass through without blocking finalization.
        if (pruefung.Any(m => m.Schwere == Schwere.Fehler))
            throw new PruefungFehlgeschlagenException(pruefung);

        // An existing number is kept. A newly drawn number is saved at once, so a later failure
        // leaves it on the document and a retry reuses it instead of drawing another.
        if (string.IsNullOrWhiteSpace(beleg.Nummer))
        {
            // Das Belegdatum entscheidet über das Nummernkreis-Jahr.
            beleg.Nummer = await nummern.NaechsteNummerAsync(beleg.Art, beleg.Datum, beleg.IstMuster, ct);
            await db.SaveChangesAsync(ct);
        }

        // Totals are computed before placeholder replacement because the text context is built
        // from them.
        var summen = Belegrechner.BerechneUndUebernehme(beleg, beleg.Vorauszahlung);
        var text = new Textkontext(beleg, firma, summen);
        // Only invoice documents get a payment text, falling back to the standard template when
        // none is set; other documents keep theirs unchanged.
        beleg.Zahlungstext = beleg.IstRechnungsbeleg
            ? Platzhalter.Ersetze(beleg.Zahlungstext ?? Zahlungstexte.Standardvorlage(beleg), text)
            : beleg.Zahlungstext;
        beleg.Betreff = Platzhalter.Ersetze(beleg.Betreff, text);
        beleg.Kopftext = Platzhalter.Ersetze(beleg.Kopftext, text);
        beleg.Fusstext = Platzhalter.Ersetze(beleg.Fusstext, text);
        beleg.Pflichtangabentext = Platzhalter.Ersetze(beleg.Pflichtangabentext, text);

        // One timestamp serves both the generated PDF and FestgeschriebenAm, so they agree.
        var jetzt = zeit.GetLocalNow().DateTime;
        var dateien = BelegPdf.Erzeuge(beleg, firma, optionen, jetzt);
        // The XML is checked only when the generator produced one; the PDF check is told whether
        // an embedded XML is expected.
        if (dateien.Xml is not null)
        {
            var xmlPruefung = ERechnungPruefer.PruefeXml(dateien.Xml);
            if (xmlPruefung.Count > 0) throw new PruefungFehlgeschlagenException(xmlPruefung);
        }
        var pdfFehler = PdfA3Pruefer.Pruefe(dateien.Pdf, dateien.Xml is not null);
        if (pdfFehler.Count > 0)
            throw new PruefungFehlgeschlagenException(pdfFehler.Select(f => new Pruefmeldung(Schwere.Fehler, f)).ToList());

        // ---- Archivierung ----
        var ordner = await ArchivordnerAsync(db, ct);
        // Paths are stored relative to the archive folder, e.g. date in 2024 and number "RE/1"
        // give "2024/RE_1/RE_1.pdf"; ArchivLesenAsync combines them with the folder setting read
        // at that time.
        var unterordner = Path.Combine(beleg.Datum.Year.ToString(), Dateiname(beleg.Nummer));
        Directory.CreateDirectory(Path.Combine(ordner, unterordner));
        var pdfName = Path.Combine(unterordner, Dateiname(beleg.Nummer) + ".pdf");
        string? xmlName = dateien.Xml is null ? null : Path.Combine(unterordner, Dateiname(beleg.Nummer) + ".xml");
        // Records only files this call created, so the cleanup never deletes files that existed
        // before.
        var geschrieben = new List<string>();
        try
        {
            // SchreibeGeschuetztAsync throws before writing if the file exists, so an archive file
            // already present is never overwritten and is not in the cleanup list.
            await SchreibeGeschuetztAsync(Path.Combine(ordner, pdfName), dateien.Pdf, ct);
            geschrieben.Add(Path.Combine(ordner, pdfName));
            if (xmlName is not null)
            {
                await SchreibeGeschuetztAsync(Path.Combine(ordner, xmlName), dateien.Xml!, ct);
                geschrieben.Add(Path.Combine(ordner, xmlName));
            }

            beleg.ArchivPdfPfad = pdfName;
            beleg.ArchivXmlPfad = xmlName;
            // Checksum over PDF bytes followed by XML bytes; ArchivLesenAsync must hash in the
            // same order.
            beleg.ArchivHash = Pruefsumme(dateien.Pdf, dateien.Xml);
            beleg.FestgeschriebenAm = jetzt;
            beleg.FestgeschriebenVon = benutzer.Anmeldename;
            (_, beleg.LayoutversionId) = await LayoutAsync(db, beleg, ct);
            beleg.Status = Belegstatus.Festgeschrieben;
            // If this save fails, the catch removes the written files; the number saved earlier
            // stays on the document.
            await db.SaveChangesAsync(ct);
        }
        catch
        {
            // The read-only attribute set at writing must be cleared before File.Delete can remove
            // the file.
            foreach (var datei in geschrieben)
            {
                File.SetAttributes(datei, File.GetAttributes(datei) & ~FileAttributes.ReadOnly);
                File.Delete(datei);
            }
            // Rethrows the original exception after cleanup.
            throw;
        }
        // Logged only after the successful save; a logging failure does not undo the archive.
        await protokoll.SchreibeAsync("Beleg", beleg.Id, Protokollaktion.Festgeschrieben,
            $"{beleg.Art} {beleg.Nummer}, Brutto {beleg.SummeBrutto:0.00}, SHA-256 {beleg.ArchivHash}", ct);
        return beleg;
    }

    /// <summary>
    /// Prüft einen Beleg, ohne zu schreiben (Speichern-Prüfung in der Oberfläche).
    /// Hinweise zu einem Belegdatum im Vorjahr fügt <see cref="VorjahrHinweiseAsync"/> an.
    /// </summary>
    public async Task<IReadOnlyList<Pruefmeldung>> PruefeAsync(Beleg beleg, CancellationToken ct = default)
    {
        // The document may be unsaved and belongs to the caller, so the default text is set only
        // temporarily and restored in finally.
        await using var db = await factory.CreateDbContextAsync(ct);
        var firma = await FirmaFuerAsync(db, beleg, ct);
        var text = beleg.Pflichtangabentext;
        beleg.Pflichtangabentext ??= await StandardPflichtangabenAsync(db, ct);
        List<Pruefmeldung> meldungen;
        try
        {
            meldungen = Pruefe(beleg, firma, await OptionenAsync(db, beleg, ct));
        }
        finally { beleg.Pflichtangabentext = text; }
        // Previous-year hints only matter for documents that still get finalized.
        if (!beleg.IstFestgeschrieben)
            meldungen.AddRange(await VorjahrHinweiseAsync(db, beleg, ct));
        return meldungen;
    }

    /// <summary>
    /// Hinweise für ein Belegdatum in einem Vorjahr: Der Beleg erhält die nächste freie Nummer
    /// jenes Jahres, das Datum gilt als Ausstellungsdatum (§ 14 Abs. 4 Nr. 3 UStG). Zusätzlich
    /// prüfen, ob für das Belegdatum bereits ein Export vorliegt (→ DATEV/Simba).
    /// </summary>
    private async Task<List<Pruefmeldung>> VorjahrHinweiseAsync(
        ERechnungDbContext db, Beleg beleg, CancellationToken ct)
    {
        var meldungen = new List<Pruefmeldung>();
        var heute = DateOnly.FromDateTime(zeit.GetLocalNow().DateTime);
        // Compares only the year: a date of 31.12. of last year checked on 2 January still yields
        // the hint.
        if (beleg.Datum.Year < heute.Year)
        {
            meldungen.Add(new Pruefmeldung(Schwere.Hinweis,
                $"Das Belegdatum liegt im Jahr {beleg.Datum.Year}. Der Beleg erhält die nächste freie " +
                "Nummer dieses Jahres. Das Rechnungsdatum gilt als Ausstellungsdatum " +
                "(§ 14 Abs. 4 Nr. 3 UStG) – gehört nur die Leistung ins Vorjahr, genügt ein aktuelles " +
                "Rechnungsdatum mit Leistungsdatum bzw. -zeitraum im Vorjahr."));
            // Export ranges are inclusive at both ends, so a date equal to ZeitraumVon or
            // ZeitraumBis counts as already exported.
            if (await db.Exportprotokolle.AnyAsync(
                    e => e.ZeitraumVon <= beleg.Datum && e.ZeitraumBis >= beleg.Datum, ct))
                meldungen.Add(new Pruefmeldung(Schwere.Hinweis,
                    $"Für den {beleg.Datum:dd.MM.yyyy} wurde bereits ein Export an DATEV/Simba erstellt. " +
                    "Der Beleg muss nachträglich exportiert werden – bitte Steuerberater bzw. Buchhaltung informieren."));
        }
        // Empty when the document date lies in the current or a later year.
        return meldungen;
    }

    /// <summary>
    /// Sets a temporary number because the checks run before a number exists; finally restores the
    /// previous value, including null.
    /// </summary>
    private static List<Pruefmeldung> Pruefe(Beleg beleg, Firma firma, ERechnungOptionen optionen)
    {
        var nummer = beleg.Nummer;
        beleg.Nummer ??= "PRUEFUNG"; // nur für die Prüfung
        try
        {
            // Nur Rechnungsbelege werden nach dem E-Rechnungsformat geprüft, alle anderen
            // nur auf die Pflichtangaben der Firma.
            var meldungen = beleg.IstRechnungsbeleg
                ? ERechnungPruefer.PruefeVorErzeugung(beleg, firma, optionen).ToList()
                : firma.PruefePflichtangaben().Select(t => new Pruefmeldung(Schwere.Fehler, t)).ToList();
            // A recipient is present with a customer id or with a non-blank company or person
            // name.
            if (beleg.KundeId is null && string.IsNullOrWhiteSpace(beleg.EmpfaengerFirma)
                && string.IsNullOrWhiteSpace(beleg.EmpfaengerName))
                meldungen.Add(new Pruefmeldung(Schwere.Fehler, "Es ist kein Empfänger angegeben."));
            if (!beleg.Positionen.Any(p => p.Art == Positionsart.Leistung))
                meldungen.Add(new Pruefmeldung(Schwere.Fehler, "Der Beleg enthält keine Leistungsposition."));

            // Zahlungsbedingungen bzw. Zahlungsziel prüfen.
            meldungen.AddRange(Zahlungstexte.PruefeBeleg(beleg, firma, Belegrechner.Berechne(beleg, beleg.Vorauszahlung), null));
            return meldungen;
        }
        finally
        {
            beleg.Nummer = nummer;
        }
    }

    /// <summary>Liest die festgeschriebenen Archivdateien und prüft ihre Prüfsumme.</summary>
    public async Task<BelegDateien> ArchivLesenAsync(int belegId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Read without tracking; this method changes nothing in the database.
        var beleg = await db.Belege.AsNoTracking().SingleAsync(x => x.Id == belegId, ct);
        if (!beleg.IstFestgeschrieben || beleg.ArchivPdfPfad is null)
            throw new InvalidOperationException("Der Beleg ist nicht festgeschrieben.");
        var ordner = await ArchivordnerAsync(db, ct);
        var pdf = await File.ReadAllBytesAsync(Path.Combine(ordner, beleg.ArchivPdfPfad), ct);
        byte[]? xml = beleg.ArchivXmlPfad is null ? null : await File.ReadAllBytesAsync(Path.Combine(ordner, beleg.ArchivXmlPfad), ct);
        // A missing file already throws from ReadAllBytesAsync; differing contents throw here.
        if (Pruefsumme(pdf, xml) != beleg.ArchivHash)
            throw new InvalidOperationException($"Archivdateien von {beleg.Nummer} wurden verändert (Prüfsumme stimmt nicht)!");
        return new BelegDateien(pdf, xml);
    }

    /// <summary>
    /// PDF zu einem Beleg – festgeschrieben und mit vollständigem Briefkopf exakt das Archiv-PDF,
    /// sonst neu erzeugt aus dem Beleg mit dem gewünschten Briefkopf.
    /// </summary>
    public async Task<byte[]> DruckPdfAsync(int belegId, Briefkopf briefkopf, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var beleg = await db.Belege.AsNoTracking().Include(b => b.Positionen)
            .SingleAsync(x => x.Id == belegId, ct);
        // Finalized documents with full letterhead return the verified archive bytes; every other
        // case is regenerated with the current time.
        if (beleg.IstFestgeschrieben && briefkopf == Briefkopf.Vollstaendig)
            return (await ArchivLesenAsync(belegId, ct)).Pdf;
        var firma = await FirmaFuerAsync(db, beleg, ct);
        // The document is untracked, so this default text is used for printing only and never
        // saved.
        beleg.Pflichtangabentext ??= await StandardPflichtangabenAsync(db, ct);
        var optionen = await OptionenAsync(db, beleg, ct);
        return BelegPdf.ErzeugeDruck(beleg, firma, briefkopf, zeit.GetLocalNow().DateTime,
            optionen.Verweise, optionen.Layout);
    }

    /// <summary>Aktiver Pflichtangaben-Textbaustein (Standard zuerst), sonst der eingebaute Standardtext.</summary>
    public static async Task<string> StandardPflichtangabenAsync(ERechnungDbContext db, CancellationToken ct = default) =>
        await db.Textbausteine.AsNoTracking()
            .Where(t => t.Art == Textbausteinart.Pflichtangaben && t.Aktiv)
            .OrderByDescending(t => t.Standard)
            .Select(t => t.Text)
            .FirstOrDefaultAsync(ct)
        ?? "{Firma.Name} · {Firma.Strasse} · {Firma.Plz} {Firma.Ort}[[ · Geschäftsführung: {Firma.Geschaeftsfuehrer}]][[ · {Firma.Handelsregister}]]\n[[Steuernummer {Firma.Steuernummer}]][[ · USt-IdNr. {Firma.UStIdNr}]]\n[[Bankverbindung: [[{Firma.Bank} · ]]IBAN {Firma.Iban}[[ · BIC {Firma.Bic}]]]]";

    /// <summary>
    /// Returns the SHA-256 as an uppercase hex string of 64 characters.
    /// </summary>
    public static string Pruefsumme(byte[] pdf, byte[]? xml)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        sha.AppendData(pdf);
        if (xml is not null) sha.AppendData(xml);
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>
    /// Refuses to overwrite and marks the new file read-only so archived files are not replaced by
    /// accident.
    /// </summary>
    private static async Task SchreibeGeschuetztAsync(string pfad, byte[] inhalt, CancellationToken ct)
    {
        if (File.Exists(pfad))
            throw new IOException($"Archivdatei existiert bereits: {pfad}");
        await File.WriteAllBytesAsync(pfad, inhalt, ct);
        File.SetAttributes(pfad, File.GetAttributes(pfad) | FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Uses the first company row and throws when none exists; active bank accounts are attached
    /// with the standard account first, then by name, before FuerBeleg adapts the company to the
    /// document.
    /// </summary>
    public static async Task<Firma> FirmaFuerAsync(ERechnungDbContext db, Beleg beleg, CancellationToken ct = default)
    {
        var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct)
                    ?? throw new InvalidOperationException("Bitte zuerst die Firmendaten erfassen.");
        firma.Bankkonten = await db.Bankkonten.AsNoTracking()
            .Where(k => k.Aktiv)
            .OrderByDescending(k => k.Standard).ThenBy(k => k.Bezeichnung)
            .ToListAsync(ct);
        return firma.FuerBeleg(beleg);
    }

    /// <summary>
    /// Uses the "Archiv.Ordner" setting; when blank, an "Archiv" folder next to the database file
    /// named by the connection's DataSource, or under "." if that has no directory. The folder is
    /// created on every call.
    /// </summary>
    private static async Task<string> ArchivordnerAsync(ERechnungDbContext db, CancellationToken ct)
    {
        var wert = (await db.Einstellungen.FindAsync(["Archiv.Ordner"], ct))?.Wert;
        if (string.IsNullOrWhiteSpace(wert))
            wert = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db.Database.GetDbConnection().DataSource)) ?? ".", "Archiv");
        Directory.CreateDirectory(wert);
        return wert;
    }

    /// <summary>ERechnung-Optionen eines Belegs: Format (XRechnung bei Leitweg-ID), Rechnungsverweise, Layout.</summary>
    public async Task<ERechnungOptionen> OptionenAsync(Beleg b, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await OptionenAsync(db, b, ct);
    }

    /// <summary>
    /// Collects invoice references, chooses the e-invoice format and resolves the layout without
    /// its version.
    /// </summary>
    private static async Task<ERechnungOptionen> OptionenAsync(
        ERechnungDbContext db, Beleg b, CancellationToken ct)
    {
        var verweise = new List<Rechnungsverweis>();
        // Credit notes and invoice corrections reference their base document; SingleAsync throws
        // if that document no longer exists.
        if (b.BezugBelegId is { } bezug && b.Art is Belegart.Gutschrift or Belegart.Rechnungskorrektur)
        {
            var r = await db.Belege.AsNoTracking().SingleAsync(x => x.Id == bezug, ct);
            verweise.Add(new Rechnungsverweis(r.Nummer, r.Datum, r.Art));
        }
        // Schluss- bzw. Endrechnung: die darin verrechneten Belege als Verweise (§ 14 Abs. 5 S. 2 UStG)
        if (b.Art is Belegart.Schlussrechnung or Belegart.Rechnung && b.Id > 0)
        {
            var verrechnet = await db.Belege.AsNoTracking().Include(x => x.Positionen)
                .Where(x => x.VerrechnetInBelegId == b.Id)
                .OrderBy(x => x.Datum).ThenBy(x => x.AbschlagNummer)
                .ToListAsync(ct);
            foreach (var a in verrechnet)
            {
                var s = Belegrechner.Berechne(a, a.Vorauszahlung);
                verweise.Add(new Rechnungsverweis(a.Nummer, a.Datum, a.Art, s.SummeNetto, s.SummeSteuer, s.SummeBrutto,
                    a.AbschlagNummer,
                    s.Steuergruppen.GroupBy(g => g.Prozent).ToDictionary(g => g.Key, g => g.Sum(x => x.Steuer))));
            }
        }
        // A Leitweg-ID selects XRechnung CII, otherwise ZUGFeRD EN 16931.
        var format = !string.IsNullOrWhiteSpace(b.EmpfaengerLeitwegId)
            ? ERechnungsformat.XRechnungCii : ERechnungsformat.ZugferdEn16931;
        return new ERechnungOptionen { Format = format, Verweise = verweise, Layout = (await LayoutAsync(db, b, ct)).Item1 };
    }

    /// <summary>
    /// Druck-Layout eines Belegs: eine gesetzte Layoutversion; sonst das Layout der Mahnstufe,
    /// das Layout des Kunden, der Standard des Belegtyps, der allgemeine Standard bzw. das einzige
    /// passende Layout. Liefert das Layout und die festzuschreibende Version, ohne Layout (null, null).
    /// </summary>
    public static async Task<(Layoutdefinition? Layout, int? VersionId)> LayoutAsync(
        ERechnungDbContext db, Beleg b, CancellationToken ct)
    {
        // A frozen version wins; if its row is missing, selection falls through to the rules
        // below.
        if (b.LayoutversionId is { } vid)
        {
            var version = await db.Layoutversionen.AsNoTracking().SingleOrDefaultAsync(v => v.Id == vid, ct);
            if (version is not null)
                return (Layoutdefinition.AusJson(version.Definition), vid);
        }
        // Candidates are active layouts for this document type or for every type; sample-only
        // layouts count only for samples.
        var alle = await db.Formularlayouts.AsNoTracking()
            .Where(l => l.Aktiv && (l.Belegart == null || (int?)l.Belegart == (int)b.Art) && (!l.NurMuster || b.IstMuster)).ToListAsync(ct);
        var st = b.Art == Belegart.Mahnung ? b.Mahnstufe : null;
        // For a reminder with a level, a reminder layout for exactly that level comes first.
        var layout = st is not null ? alle.FirstOrDefault(l => l.Belegart == Belegart.Mahnung && l.Mahnstufe == st) : null;
        // Drops layouts bound to another reminder level, and for non-reminders every level-bound
        // layout.
        alle = alle.Where(l => l.Mahnstufe == null || b.Art == Belegart.Mahnung && l.Mahnstufe == b.Mahnstufe).ToList();
        if (layout is null && b.KundeId is { } kid
            && await db.Kunden.AsNoTracking().Where(k => k.Id == kid).Select(k => k.FormularlayoutId).SingleOrDefaultAsync(ct) is { } lid)
            layout = alle.FirstOrDefault(l => l.Id == lid);
        // A standard for this document type precedes the general standard.
        layout ??= alle.FirstOrDefault(l => l.Standard && l.Belegart == b.Art)
                   ?? alle.FirstOrDefault(l => l.Standard && l.Belegart == null);
        // A single remaining candidate is used even when it is not marked as standard.
        if (layout is null && alle.Count == 1) layout = alle[0];
        if (layout is null) return (null, null);
        // festzuschreibende Version = aktuelle Version des gewählten Layouts
        var versionId = await db.Layoutversionen.AsNoTracking()
            .Where(v => v.FormularlayoutId == layout.Id && v.Nummer == layout.AktuelleVersion)
            .Select(v => (int?)v.Id).SingleOrDefaultAsync(ct);
        return (Layoutdefinition.AusJson(layout.Definition), versionId);
    }
}
