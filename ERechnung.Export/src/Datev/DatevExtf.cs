/*
 * Builds DATEV EXTF CSV exports as windows-1252 bytes with CRLF line ends: a posting batch from
 * export documents, and a debtor master-data file from customers. Both outputs start with the same
 * kind of header line from Kopfzeile, then a row of column names, then one semicolon-joined row
 * per record, with unset cells left empty. Buchungsstapel does not validate its input, so Pruefe
 * is meant to collect the blocking errors first. WirtschaftsjahrBeginn supplies the fiscal-year
 * start that both Pruefe and the header use.
 */
using System.Globalization;
using System.Text;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Export;
using ERechnung.Core.Model;

namespace ERechnung.Export.Datev;

/// <summary>DATEV-Buchungsstapel (Format „Buchungsstapel", Version 13) und Debitorenstammdaten
/// (Version 5, Kategorie 16) als EXTF-CSV. ISO-8859-1/CP1252, Windows-Zeilenende, 125 Spalten.</summary>
public static class DatevExtf
{
    /// <summary>
    /// Used only by Zahl, giving a comma decimal separator and no grouping, so 1234.5 becomes
    /// "1234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Die 125 Spalten des Buchungsstapels, exakt in der DATEV-Reihenfolge.</summary>
    public static readonly string[] Buchungsspalten =
    [
        "Umsatz (ohne Soll/Haben-Kz)", "Soll/Haben-Kennzeichen", "WKZ Umsatz", "Kurs", "Basis-Umsatz",
        "WKZ Basis-Umsatz", "Konto", "Gegenkonto (ohne BU-Schlüssel)", "BU-Schlüssel", "Belegdatum",
        "Belegfeld 1", "Belegfeld 2", "Skonto", "Buchungstext", "Postensperre", "Diverse Adressnummer",
        "Geschäftspartnerbank", "Sachverhalt", "Zinssperre", "Beleglink",
        .. Enumerable.Range(1, 8).SelectMany(i => new[] { $"Beleginfo - Art {i}", $"Beleginfo - Inhalt {i}" }),
        "KOST1 - Kostenstelle", "KOST2 - Kostenstelle", "Kost-Menge", "EU-Land u. UStID (Bestimmung)",
        "EU-Steuersatz (Bestimmung)", "Abw. Versteuerungsart", "Sachverhalt L+L", "Funktionsergänzung L+L",
        "BU 49 Hauptfunktionstyp", "BU 49 Hauptfunktionsnummer", "BU 49 Funktionsergänzung",
        .. Enumerable.Range(1, 20).SelectMany(i => new[] { $"Zusatzinformation - Art {i}", $"Zusatzinformation- Inhalt {i}" }),
        "Stück", "Gewicht", "Zahlweise", "Forderungsart", "Veranlagungsjahr", "Zugeordnete Fälligkeit",
        "Skontotyp", "Auftragsnummer", "Buchungstyp", "USt-Schlüssel (Anzahlungen)", "EU-Mitgliedstaat (Anzahlungen)",
        "Sachverhalt L+L (Anzahlungen)", "EU-Steuersatz (Anzahlungen)", "Erlöskonto (Anzahlungen)", "Herkunft-Kz", "Buchungs GUID",
        "KOST-Datum", "SEPA-Mandatsreferenz", "Skontosperre", "Gesellschaftername", "Beteiligtennummer",
        "Identifikationsnummer", "Zeichnernummer", "Postensperre bis", "Bezeichnung SoBil-Sachverhalt",
        "Kennzeichen SoBil-Buchung", "Festschreibung", "Leistungsdatum", "Datum Zuord. Steuerperiode", "Fälligkeit",
        "Generalumkehr", "Steuersatz", "Land", "Abrechnungsreferenz", "BVV-Position",
        "EU-Mitgliedstaat u. UStID (Ursprung)", "EU-Steuersatz (Ursprung)", "Abw. Skontokonto"
    ];

