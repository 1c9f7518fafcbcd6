/*
 * Exercises the DATEV exports built from two fixture invoices. It covers the EXTF booking batch
 * and debtor CSV files, the XML-online ZIP packages per document month, the rejection of unusable
 * document numbers, and the plain booking list. CSV output is decoded as Windows-1252 and split
 * into rows.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using ERechnung.Core.Export;
using ERechnung.Export.Datev;

namespace ERechnung.Tests.Export;

public class DatevTests
{
    /// <summary>
    /// Registers the code-page provider once per class. On .NET, GetEncoding(1252) is otherwise
    /// unavailable and throws.
    /// </summary>
    static DatevTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Splits on CRLF and drops empty entries, so a trailing line break adds no row.
    /// </summary>
    private static string[] Zeilen(byte[] csv) =>
        Encoding.GetEncoding(1252).GetString(csv).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The header covers March 2026 and uses the fixed fixture time as creation time.
    /// </summary>
    private static ExtfKopf Kopf() => new(Testbeleg.Firma(), new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31),
        Testbeleg.Zeitpunkt, "test", new Exporteinstellungen());

    /// <summary>
    /// monat2 moves the second invoice's date. The default 3 keeps both invoices in March, and 4
    /// splits them across two months.
    /// </summary>
    private static List<Exportbeleg> ZweiRechnungen(int monat2 = 3) =>
    [
        Testbeleg.Export(Testbeleg.Rechnung()),
        Testbeleg.Export(Testbeleg.Rechnung("RE-2026-0002", new DateOnly(2026, monat2, 20), 10002)),
    ];

    [Fact]
    public void Extf_Buchungsstapel_und_Debitoren_fuer_zwei_Rechnungen()
    {
        var belege = ZweiRechnungen();
        Assert.Empty(DatevExtf.Pruefe(Kopf(), belege));

        var stapel = Zeilen(DatevExtf.Buchungsstapel(Kopf(), belege));
        // 20260302100000000 is the fixture time 2026-03-02 10:00:00 written as year through
        // milliseconds.
        Assert.StartsWith("\"EXTF\";700;21;\"Buchungsstapel\";13;20260302100000000;", stapel[0]);
        Assert.Equal(6, stapel.Length); // Kopf, Spalten, je Rechnung eine Zeile je Steuersatz
        // Every row after the header has 125 fields, which is 124 semicolons.
        Assert.All(stapel.Skip(1), z => Assert.Equal(125, z.Split(';').Length));
        // Row 2 is the first invoice's 19 % line: 500,00 + 95,00 = 595,00, debtor 10001, account
        // 8400, date 0203 for 2 March.
        Assert.StartsWith("595,00;\"S\";\"EUR\";;;;10001;8400;;0203;\"RE-2026-0001\"", stapel[2]);
        // Row 5 is the second invoice's 7 % line: 200,00 + 14,00 = 214,00, debtor 10002, account
        // 8300, date 2003 for 20 March.
        Assert.StartsWith("214,00;\"S\";\"EUR\";;;;10002;8300;;2003;\"RE-2026-0002\"", stapel[5]);

        var kunden = belege.Select(e => new ERechnung.Core.Model.Kunde
        {
            Debitorennummer = e.Beleg.KundeDebitorennummer, Firmenname = e.Beleg.EmpfaengerFirma + " " + e.Beleg.KundeDebitorennummer,
            Strasse = "Ringweg 5", Plz = "80331", Ort = "München",
        }).ToList();
        var debitoren = Zeilen(DatevExtf.Debitoren(Kopf(), kunden));
        Assert.StartsWith("\"EXTF\";700;16;\"Debitoren/Kreditoren\";5;", debitoren[0]);
        // Skipping the header and column rows leaves one row per customer in input order.
        Assert.Equal(new[] { "10001", "10002" }, debitoren.Skip(2).Select(z => z.Split(';')[0]));
        Assert.Contains("\"Beispiel AG 10002\"", debitoren[3]);
    }

    [Theory]
    [InlineData(3, new[] { "DATEV_Test.zip" })]
    [InlineData(4, new[] { "DATEV_Test_202603.zip", "DATEV_Test_202604.zip" })]
    public void XmlOnline_Zip_je_Belegmonat_mit_document_xml_und_Belegsaetzen(int monat2, string[] namen)
    {
        var belege = ZweiRechnungen(monat2);
        var paket = belege.Select(e => new XmlBeleg(e, [("beleg.pdf", new byte[] { 1, 2, 3 })])).ToList();

        var zips = DatevXmlOnline.Erzeuge(paket, Testbeleg.Firma(), new Exporteinstellungen(), "Test", Testbeleg.Zeitpunkt, "DATEV_Test").ToList();

        // In one month the package has a single archive without a month suffix. Across months each
        // archive carries its yyyyMM.
        Assert.Equal(namen, zips.Select(z => z.Dateiname));
        Assert.Equal(new[] { "RE-2026-0001.xml", "RE-2026-0002.xml" }, zips.SelectMany(z => z.Dateien));
        Assert.Equal(belege.Select(e => DatevXmlOnline.Dateinamen(e).Datei), zips.SelectMany(z => z.Dateien));
        // Each invoice is 809,00 gross, so the archive sums add up to 1618.
        Assert.Equal(809m * 2, zips.Sum(z => z.Summe));

        using var zip = new ZipArchive(new MemoryStream(zips[0].Inhalt));
        XNamespace d = "http://xml.datev.de/bedi/tps/document/v06.0", l = "http://xml.datev.de/bedi/tps/ledger/v060";
        var dokument = XDocument.Load(zip.GetEntry("document.xml")!.Open());
        // document.xml must reference the booking file and the attachment, whose name is prefixed
        // with the document number.
        Assert.Contains(dokument.Descendants(d + "extension"), x => (string?)x.Attribute("datafile") == "RE-2026-0001.xml");
        Assert.Contains(dokument.Descendants(d + "extension"), x => (string?)x.Attribute("name") == "RE-2026-0001_beleg.pdf");
        Assert.NotNull(zip.GetEntry("RE-2026-0001_beleg.pdf"));
        var satz = XDocument.Load(zip.GetEntry("RE-2026-0001.xml")!.Open());
        // The booking set holds one gross amount per tax rate, written with a decimal point.
        Assert.Equal(new[] { "595.00", "214.00" }, satz.Descendants(l + "amount").Select(a => a.Value));
        Assert.Equal(new[] { "8400", "8300" }, satz.Descendants(l + "accountNo").Select(a => a.Value));
    }

    [Fact]
    public void XmlOnline_lehnt_DATEV_fremde_und_doppelte_Belegnummern_ab()
    {
        // "RE 1" is rejected as invalid, and "RE/2" appears twice but is reported once. All
        // findings arrive together in one DatevExportException.
        var paket = new[] { "RE 1", "RE/2", "RE/2" }
            .Select(n => new XmlBeleg(Testbeleg.Export(Testbeleg.Rechnung(n)), [])).ToList();

        var fehler = Assert.Throws<DatevExportException>(() =>
            DatevXmlOnline.Erzeuge(paket, Testbeleg.Firma(), new Exporteinstellungen(), "Test", Testbeleg.Zeitpunkt, "x")).Fehler;
        Assert.Equal(new[] { "RE 1: Belegnummer für DATEV ungültig.", "RE/2: Belegnummer kommt mehrfach vor." }, fehler);
    }

    [Fact]
    public void Buchungsliste_hat_eine_Zeile_je_Buchungszeile_und_verweist_auf_die_Belegkopie()
    {
        var zeilen = Zeilen(Buchungsliste.Erzeugen(ZweiRechnungen()));

        Assert.Equal(string.Join(";", Buchungsliste.Spalten), zeilen[0]);
        // Five rows: the header plus two invoices × two tax rates.
        Assert.Equal(5, zeilen.Length);
        // The due date 16.03.2026 is 2 March plus the 14 payment days, and the last field points
        // to the copy under Belege.
        Assert.Equal("02.03.2026;RE-2026-0001;Rechnung;K-10001;10001;Beispiel AG;;595,00;500,00;19;95,00;S;8400;;;S;16.03.2026;;;;;Belege\\RE-2026-0001.pdf",
            zeilen[1]);
    }
}
