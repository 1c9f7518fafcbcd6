/*
 * Generates e-invoice XML from the fixture invoice, reads it back with the InvoiceReader library
 * and compares parties, lines and totals. It also checks the document type for credit notes and
 * the buyer reference fallback. Finally it checks that the pre-generation check reports the
 * missing required data as errors.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Export.ERechnung;
using Pelvonor.ERechnung;

namespace ERechnung.Tests.Export;

public class ERechnungTests
{
    [Theory]
    [InlineData(ERechnungsformat.ZugferdEn16931, "urn:cen.eu:en16931:2017")]
    [InlineData(ERechnungsformat.XRechnungCii, "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0")]
    [InlineData(ERechnungsformat.ZugferdExtended, "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended")]
    public void Xml_liest_sich_mit_Parteien_Positionen_und_Summen_zurueck(ERechnungsformat format, string kennung)
    {
        var xml = ERechnungErzeuger.ErzeugeXml(Testbeleg.Rechnung(), Testbeleg.Firma(), new ERechnungOptionen { Format = format });

        var r = InvoiceReader.Load(xml, "factur-x.xml").Invoice;
        // kennung is the customization identifier each format has to write.
        Assert.Equal(kennung, r.CustomizationId);
        // 380 is the commercial invoice code from UNTDID 1001.
        Assert.Equal(("RE-2026-0001", "380"), (r.Number, r.TypeCode));
        Assert.Equal(("Muster Handwerk GmbH", "DE123456789"), (r.Seller.DisplayName, r.Seller.VatId));
        Assert.Equal(("Beispiel AG", "München"), (r.Buyer.DisplayName, r.Buyer.City));
        // Lines come out as 10 × 50 = 500 at 19 % and 2 × 100 = 200 at 7 %.
        Assert.Equal(new[] { ("Montage", 500m, 19m), ("Fachbuch", 200m, 7m) },
            r.Lines.Select(l => (l.Name, l.LineNet ?? 0, l.VatRate ?? 0)));
        Assert.Equal(new[] { 95m, 14m }, r.VatBreakdown.Select(v => v.Amount ?? 0));
        // Tax 95 + 14 = 109, gross 700 + 109 = 809. With nothing prepaid, the payable amount
        // equals the gross amount.
        Assert.Equal((700m, 109m, 809m, 809m), (r.TotalNet, r.TotalVat, r.TotalGross, r.Payable));
        // The same XML must also pass the validator with no messages.
        Assert.Empty(ERechnungPruefer.PruefeXml(xml));
    }

    [Fact]
    public void Gutschrift_tauscht_die_Parteien()
    {
        var b = Testbeleg.Rechnung("GS-2026-0001");
        b.Art = Belegart.Gutschrift;

        var r = InvoiceReader.Load(ERechnungErzeuger.ErzeugeXml(b, Testbeleg.Firma()), "factur-x.xml").Invoice;
        // A credit note is written with code 389, and the customer appears as seller while the
        // issuing firm becomes buyer.
        Assert.Equal(("389", "Beispiel AG", "Muster Handwerk GmbH"), (r.TypeCode, r.Seller.DisplayName, r.Buyer.DisplayName));
    }

    [Fact]
    public void Leere_Leitweg_ID_laesst_die_Bestellnummer_Kaeuferreferenz_sein()
    {
        var b = Testbeleg.Rechnung();
        (b.EmpfaengerLeitwegId, b.Bestellnummer) = ("", "B-7");

        var r = InvoiceReader.Load(ERechnungErzeuger.ErzeugeXml(b, Testbeleg.Firma()), "factur-x.xml").Invoice;
        // With an empty Leitweg-ID the order number must take the buyer reference field.
        Assert.Equal("B-7", r.BuyerReference);
    }

    [Theory]
    [InlineData("vollständig", ERechnungsformat.XRechnungCii, null)]
    [InlineData("ohne Steuernummer", ERechnungsformat.ZugferdEn16931, "Steuernummer oder USt-IdNr. der Firma fehlt")]
    [InlineData("ohne Empfänger", ERechnungsformat.ZugferdEn16931, "Name des Leistungsempfängers fehlt")]
    [InlineData("ohne Positionen", ERechnungsformat.ZugferdEn16931, "Mindestens eine Rechnungsposition")]
    [InlineData("ohne IBAN", ERechnungsformat.XRechnungCii, "IBAN der Firma hinterlegen")]
    public void PruefeVorErzeugung_verlangt_die_Pflichtangaben(string fall, ERechnungsformat format, string? fehler)
    {
        var (b, f) = (Testbeleg.Rechnung(), Testbeleg.Firma());
        // Each case removes one required item from otherwise complete data. "vollständig" removes
        // nothing and must yield no errors.
        switch (fall)
        {
            case "ohne Steuernummer": (f.Steuernummer, f.UStIdNr) = (null, null); break;
            case "ohne Empfänger": (b.EmpfaengerFirma, b.EmpfaengerName) = (null, null); break;
            case "ohne Positionen": b.Positionen.Clear(); break;
            case "ohne IBAN": f.Iban = null; break;
        }

        // Only messages of severity Fehler count, so warnings do not fail a case. The expected
        // text is matched as a substring.
        var meldungen = ERechnungPruefer.PruefeVorErzeugung(b, f, new ERechnungOptionen { Format = format })
            .Where(m => m.Schwere == Schwere.Fehler).Select(m => m.Text).ToList();
        if (fehler is null) Assert.Empty(meldungen);
        else Assert.Contains(meldungen, m => m.Contains(fehler));
    }
}
