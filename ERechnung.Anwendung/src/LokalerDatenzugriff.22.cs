/*
 * Builds a tax-audit data carrier for an inclusive date range as a ZIP archive in memory and
 * returns its bytes. After the right and range checks, it loads finalised documents, then their
 * positions, payments, dispatch records and customers through the collected document ids, plus the
 * change log of the period. Each table goes through the local function Tabelle, which appends CSV
 * text and an index.xml entry to the shared list tabellen. The index document is built from that
 * list, so every Tabelle call must run before it. The archive then receives index.xml, the CSV
 * files, the readme and optionally the archived originals, and the export is logged.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Der Zugriffsweg einer Einzelplatz-Installation: liest die Daten
/// unmittelbar aus der Datendatei des Programms.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Überlässt aus dem lokalen Bestand einen Prüfer-Datenträger zum
    /// Buchungszeitraum.
    /// </summary>
    public async Task<byte[]> PruefDatentraegerAnlegenAsync(
        DateOnly von, DateOnly bis, bool mitArchiv, CancellationToken ct = default)
    {
        // The right is checked before anything is validated or read, so a caller without the
        // export right gets no data.
        Pruefe(Recht.Exportieren);
        // Both bounds are inclusive further down, so von equal to bis is accepted and exports a
        // single day.
        if (bis < von)
        {
            throw new EingabeFehlerException(
                ["Das Ende des Zeitraums liegt vor dem Beginn."]);
        }

        // The context must stay alive until the archive loop, because the archive root is also
        // looked up through db near the end.
        await using var db = await _factory.CreateDbContextAsync(ct);

        // FirstAsync throws on an empty table, so the export needs a stored company record for the
        // supplier data in index.xml.
        var firma = await db.Firmen.AsNoTracking().FirstAsync(ct);

        // Die Belege des Zeitraums — nur festgeschriebene; Entwürfe sind
        // noch keine Prüfungsunterlagen.
        var belege = await db.Belege.AsNoTracking()
            .Where(b => b.FestgeschriebenAm != null && b.Datum >= von && b.Datum <= bis)
            .OrderBy(b => b.Datum).ThenBy(b => b.Nummer).ToListAsync(ct);
        // If no document falls into the range, the list is empty, the Contains queries below
        // return no rows, and the CSV files hold only their header line.
        var belegIds = belege.Select(b => b.Id).ToList();

        // Sorting by document and then Reihenfolge keeps each document's positions together and in
        // their printed order.
        var positionen = await db.Belegpositionen.AsNoTracking()
            .Where(p => belegIds.Contains(p.BelegId))
            .OrderBy(p => p.BelegId).ThenBy(p => p.Reihenfolge).ToListAsync(ct);
        // Id order gives a stable file order, so two exports of the same range produce the same
        // table content.
        var zahlungen = await db.Zahlungen.AsNoTracking()
            .Where(z => belegIds.Contains(z.BelegId))
            .OrderBy(z => z.Id).ToListAsync(ct);
        // Only dispatch records of exported documents are included, not every send in the period.
        var versand = await db.Versandprotokolle.AsNoTracking()
            .Where(v => belegIds.Contains(v.BelegId))
            .OrderBy(v => v.Id).ToListAsync(ct);

        // Angesprochene Kunden — der Beleg führt dessen Anschrift zum
        // Belegzeitpunkt; der Kundenstamm folgt zusätzlich.
        var kundenIds = belege.Where(b => b.KundeId != null)
            .Select(b => b.KundeId!.Value).Distinct().ToList();
        // Documents without a customer add no id, and a customer that no longer exists is simply
        // missing from the table.
        var kunden = await db.Kunden.AsNoTracking()
            .Where(k => kundenIds.Contains(k.Id))
            .OrderBy(k => k.Kundennummer).ToListAsync(ct);

        // The log range is half-open: from midnight of von up to, but not including, midnight
        // after bis. For von = bis = day D this covers D 00:00 up to D+1 00:00, so all of day D is
        // included. Unlike the other tables, it is selected by time, not by document.
        var protokoll = await db.Protokoll.AsNoTracking()
            .Where(p => p.Zeitpunkt >= von.ToDateTime(TimeOnly.MinValue)
                        && p.Zeitpunkt < bis.AddDays(1).ToDateTime(TimeOnly.MinValue))
            .OrderBy(p => p.Id).ToListAsync(ct);

        // The order of the Tabelle calls below sets both the order of the CSV entries in the ZIP
        // and the order of the Table elements in index.xml.
        var tabellen = new List<(string Datei, string Benennung, string Beschreibung, string Inhalt, XElement Eintrag)>();

        // A final "Belege" argument names the referenced table and produces a ForeignKey element
        // in the index. The timestamp is written as preformatted text because only DateOnly values
        // get the Datum format. Empfaenger falls back to the person name when no company name is
        // set.
        Tabelle("belege.csv", "Belege", "Festgeschriebene Belege (Rechnungen, Gutschriften, Korrekturen, Mahnungen, Angebote usw.)", belege,
            new Spalte<Beleg>("BelegId", Spaltentyp.Ganzzahl, b => b.Id),
            new Spalte<Beleg>("Belegart", Spaltentyp.Text, b => b.Art.ToString()),
            new Spalte<Beleg>("Belegnummer", Spaltentyp.Text, b => b.Nummer),
            new Spalte<Beleg>("Belegdatum", Spaltentyp.Datum, b => b.Datum),
            new Spalte<Beleg>("Leistung_von", Spaltentyp.Datum, b => b.LeistungsdatumVon),
            new Spalte<Beleg>("Leistung_bis", Spaltentyp.Datum, b => b.LeistungsdatumBis),
            new Spalte<Beleg>("Status", Spaltentyp.Text, b => b.Status.ToString()),
            new Spalte<Beleg>("Kundennummer", Spaltentyp.Text, b => b.KundeKundennummer),
            new Spalte<Beleg>("Debitorennummer", Spaltentyp.Ganzzahl, b => b.KundeDebitorennummer),
            new Spalte<Beleg>("Empfaenger", Spaltentyp.Text, b => b.EmpfaengerFirma ?? b.EmpfaengerName),
            new Spalte<Beleg>("Waehrung", Spaltentyp.Text, b => b.Waehrung),
            new Spalte<Beleg>("Netto", Spaltentyp.Zahl, b => b.SummeNetto),
            new Spalte<Beleg>("Steuer", Spaltentyp.Zahl, b => b.SummeSteuer),
            new Spalte<Beleg>("Brutto", Spaltentyp.Zahl, b => b.SummeBrutto),
            new Spalte<Beleg>("Vorauszahlung", Spaltentyp.Zahl, b => b.Vorauszahlung),
            new Spalte<Beleg>("Zahlbetrag", Spaltentyp.Zahl, b => b.Zahlbetrag),
            new Spalte<Beleg>("Faellig", Spaltentyp.Datum, b => b.Faelligkeit),
            new Spalte<Beleg>("Bezug_BelegId", Spaltentyp.Ganzzahl, b => b.BezugBelegId,
                "Belege"),
            new Spalte<Beleg>("Storniert_durch_BelegId", Spaltentyp.Ganzzahl, b => b.StorniertDurchBelegId,
                "Belege"),
            new Spalte<Beleg>("Festgeschrieben_am", Spaltentyp.Text,
                b => b.FestgeschriebenAm?.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
            new Spalte<Beleg>("Festgeschrieben_von", Spaltentyp.Text, b => b.FestgeschriebenVon),
            new Spalte<Beleg>("Musterbeleg", Spaltentyp.Text, b => b.IstMuster ? "ja" : "nein"),
            new Spalte<Beleg>("Archiv_PDF", Spaltentyp.Text, b => b.ArchivPdfPfad),
            new Spalte<Beleg>("Archiv_XML", Spaltentyp.Text, b => b.ArchivXmlPfad),
            new Spalte<Beleg>("Pruefsumme_SHA256", Spaltentyp.Text, b => b.ArchivHash));

        // Positions refer back to their document through BelegId. Reihenfolge is exported as the
        // position number.
        Tabelle("positionen.csv", "Positionen", "Positionen der Belege", positionen,
            new Spalte<Belegposition>("PositionId", Spaltentyp.Ganzzahl, p => p.Id),
            new Spalte<Belegposition>("BelegId", Spaltentyp.Ganzzahl, p => p.BelegId,
                "Belege"),
            new Spalte<Belegposition>("Pos", Spaltentyp.Ganzzahl, p => p.Reihenfolge),
            new Spalte<Belegposition>("Art", Spaltentyp.Text, p => p.Art.ToString()),
            new Spalte<Belegposition>("Artikelnummer", Spaltentyp.Text, p => p.Artikelnummer),
            new Spalte<Belegposition>("Bezeichnung", Spaltentyp.Text, p => p.Bezeichnung),
            new Spalte<Belegposition>("Menge", Spaltentyp.Zahl, p => p.Menge),
            new Spalte<Belegposition>("Einheit", Spaltentyp.Text, p => p.Einheit),
            new Spalte<Belegposition>("Einzelpreis_netto", Spaltentyp.Zahl, p => p.EinzelpreisNetto),
            new Spalte<Belegposition>("Rabatt_Prozent", Spaltentyp.Zahl, p => p.RabattProzent),
            new Spalte<Belegposition>("Rabatt_Betrag", Spaltentyp.Zahl, p => p.RabattBetrag),
            new Spalte<Belegposition>("Steuersatz", Spaltentyp.Zahl, p => p.SteuerProzent),
            new Spalte<Belegposition>("Steuerkategorie", Spaltentyp.Text, p => p.SteuerKategorie.ToString()),
            new Spalte<Belegposition>("Erloeskonto", Spaltentyp.Ganzzahl, p => p.Erloeskonto),
            new Spalte<Belegposition>("BU_Schluessel", Spaltentyp.Ganzzahl, p => p.BuSchluessel),
            new Spalte<Belegposition>("Kostenstelle", Spaltentyp.Text, p => p.Kostenstelle));

        // Payment reversals point to the reversed row through Storno_von_ZahlungId. No foreign key
        // is declared for that column.
        Tabelle("zahlungen.csv", "Zahlungen", "Zahlungseingänge, Einbehalte, Ausbuchungen und Stornobuchungen", zahlungen,
            new Spalte<Zahlung>("ZahlungId", Spaltentyp.Ganzzahl, z => z.Id),
            new Spalte<Zahlung>("BelegId", Spaltentyp.Ganzzahl, z => z.BelegId,
                "Belege"),
            new Spalte<Zahlung>("Datum", Spaltentyp.Datum, z => z.Datum),
            new Spalte<Zahlung>("Art", Spaltentyp.Text, z => z.Art.ToString()),
            new Spalte<Zahlung>("Betrag", Spaltentyp.Zahl, z => z.Betrag),
            new Spalte<Zahlung>("Skonto", Spaltentyp.Zahl, z => z.Skonto),
            new Spalte<Zahlung>("Faellig_am", Spaltentyp.Datum, z => z.FaelligAm),
            new Spalte<Zahlung>("Storno_von_ZahlungId", Spaltentyp.Ganzzahl, z => z.StornoVonId),
            new Spalte<Zahlung>("Storniert", Spaltentyp.Text, z => z.Storniert ? "ja" : "nein"),
            new Spalte<Zahlung>("Bemerkung", Spaltentyp.Text, z => z.Bemerkung));

        // Failed sends are exported as well, marked "nein" with their error message.
        Tabelle("versand.csv", "Versand", "Versandprotokoll (E-Mail)", versand,
            new Spalte<Versandprotokoll>("VersandId", Spaltentyp.Ganzzahl, v => v.Id),
            new Spalte<Versandprotokoll>("BelegId", Spaltentyp.Ganzzahl, v => v.BelegId,
                "Belege"),
            new Spalte<Versandprotokoll>("Zeitpunkt", Spaltentyp.Text,
                v => v.Zeitpunkt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
            new Spalte<Versandprotokoll>("Benutzer", Spaltentyp.Text, v => v.Benutzer),
            new Spalte<Versandprotokoll>("An", Spaltentyp.Text, v => v.An),
            new Spalte<Versandprotokoll>("Cc", Spaltentyp.Text, v => v.Cc),
            new Spalte<Versandprotokoll>("Bcc", Spaltentyp.Text, v => v.Bcc),
            new Spalte<Versandprotokoll>("Betreff", Spaltentyp.Text, v => v.Betreff),
            new Spalte<Versandprotokoll>("Anhaenge", Spaltentyp.Text, v => v.Anhaenge),
            new Spalte<Versandprotokoll>("Erfolgreich", Spaltentyp.Text, v => v.Erfolgreich ? "ja" : "nein"),
            new Spalte<Versandprotokoll>("Fehlermeldung", Spaltentyp.Text, v => v.Fehlermeldung));

        // This table holds the current master data, so addresses may differ from those stored on
        // the documents.
        Tabelle("kunden.csv", "Kunden", "Kunden der exportierten Belege (aktueller Stand; die Belege enthalten die Anschrift zum Belegzeitpunkt)", kunden,
            new Spalte<Kunde>("KundeId", Spaltentyp.Ganzzahl, k => k.Id),
            new Spalte<Kunde>("Kundennummer", Spaltentyp.Text, k => k.Kundennummer),
            new Spalte<Kunde>("Debitorennummer", Spaltentyp.Ganzzahl, k => k.Debitorennummer),
            new Spalte<Kunde>("Firmenname", Spaltentyp.Text, k => k.Firmenname),
            new Spalte<Kunde>("Vorname", Spaltentyp.Text, k => k.Vorname),
            new Spalte<Kunde>("Nachname", Spaltentyp.Text, k => k.Nachname),
            new Spalte<Kunde>("Strasse", Spaltentyp.Text, k => k.Strasse),
            new Spalte<Kunde>("PLZ", Spaltentyp.Text, k => k.Plz),
            new Spalte<Kunde>("Ort", Spaltentyp.Text, k => k.Ort),
            new Spalte<Kunde>("Land", Spaltentyp.Text, k => k.Land),
            new Spalte<Kunde>("UStIdNr", Spaltentyp.Text, k => k.UStIdNr),
            new Spalte<Kunde>("Steuernummer", Spaltentyp.Text, k => k.Steuernummer));

        // Entries cover the whole program within the period, not just the exported documents.
        Tabelle("protokoll.csv", "Aenderungsprotokoll", "Änderungsprotokoll des Programms im Zeitraum", protokoll,
            new Spalte<Protokolleintrag>("ProtokollId", Spaltentyp.Ganzzahl, p => p.Id),
            new Spalte<Protokolleintrag>("Zeitpunkt", Spaltentyp.Text,
                p => p.Zeitpunkt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
            new Spalte<Protokolleintrag>("Benutzer", Spaltentyp.Text, p => p.Benutzer),
            new Spalte<Protokolleintrag>("Objekt", Spaltentyp.Text, p => p.Entitaet),
            new Spalte<Protokolleintrag>("ObjektId", Spaltentyp.Ganzzahl, p => p.EntitaetId),
            new Spalte<Protokolleintrag>("Aktion", Spaltentyp.Text, p => p.Aktion.ToString()),
            new Spalte<Protokolleintrag>("Details", Spaltentyp.Text, p => p.Details));

        // Beschreibungsdatei index.xml (GDPdU).
        var index = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XDocumentType("DataSet", null, "gdpdu-01-09-2004.dtd", null),
            new XElement("DataSet",
                new XElement("Version", "1.0"),
                new XElement("DataSupplier",
                    new XElement("Name", firma.Name),
                    new XElement("Location", $"{firma.Strasse}, {firma.Plz} {firma.Ort}"),
                    new XElement("Comment", $"RenveRa {Netz.Rpc.Programmversion}, Export vom {Heute:dd.MM.yyyy} für {von:dd.MM.yyyy}–{bis:dd.MM.yyyy}")),
                new XElement("Media",
                    new XElement("Name", "Datenträger 1"),
                    tabellen.Select(t => t.Eintrag))));

        // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed. The archive is
        // only complete once that using block ends, which is why ToArray is called after it.
        using var ausgabe = new MemoryStream();
        using (var zip = new ZipArchive(ausgabe, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Passing false means no byte order mark, so neither the StreamWriter nor GetBytes
            // writes a BOM in front of any file.
            var utf8 = new UTF8Encoding(false);

            // In Create mode only one entry may be open at a time, so each entry stream is
            // disposed before the next CreateEntry.
            await using (var ds = zip.CreateEntry("index.xml").Open())
            await using (var schreiber = new StreamWriter(ds, utf8))
            {
                // XDocument.ToString leaves out the declaration, so it is prepended by hand with a
                // CRLF.
                await schreiber.WriteAsync(index.Declaration + "\r\n" + index.ToString(SaveOptions.None));
            }

            // Each table's finished CSV text is encoded to UTF-8 and written as one block.
            foreach (var tabelle in tabellen)
            {
                await using var ds = zip.CreateEntry(tabelle.Datei).Open();
                await ds.WriteAsync(utf8.GetBytes(tabelle.Inhalt), ct);
            }

            // The readme is built from the company name, the range, the document count and the
            // archive flag.
            await using (var ds = zip.CreateEntry("LIESMICH.txt").Open())
            {
                await ds.WriteAsync(utf8.GetBytes(
                    Liesmich(firma.Name, von, bis, belege.Count, mitArchiv)), ct);
            }

            // Archived originals are included only on request; without them, the Archiv_PDF and
            // Archiv_XML columns still list the paths.
            if (mitArchiv)
            {
                var wurzel = await Festschreibung.ArchivwurzelAsync(db, ct);
                // Null paths are dropped by OfType<string>, so a document without an archived PDF
                // or XML adds nothing here.
                foreach (var relativ in belege
                    .SelectMany(b => new[] { b.ArchivPdfPfad, b.ArchivXmlPfad })
                    .OfType<string>())
                {
                    var pfad = Path.Combine(wurzel, relativ);
                    // A file that is missing on disk is skipped without error, so the archive can
                    // have fewer originals than the paths listed in belege.csv.
                    if (File.Exists(pfad))
                    {
                        // ZIP entry names use forward slashes. For example, "Rechnungen\R1.pdf"
                        // becomes "Archiv/Rechnungen/R1.pdf".
                        zip.CreateEntryFromFile(pfad,
                            "Archiv/" + relativ.Replace('\\', '/'), CompressionLevel.Optimal);
                    }
                }
            }
        }

        // The log entry is written only after the archive has been fully built, so an exception
        // earlier in the export leaves no entry. Customer and dispatch counts are not part of the
        // text.
        await _protokoll.SchreibeAsync(
            "Prueferexport", null, Protokollaktion.Prueferexport,
            $"Datenträgerüberlassung {von:dd.MM.yyyy}–{bis:dd.MM.yyyy}: {belege.Count} Belege, " +
            $"{positionen.Count} Positionen, {zahlungen.Count} Zahlungen, {protokoll.Count} Protokolleinträge" +
            (mitArchiv ? ", mit Archivoriginalen" : ""), ct);

        // ToArray copies the whole stream content, and that copy stays valid after the stream is
        // disposed.
        return ausgabe.ToArray();

        // Eine Tabelle füllt ihre CSV-Datei und ihren Eintrag in index.xml.
        void Tabelle<T>(
            string datei, string benennung, string beschreibung,
            IReadOnlyCollection<T> zeilen, params Spalte<T>[] spalten)
        {
            // Fields are separated by semicolons and rows end with CRLF. The first row holds the
            // quoted column names.
            var csv = new StringBuilder();
            csv.Append(string.Join(';', spalten.Select(s => Quote(s.Name)))).Append("\r\n");
            foreach (var z in zeilen)
            {
                // Number columns pass through Convert.ToDecimal with the invariant culture before
                // Betrag. A null value becomes 0, so an empty amount is exported as 0. DateOnly
                // values are written as yyyy-MM-dd. Everything else uses ToString, and null stays
                // null. Wert can be evaluated up to three times per cell, so the selectors should
                // have no side effects.
                csv.Append(string.Join(';', spalten.Select(s => Quote(
                    s.Typ == Spaltentyp.Zahl
                        ? Betrag(Convert.ToDecimal(s.Wert(z), CultureInfo.InvariantCulture))
                        : s.Wert(z) is DateOnly d ? d.ToString("yyyy-MM-dd")
                        : s.Wert(z)?.ToString())))).Append("\r\n");
            }

            // Every table gets the export range as its validity range. Each column is listed with
            // its enum type name. For columns with a Bezug, a ForeignKey element is added. For the
            // others the conditional yields null, which LINQ to XML ignores.
            var eintrag = new XElement("Table",
                new XElement("Name", benennung),
                new XElement("Description", beschreibung),
                new XElement("URL", datei),
                new XElement("Validity",
                    new XElement("Range",
                        new XElement("From", von.ToString("yyyy-MM-dd")),
                        new XElement("To", bis.ToString("yyyy-MM-dd")))),
                new XElement("Structure",
                    new XElement("KeyType", "NOCHECK"),
                    new XElement("VariableLength",
                        spalten.Select(s => new XElement("VariablePrimaryKey",
                            new XElement("Name", s.Name),
                            new XElement("Description", s.Name),
                            new XElement("Type", s.Typ.ToString()),
                            s.Bezug is { } bezug ? new XElement("ForeignKey",
                                new XElement("Name", s.Name + "FK"),
                                new XElement("Description", $"von {bezug}"),
                                new XElement("References", bezug)) : null)))),
                new XElement("VariableColumn",
                    spalten.Select(s => new XElement("Name", s.Name))));
            // The entry is appended to the shared list, and the index and ZIP later consume the
            // list in this order.
            tabellen.Add((datei, benennung, beschreibung, csv.ToString(), eintrag));
        }
    }
}
