/*
 * Packs invoices into DATEV online ZIP archives, one for each document month. Erzeuge first checks
 * every number and the uniqueness of the file names derived from it, and throws with the whole
 * error list. It then groups the documents by the month of Datum and calls Zip once per group, in
 * ascending month order. Zip writes each document's ledger file and images, then document.xml
 * describing them all. Dateinamen is used by the check, by Zip and by the result, so the file
 * names always agree.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;

namespace ERechnung.Export.Datev;

/// <summary>DATEV XML-Schnittstelle online (Belegtransfer, Unternehmen online, Simba): je Belegmonat eine ZIP-Datei
/// mit der Steuerdatei document.xml, je Beleg einer Belegsatzdatei (Rechnungsausgangsbuch) und seinen Belegbildern.</summary>
public static class DatevXmlOnline
{
    private static readonly XNamespace Dokument = "http://xml.datev.de/bedi/tps/document/v06.0";
    private static readonly XNamespace Belegsatz = "http://xml.datev.de/bedi/tps/ledger/v060";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// DATEV accepts only 1–36 letters, digits and - / + &amp; % $ * as invoice number; an empty
    /// number is never valid.
    /// </summary>
    public static bool IstGueltigeRechnungsnummer(string? nummer) =>
        !string.IsNullOrEmpty(nummer) && Nummernformat.IstDatevKonform(nummer);

    /// <summary>Dateinamen eines Belegs im ZIP: <c>Stamm</c> aus der Belegnummer (wie die Belegkopie der
    /// Buchungsliste), <c>Datei</c> die Belegsatzdatei.</summary>
    public static (string Stamm, string Datei) Dateinamen(Exportbeleg e)
    {
        // '/' is allowed in DATEV numbers but not in file names, so "RE/17" gives "RE_17.xml".
        var stamm = Buchungsliste.Sicher(e.Beleg.Nummer ?? "");
        // The duplicate check in Erzeuge groups by Datei, so two numbers that Sicher maps to the
        // same stem are reported as duplicates.
        return (stamm, stamm + ".xml");
    }

    /// <summary>
    /// Baut die ZIP-Dateien; bei mehreren Belegmonaten je Monat eine (<c>basisname_JJJJMM.zip</c>), sonst
    /// <c>basisname.zip</c>.
    /// </summary>
    /// <exception cref="DatevExportException">Belegnummern, die DATEV ablehnt oder die doppelt vorkommen.</exception>
    public static IEnumerable<XmlExportdatei> Erzeuge(IReadOnlyList<XmlBeleg> belege, Firma firma,
        Exporteinstellungen einstellungen, string programm, DateTime erzeugt, string basisname)
    {
        // All numbers are checked before anything is built, so every faulty document is reported at
        // once.
        var fehler = belege
            .Where(b => !IstGueltigeRechnungsnummer(b.Daten.Beleg.Nummer))
            .Select(b => $"{b.Daten.Beleg.Nummer}: Belegnummer für DATEV ungültig.")
            .Concat(belege.GroupBy(b => Dateinamen(b.Daten).Datei).Where(g => g.Count() > 1)
                .Select(g => $"{g.First().Daten.Beleg.Nummer}: Belegnummer kommt mehrfach vor."))
            .ToList();
        // The exception is thrown before any ZIP is built. A number can be both invalid and a
        // duplicate, and then both messages appear.
        if (fehler.Count > 0)
            throw new DatevExportException(fehler);

        // The key is the first day of the month, so every date in one month lands in the same
        // group.
        var monate = belege.GroupBy(b => new DateOnly(b.Daten.Beleg.Datum.Year, b.Daten.Beleg.Datum.Month, 1))
            .OrderBy(g => g.Key).ToList();
        // ToList forces all archives to be built now instead of lazily on enumeration. An empty
        // input gives no group and so an empty result.
        return monate.Select(m => Zip(m.ToList(), m.Key,
                monate.Count == 1 ? basisname + ".zip" : $"{basisname}_{m.Key:yyyyMM}.zip",
                firma, einstellungen, programm, erzeugt))
            .ToList();
    }

    /// <summary>
    /// Builds one month's archive entirely in memory. Each document's ledger entry comes before its
    /// images, and document.xml comes after all of them.
    /// </summary>
    private static XmlExportdatei Zip(IReadOnlyList<XmlBeleg> belege, DateOnly monat, string name, Firma firma,
        Exporteinstellungen einstellungen, string programm, DateTime erzeugt)
    {
        var dokumente = new XElement(Dokument + "content");
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive
        // writes its central directory on dispose, so ms.ToArray must come after the using block.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var b in belege)
            {
                var (stamm, datei) = Dateinamen(b.Daten);
                Eintrag(zip, datei, Belegsatzdatei(b.Daten, einstellungen, programm));
                // The document element points to its ledger entry through datafile and carries the
                // month as yyyy-MM.
                var dokument = new XElement(Dokument + "document",
                    new XAttribute("guid", b.Daten.Beleg.ExportGuid),
                    new XElement(Dokument + "description", b.Daten.Beleg.Nummer),
                    new XElement(Dokument + "extension", new XAttribute(Xsi + "type", "accountsReceivableLedger"),
                        new XAttribute("datafile", datei),
                        new XElement(Dokument + "property", new XAttribute("key", "1"), new XAttribute("value", monat.ToString("yyyy-MM", CultureInfo.InvariantCulture))),
                        new XElement(Dokument + "property", new XAttribute("key", "3"), new XAttribute("value", einstellungen.Ordnerbezeichnung))));
                // Every image of a document is named after it, since all of them arrive as "beleg.pdf".
                foreach (var (bildname, bytes) in b.Bilder)
                {
                    // The same prefixed name is used for the entry and for the File extension, so
                    // both refer to the same entry.
                    Eintrag(zip, $"{stamm}_{bildname}", bytes);
                    dokument.Add(new XElement(Dokument + "extension", new XAttribute(Xsi + "type", "File"),
                        new XAttribute("name", $"{stamm}_{bildname}")));
                }
                // Ablagestruktur: Ablage in DATEV DMS unter Belege / Ordnerbezeichnung / Jahr / Monat.
                if (einstellungen.Ablagestruktur)
                    dokument.Add(new XElement(Dokument + "repository",
                        Ebene(1, "Belege"), Ebene(2, einstellungen.Ordnerbezeichnung),
                        Ebene(3, monat.ToString("yyyy", CultureInfo.InvariantCulture)),
                        Ebene(4, monat.ToString("MM", CultureInfo.InvariantCulture))));
                // Documents are listed in content in the order of the input.
                dokumente.Add(dokument);
            }

            // The creation time is written without a time zone.
            var kopf = new XElement(Dokument + "header",
                new XElement(Dokument + "date", erzeugt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement(Dokument + "description", einstellungen.Ordnerbezeichnung));
            // Consultant and client numbers are added only when set, while clientName is always
            // written.
            if (firma.DatevBeraternummer is { } berater)
                kopf.Add(new XElement(Dokument + "consultantNumber", berater));
            if (firma.DatevMandantennummer is { } mandant)
                kopf.Add(new XElement(Dokument + "clientNumber", mandant));
            kopf.Add(new XElement(Dokument + "clientName", firma.Name));
            // document.xml can only be written after the loop, because content holds every
            // document only then.
            Eintrag(zip, "document.xml", Bytes(new XElement(Dokument + "archive",
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute("version", "6.0"),
                new XAttribute("generatingSystem", programm), kopf, dokumente)));
        }

        // The result carries the count, the sum of the invoice totals and the ledger file names in
        // input order.
        return new XmlExportdatei(name, ms.ToArray(), belege.Count, belege.Sum(b => b.Daten.Summe),
            belege.Select(b => Dateinamen(b.Daten).Datei).ToList());
    }

    /// <summary>
    /// One level of the DMS repository path, numbered from 1 by its caller.
    /// </summary>
    private static XElement Ebene(int id, string name) =>
        new(Dokument + "level", new XAttribute("id", id), new XAttribute("name", name));

    /// <summary>Belegsatz eines Belegs: eine Zeile <c>accountsReceivableLedger</c> je Buchungszeile. Ohne
    /// „Kontierung mitliefern“ bleiben Erlöskonto, BU-Schlüssel und Debitorenkonto dem Steuerberater überlassen.</summary>
    private static byte[] Belegsatzdatei(Exportbeleg e, Exporteinstellungen einstellungen, string programm)
    {
        var b = e.Beleg;
        // Without a stored due date, the one computed by Belegrechner is used. If that is also
        // null, dueDate is left out.
        var faellig = b.Faelligkeit ?? Belegrechner.Berechne(b, b.Vorauszahlung).Faelligkeit;
        // consolidatedAmount is the invoice total e.Summe, not a sum of the line amounts below.
        var sammel = new XElement(Belegsatz + "consolidate",
            new XAttribute("consolidatedAmount", Zahl(e.Summe)),
            new XAttribute("consolidatedDate", Datum(b.Datum)),
            new XAttribute("consolidatedInvoiceId", b.Nummer ?? ""),
            new XAttribute("consolidatedCurrencyCode", b.Waehrung));
        foreach (var z in e.Zeilen)
        {
            // Empty values are left out; the order of the elements is the one the DATEV schema asks for.
            var kontierung = einstellungen.KontierungMitliefern;
            // With KontierungMitliefern off, accountNo, buCode and bpAccountNo are null and so
            // dropped by Feld. Blank line texts fall back to the customer name as the booking
            // text.
            sammel.Add(new XElement(Belegsatz + "accountsReceivableLedger",
                Feld("date", Datum(b.Datum)),
                Feld("amount", Zahl(z.Betrag)),
                Feld("accountNo", kontierung ? z.Konto?.ToString(CultureInfo.InvariantCulture) : null),
                Feld("buCode", kontierung ? z.BuSchluessel?.ToString(CultureInfo.InvariantCulture) : null),
                Feld("costCategoryId", Kuerzen(z.Kostenstelle, 36)),
                Feld("tax", Zahl(z.SteuerProzent)),
                Feld("currencyCode", b.Waehrung),
                Feld("invoiceId", b.Nummer),
                Feld("bookingText", Kuerzen(string.IsNullOrWhiteSpace(z.Text) ? e.Kundenname : z.Text, 60)),
                Feld("partyId", b.KundeKundennummer),
                Feld("paidAt", e.BezahltAm is { } bez ? Datum(bez) : null),
                Feld("vatId", b.EmpfaengerUStIdNr?.Replace(" ", "")),
                Feld("paymentOrder", einstellungen.ZahlungsauftragFalse ? "false" : null),
                Feld("dueDate", faellig is { } fd ? Datum(fd) : null),
                Feld("bpAccountNo", kontierung ? b.KundeDebitorennummer?.ToString(CultureInfo.InvariantCulture) : null),
                Feld("deliveryDate", e.Leistungsdatum is { } ld ? Datum(ld) : null),
                Feld("orderId", Kuerzen(b.Auftragsnummer, 30)),
                Feld("customerName", Kuerzen(e.Kundenname, 50)),
                Feld("customerCity", Kuerzen(b.EmpfaengerOrt, 30))));
        }
        // The ledger file has the same generator and serialization as document.xml but a different
        // namespace and root element.
        return Bytes(new XElement(Belegsatz + "LedgerImport",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute("version", "6.0"),
            new XAttribute("generator_info", programm), new XAttribute("generating_system", programm),
            new XAttribute("xml_data", "Kopie nur zur Verbuchung berechtigt nicht zum Vorsteuerabzug"),
            sammel));
    }

    /// <summary>
    /// Returns null for null or whitespace values, and XElement ignores null content, which is how
    /// empty fields vanish. amount and tax always appear, since Zahl never returns an empty string.
    /// </summary>
    private static XElement? Feld(string name, string? wert) =>
        string.IsNullOrWhiteSpace(wert) ? null : new XElement(Belegsatz + name, wert.Trim());

    /// <summary>
    /// Line breaks become spaces before trimming and cutting, and the cut text is trimmed at the
    /// end again. For example, with max 30, a 35-character text whose 30th character is a space
    /// comes back as 29 characters.
    /// </summary>
    private static string? Kuerzen(string? s, int max) =>
        s is null ? null : (s = s.Replace("\r", " ").Replace("\n", " ").Trim()).Length > max ? s[..max].TrimEnd() : s;

    /// <summary>Amounts with a decimal point and two places: 1234.5 becomes "1234.50".</summary>
    private static string Zahl(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// ISO date as yyyy-MM-dd, independent of the current culture.
    /// </summary>
    private static string Datum(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static byte[] Bytes(XElement wurzel)
    {
        using var ms = new MemoryStream();
        // UTF8Encoding(false) writes no byte order mark, while the declaration still states utf-8.
        using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            new XDocument(new XDeclaration("1.0", "utf-8", null), wurzel).Save(w);
        // The writer is disposed above, so all output is flushed before the bytes are copied.
        return ms.ToArray();
    }

    private static void Eintrag(ZipArchive zip, string name, byte[] inhalt)
    {
        // Disposing the entry stream finishes the entry before the next one is created.
        using var s = zip.CreateEntry(name).Open();
        s.Write(inhalt);
    }
}
