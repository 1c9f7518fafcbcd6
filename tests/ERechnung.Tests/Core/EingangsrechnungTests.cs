/*
 * Tests the incoming invoice reader on two inline samples, one CII and one UBL. Laden parses the
 * bytes, Validator.Check judges the parsed invoice, and InvoicePresenter.Build turns the invoice
 * and results into display blocks. Further theories edit the CII text by string replacement to
 * break one sum or change the date form. Others feed input that is no invoice and check the
 * exception message.
 */
using System.Text;
using Pelvonor.ERechnung;

namespace ERechnung.Tests.Core;

public class EingangsrechnungTests
{
    /// <summary>
    /// CII sample with one line of 2 HUR at 50,00 = 100,00, 19 % tax = 19,00 and a total and due
    /// amount of 119,00, plus a seller VAT id and an IBAN. The theories below search for exact
    /// snippets of this text, so those snippets must stay as written.
    /// </summary>
    private const string Cii = """
        <?xml version="1.0" encoding="UTF-8"?>
        <rsm:CrossIndustryInvoice xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
            xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
            xmlns:udt="urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100">
          <rsm:ExchangedDocumentContext><ram:GuidelineSpecifiedDocumentContextParameter><ram:ID>urn:cen.eu:en16931:2017</ram:ID></ram:GuidelineSpecifiedDocumentContextParameter></rsm:ExchangedDocumentContext>
          <rsm:ExchangedDocument><ram:ID>RE-2026-0001</ram:ID><ram:TypeCode>380</ram:TypeCode>
            <ram:IssueDateTime><udt:DateTimeString format="102">20260302</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>
          <rsm:SupplyChainTradeTransaction>
            <ram:IncludedSupplyChainTradeLineItem>
              <ram:AssociatedDocumentLineDocument><ram:LineID>1</ram:LineID></ram:AssociatedDocumentLineDocument>
              <ram:SpecifiedTradeProduct><ram:Name>Beratung</ram:Name></ram:SpecifiedTradeProduct>
              <ram:SpecifiedLineTradeAgreement><ram:NetPriceProductTradePrice><ram:ChargeAmount>50.00</ram:ChargeAmount></ram:NetPriceProductTradePrice></ram:SpecifiedLineTradeAgreement>
              <ram:SpecifiedLineTradeDelivery><ram:BilledQuantity unitCode="HUR">2</ram:BilledQuantity></ram:SpecifiedLineTradeDelivery>
              <ram:SpecifiedLineTradeSettlement>
                <ram:ApplicableTradeTax><ram:CategoryCode>S</ram:CategoryCode><ram:RateApplicablePercent>19</ram:RateApplicablePercent></ram:ApplicableTradeTax>
                <ram:SpecifiedTradeSettlementLineMonetarySummation><ram:LineTotalAmount>100.00</ram:LineTotalAmount></ram:SpecifiedTradeSettlementLineMonetarySummation>
              </ram:SpecifiedLineTradeSettlement>
            </ram:IncludedSupplyChainTradeLineItem>
            <ram:ApplicableHeaderTradeAgreement>
              <ram:SellerTradeParty><ram:Name>Nordlicht Handel GmbH</ram:Name>
                <ram:PostalTradeAddress><ram:PostcodeCode>12345</ram:PostcodeCode><ram:CityName>Musterstadt</ram:CityName><ram:CountryID>DE</ram:CountryID></ram:PostalTradeAddress>
                <ram:SpecifiedTaxRegistration><ram:ID schemeID="VA">DE123456789</ram:ID></ram:SpecifiedTaxRegistration></ram:SellerTradeParty>
              <ram:BuyerTradeParty><ram:Name>Muster GmbH</ram:Name><ram:PostalTradeAddress><ram:CountryID>DE</ram:CountryID></ram:PostalTradeAddress></ram:BuyerTradeParty>
            </ram:ApplicableHeaderTradeAgreement>
            <ram:ApplicableHeaderTradeDelivery/>
            <ram:ApplicableHeaderTradeSettlement>
              <ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>
              <ram:SpecifiedTradeSettlementPaymentMeans><ram:TypeCode>58</ram:TypeCode>
                <ram:PayeePartyCreditorFinancialAccount><ram:IBANID>DE89370400440532013000</ram:IBANID></ram:PayeePartyCreditorFinancialAccount></ram:SpecifiedTradeSettlementPaymentMeans>
              <ram:ApplicableTradeTax><ram:CalculatedAmount>19.00</ram:CalculatedAmount><ram:TypeCode>VAT</ram:TypeCode><ram:BasisAmount>100.00</ram:BasisAmount>
                <ram:CategoryCode>S</ram:CategoryCode><ram:RateApplicablePercent>19</ram:RateApplicablePercent></ram:ApplicableTradeTax>
              <ram:SpecifiedTradeSettlementHeaderMonetarySummation>
                <ram:LineTotalAmount>100.00</ram:LineTotalAmount><ram:TaxBasisTotalAmount>100.00</ram:TaxBasisTotalAmount>
                <ram:TaxTotalAmount currencyID="EUR">19.00</ram:TaxTotalAmount><ram:GrandTotalAmount>119.00</ram:GrandTotalAmount>
                <ram:DuePayableAmount>119.00</ram:DuePayableAmount>
              </ram:SpecifiedTradeSettlementHeaderMonetarySummation>
            </ram:ApplicableHeaderTradeSettlement>
          </rsm:SupplyChainTradeTransaction>
        </rsm:CrossIndustryInvoice>
        """;