    /// <summary>Die 47 Spalten der Debitorenstammdaten, Format „Debitoren/Kreditoren" Version 5.</summary>
    public static readonly string[] Debitorenspalten =
    [
        "Konto", "Name (Adressatentyp Unternehmen)", "Unternehmensgegenstand", "Name (Adressatentyp natürl. Person)",
        "Vorname (Adressatentyp natürl. Person)", "Name (Adressatentyp keine Angabe)", "Adressatentyp", "Kurzbezeichnung",
        "EU-Land", "EU-UStID", "Anrede", "Titel/Akad. Grad", "Adelstitel", "Namensvorsatz", "Adressart", "Straße",
        "Postfach", "Postleitzahl", "Ort", "Land", "Versandzusatz", "Adresszusatz", "Abweichende Anrede",
        "Abw. Zustellbezeichnung 1", "Abw. Zustellbezeichnung 2", "Kennz. Korrespondenzadresse", "Adresse Gültig von",
        "Adresse Gültig bis", "Telefon", "Bemerkung (Telefon)", "Telefon GL", "Bemerkung (Telefon GL)", "E-Mail",
        "Bemerkung (E-Mail)", "Internet", "Bemerkung (Internet)", "Fax", "Bemerkung (Fax)", "Sonstige",
        "Bemerkung (Sonstige)", "Bankleitzahl 1", "Bankbezeichnung 1", "Bank-Kontonummer 1", "Länderkennzeichen 1",
        "IBAN-Nr. 1", "Leerfeld", "SWIFT-Code 1"
    ];

    /// <summary>
    /// Matched against the recipient country in Buchungsstapel to decide whether EU destination
    /// fields are filled; "DE" is not in the list.
    /// </summary>
    private static readonly string[] EuLaender =
        ["AT", "BE", "BG", "CY", "CZ", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU", "IE", "IT", "LT", "LU", "LV",
         "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK", "XI"];

    /// <summary>
    /// The static constructor runs before any member is used; without the code-pages provider,
    /// Encoding.GetEncoding("windows-1252") throws on .NET Core.
    /// </summary>
    static DatevExtf() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Zeichenkodierung der EXTF-Datei: ISO-8859-1/Windows-1252 (Pflicht laut Format).</summary>
    public static Encoding Kodierung => Encoding.GetEncoding("windows-1252");

    /// <summary>DATEV-Textfeld in Anführungszeichen; leere Werte bleiben ein leeres Feld.</summary>
    private static string T(string s, int max = int.MaxValue)
    {
        // Null and "" give an unquoted empty field; whitespace-only input is not caught here and
        // comes out as a quoted empty string "\"\"" after trimming.
        if (string.IsNullOrEmpty(s))
            return "";
        // Line breaks become spaces because each record has to stay on a single CRLF-terminated
        // line.
        var t = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // The cut happens before quotes are doubled, so max counts text characters, not output
        // length; trailing spaces left by the cut are trimmed, so the result can be shorter than
        // max.
        if (t.Length > max)
            t = t[..max].TrimEnd();
        return "\"" + t.Replace("\"", "\"\"") + "\"";
    }

    private static string Zahl(decimal d) => d.ToString("0.00", De);

    /// <summary>ERROR-Prüfungen: Pflichtangaben, von denen DATEV den Import technisch abhängig macht.</summary>
    public static List<string> Pruefe(ExtfKopf k, IReadOnlyList<Exportbeleg> belege)
    {
        // Problems are collected as messages instead of being thrown, so the caller sees all of
        // them at once.
        var fehler = new List<string>();
        var firma = k.Firma;
        if (firma.DatevBeraternummer is null or < 1001 or > 9_999_999)
            fehler.Add("Beraternummer fehlt oder ungültig (1001–9999999, Firmendaten).");
        if (firma.DatevMandantennummer is null or < 1 or > 99999)
            fehler.Add("Mandantennummer fehlt oder ungültig (1–99999, Firmendaten).");
        // The fiscal year is taken from Von; with a start month of 7 and Von in March, the year
        // began in July of the previous year, so Bis must fall before July of Von's year.
        var wjStart = WirtschaftsjahrBeginn(firma, k.Von);
        if (k.Bis >= wjStart.AddYears(1))
            fehler.Add($"Der Zeitraum muss in einem Wirtschaftsjahr liegen (ab {wjStart:dd.MM.yyyy}).");
        foreach (var eb in belege)
        {
            // Errors already attached to the document get its number as a prefix so the messages
            // can be told apart.
            fehler.AddRange(eb.Fehler.Select(x => eb.Beleg.Nummer + ": " + x));
            if (eb.Beleg.KundeDebitorennummer is null)
                fehler.Add(eb.Beleg.Nummer + ": Debitorennummer fehlt.");
            if (eb.Zeilen.Any(z => z.Konto is null))
                fehler.Add(eb.Beleg.Nummer + ": Erlöskonto fehlt (Steuersatz/Position).");
            if (!DatevXmlOnline.IstGueltigeRechnungsnummer(eb.Beleg.Nummer))
                fehler.Add(eb.Beleg.Nummer + ": Belegnummer für DATEV ungültig.");
        }
        // Distinct drops repeated messages, for example when two documents share a number and have
        // the same problem.
        return fehler.Distinct().ToList();
    }

