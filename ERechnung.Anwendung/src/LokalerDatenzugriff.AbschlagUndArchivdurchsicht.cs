/*
 * Builds and saves the next down-payment invoice for a project, and checks the archived files of
 * finalized invoices against their recorded checksums. AbschlagAnlegenAsync checks rights and
 * licence first, reads the project in a short-lived context and works out the sequence number and
 * net amount. It then fills a new document and hands it to BelegSpeichernAsync. ArchivDurchsehenAsync
 * checks the archived files of a root folder and collects findings into an Archivpruefung.
 */
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Der lokale <see cref="IDatenzugriff"/>: unmittelbar auf die SQLite-Datei.
/// </summary>
public sealed partial class LokalerDatenzugriff
{
    /// <summary>
    /// Der nächste Abschlag zu einem Auftrag: setzt den prozentualen Satz der Kalkulation
    /// auf die Auftragssumme um und legt eine Abschlagsrechnung an. <b>Mit Speichern</b>.
    /// Fehlt der Betrag, ist der Entwurf zum Ausfüllen da.
    /// </summary>
    public async Task<Beleg> AbschlagAnlegenAsync(Abschlagauftrag auftrag,
        CancellationToken ct = default)
    {
        // The permission and licence checks run before any database access, so a refused call
        // reads nothing.
        Pruefe(Recht.BelegeBearbeiten);
        var (erlaubt, grenze) =
            await ProjektMusterAsync(auftrag.ProjektId, ct);
        await LizenzPruefenAsync(erlaubt, grenze, null, ct);
        Projekt projekt;
        int naechste;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // SingleAsync throws if no project has this id.
            projekt = await db.Projekte.AsNoTracking()
                .SingleAsync(p => p.Id == auftrag.ProjektId, ct);
            if (projekt.Schlussgerechnet)
                throw new InvalidOperationException(
                    $"Der Auftrag {projekt.Nummer} ist bereits schlussgerechnet.");
            // The sequence number counts this project's down-payment invoices that are not
            // discarded. With two such invoices, the next one is number 3.
            naechste = await db.Belege.CountAsync(b =>
                b.ProjektId == projekt.Id && b.Art == Belegart.Abschlagsrechnung &&
                b.Status != Belegstatus.Storniert, ct) + 1;
        }

        decimal? betrag = auftrag.BetragNetto;
        string? prozentText = null;
        // A given percentage replaces any BetragNetto from the order.
        if (auftrag.Prozent is { } anteil)
        {
            if (projekt.AuftragssummeNetto is not { } summe || summe <= 0)
                throw new EingabeFehlerException(
                    "Für einen prozentualen Abschlag muss im Auftrag eine Auftragssumme hinterlegt sein.");
            // Zero is rejected and 100 is allowed, so the valid range is above 0 up to 100.
            if (anteil <= 0 || anteil > 100)
                throw new EingabeFehlerException(
                    "Der Prozentsatz muss zwischen 0 und 100 liegen.");
            // For example, a total of 50000 at 30 % gives 15000, passed through
            // Belegrechner.Runden.
            betrag = Belegrechner.Runden(summe * anteil / 100m);
            prozentText = $" ({anteil.ToString("0.##", De)} % der Auftragssumme " +
                          $"von {Euro(summe)} netto)";
        }
        // A null amount does not match this pattern. The draft is then saved without a position,
        // for the user to fill in.
        if (betrag is <= 0)
            throw new EingabeFehlerException("Der Abschlagsbetrag muss größer als 0 sein.");

        var beleg = await NeuerBelegAsync(Belegart.Abschlagsrechnung, projekt.KundeId, ct);
        beleg.ProjektId = projekt.Id;
        beleg.AbschlagNummer = naechste;
        beleg.Betreff = projekt.Bezeichnung;
        beleg.Auftragsnummer = projekt.Nummer;
        // Without a project cost centre, the value already set by NeuerBelegAsync is kept.
        beleg.Kostenstelle = projekt.Kostenstelle ?? beleg.Kostenstelle;
        beleg.Kopftext =
            $"{naechste}. Abschlagsrechnung zum Auftrag {projekt.Nummer} „{projekt.Bezeichnung}“.\n" +
            "Die Leistung ist noch nicht vollständig erbracht; diese Abschlagsrechnung wird " +
            "mit der Schlussrechnung verrechnet.";
        if (betrag is { } netto)
        {
            var steuersaetze = await ListeAsync<Steuersatz>(ct);
            var firma = await FirmaAsync(ct);
            // The rate chosen in the order is taken first. Otherwise the company's standard rate
            // for the document date is used, and the call fails if neither exists.
            var steuersatz = steuersaetze.FirstOrDefault(s => s.Id == auftrag.SteuersatzId) ??
                Belegvorlage.StandardSteuersatz(steuersaetze, firma, beleg.Datum)
                ?? throw new InvalidOperationException("Es ist kein Steuersatz vorhanden.");
            var position = new Belegposition
            {
                Bezeichnung = $"{naechste}. Abschlag{prozentText}",
                Menge = 1,
                Einheit = "LS",
                EinzelpreisNetto = netto
            };
            // The tax rate is applied together with the company's chart of accounts.
            position.UebernehmeSteuersatz(steuersatz, firma.Kontenrahmen);
            beleg.Positionen.Add(position);
        }
        // Nothing is persisted before this call.
        return await BelegSpeichernAsync(beleg, ct);
    }
}

public sealed partial class LokalerDatenzugriff
{
    private static async Task<Archivpruefung> ArchivDurchsehenAsync(ERechnungDbContext db,
        CancellationToken ct, string wurzel)
    {
        // Only finalized invoices are read, and only the fields that the check needs.
        var kandidaten = await db.Belege.AsNoTracking()
            .Where(b => b.FestgeschriebenAm != null)
            .Select(b => new
            {
                b.Nummer, b.ArchivPdfPfad, b.ArchivXmlPfad, b.ArchivHash
            })
            .ToListAsync(ct);
        var befunde = new List<string>();
        foreach (var kandidat in kandidaten)
        {
            // Stored paths are relative to the root folder.
            string? pdf = kandidat.ArchivPdfPfad == null
                ? null
                : Path.Combine(wurzel, kandidat.ArchivPdfPfad);
            string? xml = kandidat.ArchivXmlPfad == null
                ? null
                : Path.Combine(wurzel, kandidat.ArchivXmlPfad);
            // The PDF is required: a missing path counts as a missing file. The continue keeps
            // each invoice to one finding.
            if (pdf == null || !File.Exists(pdf))
            {
                befunde.Add($"{kandidat.Nummer}: PDF fehlt ({kandidat.ArchivPdfPfad})");
                continue;
            }
            // The XML is optional and is checked only when a path was recorded.
            if (xml != null && !File.Exists(xml))
            {
                befunde.Add($"{kandidat.Nummer}: XML fehlt ({kandidat.ArchivXmlPfad})");
                continue;
            }
            var pdfBytes = await File.ReadAllBytesAsync(pdf, ct);
            var xmlBytes = xml == null ? null : await File.ReadAllBytesAsync(xml, ct);
            // The checksum covers the PDF and, if present, the XML. It must match the hash
            // recorded at finalization.
            var summe = Festschreibung.Pruefsumme(pdfBytes, xmlBytes);
            if (summe != kandidat.ArchivHash)
                befunde.Add($"{kandidat.Nummer}: Prüfsumme weicht ab – " +
                            "Archivdatei wurde verändert");
        }
        // Geprueft counts every finalized invoice, including those with findings.
        return new Archivpruefung(kandidaten.Count, befunde);
    }
}