    /// <summary>
    /// UBL sample of 4 × 25,00 = 100,00 at 7 %, giving tax 7,00 and 107,00 payable, due on 16 March
    /// 2026.
    /// </summary>
    private const string Ubl = """
        <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
            xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
            xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
          <cbc:ID>UBL-7</cbc:ID><cbc:IssueDate>2026-03-02</cbc:IssueDate><cbc:DueDate>2026-03-16</cbc:DueDate>
          <cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode><cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>
          <cac:AccountingSupplierParty><cac:Party><cac:PartyLegalEntity><cbc:RegistrationName>Lieferant GmbH</cbc:RegistrationName></cac:PartyLegalEntity></cac:Party></cac:AccountingSupplierParty>
          <cac:AccountingCustomerParty><cac:Party><cac:PartyLegalEntity><cbc:RegistrationName>Kunde AG</cbc:RegistrationName></cac:PartyLegalEntity></cac:Party></cac:AccountingCustomerParty>
          <cac:TaxTotal><cbc:TaxAmount currencyID="EUR">7.00</cbc:TaxAmount>
            <cac:TaxSubtotal><cbc:TaxableAmount currencyID="EUR">100.00</cbc:TaxableAmount><cbc:TaxAmount currencyID="EUR">7.00</cbc:TaxAmount>
              <cac:TaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>7</cbc:Percent></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>
          <cac:LegalMonetaryTotal><cbc:LineExtensionAmount currencyID="EUR">100.00</cbc:LineExtensionAmount>
            <cbc:TaxExclusiveAmount currencyID="EUR">100.00</cbc:TaxExclusiveAmount><cbc:TaxInclusiveAmount currencyID="EUR">107.00</cbc:TaxInclusiveAmount>
            <cbc:PayableAmount currencyID="EUR">107.00</cbc:PayableAmount></cac:LegalMonetaryTotal>
          <cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode="C62">4</cbc:InvoicedQuantity>
            <cbc:LineExtensionAmount currencyID="EUR">100.00</cbc:LineExtensionAmount>
            <cac:Item><cbc:Name>Fachbuch</cbc:Name><cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>7</cbc:Percent></cac:ClassifiedTaxCategory></cac:Item>
            <cac:Price><cbc:PriceAmount currencyID="EUR">25.00</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
        </Invoice>
        """;

    /// <summary>
    /// The reader takes bytes plus a file name, so the text is encoded as UTF-8, matching the CII
    /// sample's declaration.
    /// </summary>
    private static LoadedInvoice Laden(string xml) => InvoiceReader.Load(Encoding.UTF8.GetBytes(xml), "rechnung.xml");

    [Fact]
    public void Liest_CII_prueft_sie_und_bereitet_sie_zur_Anzeige_auf()
    {
        var inv = Laden(Cii).Invoice;
        Assert.Equal((InvoiceSyntax.Cii, "RE-2026-0001", new DateTime(2026, 3, 2)), (inv.Syntax, inv.Number, inv.IssueDate));
        Assert.Equal(("Nordlicht Handel GmbH", "DE123456789", "Muster GmbH"), (inv.Seller.DisplayName, inv.Seller.VatId, inv.Buyer.DisplayName));
        var zeile = Assert.Single(inv.Lines);
        Assert.Equal((2m, "HUR", 50m, 100m), (zeile.Quantity, zeile.UnitCode, zeile.UnitPrice, zeile.LineNet));
        // TotalVat and Payable come out at the 19,00 and 119,00 stated in the header sums.
        Assert.Equal((19m, 119m, "DE89370400440532013000"), (inv.TotalVat, inv.Payable, inv.PaymentMeans[0].Iban));

        var pruefung = Validator.Check(inv);
        // Worst gives the most severe level among the results, so Ok means no result is worse than
        // Ok.
        Assert.Equal(CheckLevel.Ok, Validator.Worst(pruefung));

        var bloecke = InvoicePresenter.Build(inv, pruefung);
        // The header block comes first, exactly one totals block is present, and the last block is
        // the checks block holding the very list passed in.
        Assert.Equal("RE-2026-0001", Assert.IsType<HeaderBlock>(bloecke[0]).Number);
        Assert.Single(bloecke.OfType<TotalsBlock>());
        Assert.Same(pruefung, Assert.IsType<ChecksBlock>(bloecke[^1]).Results);
        // With forPrint, the checks block is left out.
        Assert.Empty(InvoicePresenter.Build(inv, pruefung, forPrint: true).OfType<ChecksBlock>());
    }