    /// <summary>Beginn des Wirtschaftsjahres, das <paramref name="datum"/> enthält.</summary>
    public static DateOnly WirtschaftsjahrBeginn(Firma f, DateOnly datum)
    {
        // Clamp keeps invalid settings usable: 0 becomes January and 13 becomes December.
        var monat = Math.Clamp(f.WirtschaftsjahrBeginnMonat, 1, 12);
        var beginn = new DateOnly(datum.Year, monat, 1);
        // If the start in the date's own year lies after the date, the fiscal year began a year
        // earlier: with start month 7, a March date gives July of the previous year, and an August
        // date gives July of the same year.
        return beginn > datum ? beginn.AddYears(-1) : beginn;
    }

    /// <summary>
    /// A field's position in the array is its position in the header; with mitZeitraum false
    /// (master data), the period, batch name, dictation code and batch flags stay empty.
    /// </summary>
    private static string Kopfzeile(ExtfKopf k, int kategorie, string formatname, int formatversion, bool mitZeitraum)
    {
        var f = k.Firma;
        var e = k.Einstellungen;
        // Uses the same Von-based fiscal-year start as Pruefe, so a batch that passed the check
        // reports a matching year.
        var wjStart = WirtschaftsjahrBeginn(f, k.Von);
        var felder = new[]
        {
            "\"EXTF\"", "700", kategorie.ToString(CultureInfo.InvariantCulture), T(formatname),
            formatversion.ToString(CultureInfo.InvariantCulture),
            k.Erzeugt.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture),
            "", T("RE"), T(k.Benutzer, 25), "",
            f.DatevBeraternummer?.ToString(CultureInfo.InvariantCulture) ?? "",
            f.DatevMandantennummer?.ToString(CultureInfo.InvariantCulture) ?? "",
            wjStart.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            f.Sachkontenlaenge.ToString(CultureInfo.InvariantCulture),
            mitZeitraum ? k.Von.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "",
            mitZeitraum ? k.Bis.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "",
            mitZeitraum ? T(e.Stapelbezeichnung, 30) : "",
            mitZeitraum ? T(e.Diktatkuerzel, 2) : "",
            mitZeitraum ? "1" : "", // Buchungstyp Finanzbuchführung
            mitZeitraum ? "0" : "",
            mitZeitraum ? e.StapelFestschreiben ? "1" : "0" : "",
            mitZeitraum ? T("EUR") : "",
            "", "", "", "",
            T(f.Kontenrahmen == Kontenrahmen.SKR04 ? "04" : "03"),
            "", "", "", ""
        };
        return string.Join(';', felder);
    }

    /// <summary>EXTF-Buchungsstapel als Kodierungsbytes (ISO-8859-1/CP1252, CRLF).</summary>
    public static byte[] Buchungsstapel(ExtfKopf k, IReadOnlyList<Exportbeleg> belege)
    {
        var sb = new StringBuilder();
        sb.Append(Kopfzeile(k, 21, "Buchungsstapel", 13, true)).Append("\r\n");
        sb.Append(string.Join(';', Buchungsspalten)).Append("\r\n");
        // Maps each column name to its position; Setze looks names up here, so a misspelled name
        // throws KeyNotFoundException, and duplicate names in Buchungsspalten would already throw
        // here.
        var index = Buchungsspalten.Select((n, i) => (n, i)).ToDictionary(x => x.n, x => x.i);
        foreach (var eb in belege)
        {
            var bg = eb.Beleg;
            // The computed totals are used only for their due date, as a fallback.
            var summen = Belegrechner.Berechne(bg, bg.Vorauszahlung);
            // An explicit due date on the document wins over the computed one.
            var faellig = bg.Faelligkeit ?? summen.Faelligkeit;
            foreach (var z in eb.Zeilen)
            {
                // A fresh array per line; cells that are never set stay null and are written as
                // empty fields.
                var satz = new string[Buchungsspalten.Length];
                void Setze(string spalte, string wert) => satz[index[spalte]] = wert;
                // The amount is written unsigned and the sign goes into the debit/credit flag:
                // -119 gives "119,00" with "H", and zero also gives "H".
                Setze("Umsatz (ohne Soll/Haben-Kz)", Zahl(Math.Abs(z.Betrag)));
                Setze("Soll/Haben-Kennzeichen", T(z.Betrag > 0 ? "S" : "H"));
                Setze("WKZ Umsatz", T(bg.Waehrung));
                // The debtor number is the account and the revenue account is the contra account;
                // a missing value leaves the cell empty, which Pruefe reports.
                Setze("Konto", bg.KundeDebitorennummer?.ToString(CultureInfo.InvariantCulture) ?? "");
                Setze("Gegenkonto (ohne BU-Schlüssel)", z.Konto?.ToString(CultureInfo.InvariantCulture) ?? "");
                Setze("BU-Schlüssel", z.BuSchluessel is { } bu ? T(bu.ToString(CultureInfo.InvariantCulture)) : "");
                // Only day and month are written; no year goes into this field.
                Setze("Belegdatum", bg.Datum.ToString("ddMM", CultureInfo.InvariantCulture));
                Setze("Belegfeld 1", T(bg.Nummer, Core.Nummern.Nummernformat.MaxLaenge));
                // The due date goes into Belegfeld 2 as ddMMyy, and only on debit lines.
                if (faellig is { } fd && z.Betrag > 0)
                    Setze("Belegfeld 2", T(fd.ToString("ddMMyy", CultureInfo.InvariantCulture), 12));
                Setze("Buchungstext", T(string.IsNullOrWhiteSpace(z.Text) ? eb.Kundenname : z.Text, 60));
                if (!string.IsNullOrWhiteSpace(z.Kostenstelle))
                    Setze("KOST1 - Kostenstelle", T(z.Kostenstelle, 36));
                // EU-Bestimmungsland für innergemeinschaftliche Leistungen / EU-Lieferungen
                if (z.Kategorie == Steuerkategorie.K && !string.IsNullOrWhiteSpace(bg.EmpfaengerUStIdNr))
                    Setze("EU-Land u. UStID (Bestimmung)", T(bg.EmpfaengerUStIdNr.Replace(" ", ""), 15));
                // Lines with tax country other than DE, category S and an EU recipient country get
                // that country and its rate instead of a VAT ID.
                if (z.SteuerLand != "DE" && EuLaender.Contains(bg.EmpfaengerLand) && z.Kategorie == Steuerkategorie.S)
                {
                    Setze("EU-Land u. UStID (Bestimmung)", T(bg.EmpfaengerLand, 15));
                    Setze("EU-Steuersatz (Bestimmung)", Zahl(z.SteuerProzent));
                }
                if (!string.IsNullOrWhiteSpace(bg.Auftragsnummer))
                    Setze("Auftragsnummer", T(bg.Auftragsnummer, 30));
                // Buchungs GUID: aus der Export-GUID des Belegs deterministisch je Zeile, damit ein
                // erneuter Export dieselben Werte liefert.
                Setze("Buchungs GUID", T(DeterministischeGuid(bg.ExportGuid, z, eb.Zeilen).ToString(), 36));
                if (eb.Leistungsdatum is { } ld)
                    Setze("Leistungsdatum", ld.ToString("ddMMyyyy", CultureInfo.InvariantCulture));
                if (faellig is { } fd2 && z.Betrag > 0)
                    Setze("Fälligkeit", fd2.ToString("ddMMyyyy", CultureInfo.InvariantCulture));
                // Null cells become empty strings so the line always has one field per column.
                sb.Append(string.Join(';', satz.Select(x => x ?? ""))).Append("\r\n");
            }
        }
        // Characters that windows-1252 cannot represent are replaced by the encoder's fallback
        // character.
        return Kodierung.GetBytes(sb.ToString());
    }

    /// <summary>
    /// The line's position is found by reference identity, so lines with equal values still get
    /// different indices; a line not found in the list gets the list's count.
    /// </summary>
    private static Guid DeterministischeGuid(Guid beleg, Buchungszeile z, IReadOnlyList<Buchungszeile> alle)
    {
        var index = 0;
        foreach (var x in alle)
        {
            if (ReferenceEquals(x, z))
                break;
            index++;
        }
        // Index 0 leaves the document's ExportGuid unchanged; index 300 (0x012C) XORs byte 15 with
        // 0x2C and byte 14 with 0x01; indices from 65536 upward repeat earlier values.
        var bytes = beleg.ToByteArray();
        // Letzte beiden Bytes mit dem Zeilenindex kombinieren.
        bytes[15] ^= (byte)index;
        bytes[14] ^= (byte)(index >> 8);
        return new Guid(bytes);
    }

    /// <summary>EXTF-Debitorenstammdaten als Kodierungsbytes (ISO-8859-1/CP1252, CRLF).</summary>
    public static byte[] Debitoren(ExtfKopf k, IReadOnlyList<Kunde> kunden)
    {
        var sb = new StringBuilder();
        // Category 16, version 5, with no period or batch fields in the header.
        sb.Append(Kopfzeile(k, 16, "Debitoren/Kreditoren", 5, false)).Append("\r\n");
        sb.Append(string.Join(';', Debitorenspalten)).Append("\r\n");
        // Customers without a debtor number are skipped; the rest are written in ascending
        // debtor-number order.
        foreach (var kunde in kunden.Where(x => x.Debitorennummer != null).OrderBy(x => x.Debitorennummer))
        {
            var cells = new string[Debitorenspalten.Length];
            // A non-blank company name selects the company name column and type 2; otherwise
            // surname and first name go into the natural-person columns with type 1.
            var istFirma = !string.IsNullOrWhiteSpace(kunde.Firmenname);
            cells[0] = kunde.Debitorennummer!.Value.ToString(CultureInfo.InvariantCulture);
            if (istFirma)
                cells[1] = T(kunde.Firmenname!, 50);
            else
            {
                cells[3] = T(kunde.Nachname!, 30);
                cells[4] = T(kunde.Vorname ?? "", 30);
            }
            cells[6] = istFirma ? "2" : "1"; // 1 = natürliche Person, 2 = Unternehmen
            cells[7] = T(kunde.Anzeigename, 15);
            // Spaces are removed and the ID is upper-cased after the length check, then split into
            // a country prefix and the rest: "de 123456789" gives "DE" and "123456789".
            if (!string.IsNullOrWhiteSpace(kunde.UStIdNr) && kunde.UStIdNr.Length > 2)
            {
                var id = kunde.UStIdNr.Replace(" ", "").ToUpperInvariant();
                cells[8] = T(id[..2]);
                cells[9] = T(id[2..], 13);
            }
            cells[10] = T(kunde.Anrede ?? "", 30);
            cells[14] = T("STR"); // Adressart: Straße
            cells[15] = T(kunde.Strasse ?? "", 36);
            cells[17] = T(kunde.Plz ?? "", 10);
            cells[18] = T(kunde.Ort ?? "", 30);
            // Germany is left empty; any other country is written as at most two characters.
            cells[19] = kunde.Land == "DE" ? "" : T(kunde.Land, 2);
            cells[21] = T(kunde.Adresszusatz ?? "", 36);
            cells[28] = T(kunde.Telefon ?? "", 60);
            // Only the first of several comma-separated addresses is exported.
            cells[32] = T(kunde.Email?.Split(',').First() ?? "", 60);
            if (!string.IsNullOrWhiteSpace(kunde.Iban))
            {
                var iban = kunde.Iban.Replace(" ", "").ToUpperInvariant();
                // The country code comes from the first two IBAN characters; column 45 is the
                // empty "Leerfeld" between the IBAN and the BIC.
                cells[43] = T(iban[..2]);
                cells[44] = T(iban, 34);
                cells[46] = T(kunde.Bic ?? "", 11);
            }
            sb.Append(string.Join(';', cells.Select(x => x ?? ""))).Append("\r\n");
        }
        return Kodierung.GetBytes(sb.ToString());
    }
}
