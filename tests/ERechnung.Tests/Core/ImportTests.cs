/*
 * Tests the customer master-data import from end to end. Raw CSV bytes go through Csv.Lesen, the
 * columns are mapped automatically onto the customer target, and Stammdatenimport.KundenPruefen
 * checks each row against the existing customers. The result is a per-row action, the row's
 * errors, general messages and the list of customers to take over. Separate tests cover how the
 * CSV reader detects the delimiter, handles quoting, falls back to ANSI and treats guarded formula
 * cells.
 */
using System.Text;
using ERechnung.Core.Import;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Core;

public class ImportTests
{
    /// <summary>
    /// Chains the three import stages so that each test only supplies CSV text and any existing
    /// customers. The column mapping is derived from the header columns alone.
    /// </summary>
    private static Importpruefung<Kunde> Pruefe(string csv, params Kunde[] bestand)
    {
        var datei = Csv.Lesen(Encoding.UTF8.GetBytes(csv));
        return Stammdatenimport.KundenPruefen(datei, Stammdatenimport.AutomatischZuordnen(Importziel.Kunden, datei.Spalten), bestand);
    }

    [Fact]
    public void Kundenimport_ordnet_Spalten_zu_prueft_Zeilen_und_vergibt_Nummern()
    {
        var p = Pruefe("""
            Kundennr;Firma;Straße;PLZ;Ort;E-Mail;IBAN
            10005;Müller GmbH;Hauptstr. 1;1067;Dresden;info@mueller.de;
            ;Beta AG;Weg 2;80331;München;;
            10001;Alt KG;Gasse 1;50667;Köln;;

            ;Gamma;Weg 3;10115;Berlin;kaputt;DE00123
            """, new Kunde { Kundennummer = "10001", Debitorennummer = 10001, Firmenname = "Alt KG", Plz = "50667" });

        Assert.Empty(p.Allgemein);
        Assert.Equal([(2, Importaktion.Neu), (3, Importaktion.Neu), (4, Importaktion.Ueberspringen), (6, Importaktion.Fehler)],
            p.Zeilen.Select(z => (z.Zeile, z.Aktion)));
        // The four-digit postal code is padded with a leading zero to five digits, and the numeric
        // customer number 10005 also becomes the debitor number.
        Assert.Equal(("01067", 10005L), (p.Zeilen[0].Daten.Plz, p.Zeilen[0].Daten.Debitorennummer));
        // The highest occupied number is 10005, from row 2 of the same file, not 10001 from the
        // existing customers. Numbers taken within the same import therefore count.
        Assert.Equal("10006", p.Zeilen[1].Daten.Kundennummer); // nach der höchsten belegten Nummer
        Assert.Equal(2, p.Zeilen[3].Fehler.Count);              // E-Mail und IBAN
        // Only rows with the action Neu reach Uebernahme. The skipped row and the row with errors
        // are left out.
        Assert.Equal(["Müller GmbH", "Beta AG"], p.Uebernahme.Select(k => k.Firmenname));
    }

    [Theory]
    [InlineData("Land", "Atlantis", "Land „Atlantis“ unbekannt")]
    [InlineData("UStIdNr", "DE12345", "USt-IdNr. „DE12345“")]
    [InlineData("Kundennummer", "999", "zwischen 10000 und 999999999")]
    [InlineData("Kundennummer", "K-17", "darf nur Ziffern enthalten")]
    [InlineData("Unternehmer", "vielleicht", "kein Ja/Nein-Wert")]
    public void Kundenzeile_mit_ungueltigem_Wert_ist_fehlerhaft(string spalte, string wert, string meldung)
    {
        // Each case changes one column value. The assertion only requires some message to contain
        // the fragment, so other errors in the same row would not fail the test.
        var z = Assert.Single(Pruefe($"Firma;Strasse;Plz;Ort;{spalte}\nA GmbH;Weg 1;12345;Ort;{wert}").Zeilen);
        Assert.Equal(Importaktion.Fehler, z.Aktion);
        Assert.Contains(z.Fehler, f => f.Contains(meldung));
    }

    /// <summary>
    /// Only a phone column exists, so each required field is missing and is reported once in
    /// Allgemein instead of per row.
    /// </summary>
    [Fact]
    public void Fehlende_Pflichtspalten_werden_allgemein_gemeldet()
        => Assert.Equal(4, Pruefe("Telefon\n0351 1").Allgemein.Count); // Straße, PLZ, Ort, Name

    [Theory]
    [InlineData("a,b;c,d\n1,2;3,4", ',', 3)]
    [InlineData("a\tb\n1\t2", '\t', 2)]
    [InlineData("a|b|c\n1|2|3", '|', 3)]
    [InlineData("a;b,c\n1;2", ';', 2)]   // Gleichstand: Semikolon zuerst
    public void Csv_erkennt_das_Trennzeichen_an_der_ersten_Zeile(string text, char trennzeichen, int spalten)
    {
        // Detection looks only at the header line. In "a,b;c,d" the comma occurs twice and the
        // semicolon once, so the comma wins and there are 3 columns. In "a;b,c" both occur once,
        // and the tie goes to the semicolon, giving 2 columns.
        var d = Csv.Lesen(Encoding.UTF8.GetBytes(text));
        Assert.Equal((trennzeichen, spalten), (d.Trennzeichen, d.Spalten.Count));
    }

    [Fact]
    public void Csv_liest_Anfuehrungszeichen_ANSI_und_abgesicherte_Formeln()
    {
        // In Latin-1, "ß" and "ö" are single bytes that are not valid UTF-8, so the reader must
        // fall back to Windows-1252. The quoted field contains a delimiter, a CRLF and doubled
        // quotes.
        var text = "Name;Notiz\r\n\"Weiß; Söhne\";\"zwei\r\nZeilen mit \"\"Zitat\"\"\"\r\n'=SUMME(A1);x\r\n";
        var d = Csv.Lesen(Encoding.Latin1.GetBytes(text));

        Assert.Equal("Windows-1252 (ANSI)", d.Kodierung);
        // Doubled quotes become a single quote, and the embedded CRLF is read as "\n".
        Assert.Equal(["Weiß; Söhne", "zwei\nZeilen mit \"Zitat\""], d.Zeilen[0].Werte);
        Assert.Equal((4, "=SUMME(A1)"), (d.Zeilen[1].Nummer, d.Zeilen[1].Werte[0]));
    }
}