    [Fact]
    public void Liest_UBL()
    {
        var inv = Laden(Ubl).Invoice;
        // DueDate is read from cbc:DueDate, 16 March 2026.
        Assert.Equal((InvoiceSyntax.Ubl, "UBL-7", new DateTime(2026, 3, 16)), (inv.Syntax, inv.Number, inv.DueDate));
        Assert.Equal(("Lieferant GmbH", "Kunde AG"), (inv.Seller.DisplayName, inv.Buyer.DisplayName));
        Assert.Equal((4m, 25m, "Fachbuch"), (inv.Lines[0].Quantity, inv.Lines[0].UnitPrice, inv.Lines[0].Name));
        var steuer = Assert.Single(inv.VatBreakdown);
        Assert.Equal((100m, 7m, 7m, 107m), (steuer.Basis, steuer.Amount, inv.TotalVat, inv.Payable));
        // Only the sum rules BR-CO-10, 15 and 16 must stay at Ok; findings of other rules are
        // tolerated.
        Assert.DoesNotContain(Validator.Check(inv), c => c.Rule is "BR-CO-10" or "BR-CO-15" or "BR-CO-16" && c.Level != CheckLevel.Ok);
    }

    /// <summary>
    /// Each row breaks one amount: a grand total of 129,00 against 100,00 + 19,00; tax of 18,00
    /// against 19 % of 100,00; a header line total of 90,00 against the line's 100,00. The third
    /// search string includes the following TaxBasisTotalAmount tag, so only the header total
    /// changes, not the line's own LineTotalAmount.
    /// </summary>
    [Theory]
    [InlineData("<ram:GrandTotalAmount>119.00", "<ram:GrandTotalAmount>129.00", "BR-CO-15")]
    [InlineData("<ram:CalculatedAmount>19.00", "<ram:CalculatedAmount>18.00", "BR-CO-17")]
    [InlineData("<ram:LineTotalAmount>100.00</ram:LineTotalAmount><ram:TaxBasisTotalAmount>", "<ram:LineTotalAmount>90.00</ram:LineTotalAmount><ram:TaxBasisTotalAmount>", "BR-CO-10")]
    public void Validator_meldet_eine_falsche_Summe_als_Fehler(string alt, string neu, string regel)
    {
        // Ensures the snippet still occurs in the sample, since otherwise Replace would leave the
        // text unchanged.
        Assert.Contains(alt, Cii);
        var pruefung = Validator.Check(Laden(Cii.Replace(alt, neu)).Invoice);
        // The named rule must report at level Fehler.
        Assert.Contains(pruefung, c => c.Level == CheckLevel.Fehler && c.Rule == regel);
    }

    /// <summary>
    /// Week 10 of 2026 begins on Monday 2 March, because week 1 begins on 29 December 2025; the
    /// form with an offset must not shift the day either.
    /// </summary>
    [Theory]
    [InlineData("<udt:DateTimeString format=\"616\">202610</udt:DateTimeString>")]  // Jahr und Kalenderwoche: deren Montag
    [InlineData("<udt:DateTimeString>2026-03-02+02:00</udt:DateTimeString>")]
    public void Rechnungsdatum_als_Kalenderwoche_oder_mit_Zeitzone_ergibt_den_Tag_der_Rechnung(string datum)
        => Assert.Equal(new DateTime(2026, 3, 2),
            Laden(Cii.Replace("<udt:DateTimeString format=\"102\">20260302</udt:DateTimeString>", datum)).Invoice.IssueDate);

    /// <summary>
    /// Each row hits a different rejection: empty input, text that is not XML, an unknown root
    /// element, and the root CrossIndustryDocument; the message must contain the given words.
    /// </summary>
    [Theory]
    [InlineData("", "leer")]
    [InlineData("kein xml", "keine gültige XML")]
    [InlineData("<Rechnung/>", "Unbekanntes Format")]
    [InlineData("<CrossIndustryDocument/>", "ZUGFeRD-1.0")]
    public void Kein_Rechnungsformat_wird_mit_Meldung_abgewiesen(string inhalt, string meldung)
        => Assert.Contains(meldung, Assert.Throws<InvoiceFormatException>(() => Laden(inhalt)).Message);
}
