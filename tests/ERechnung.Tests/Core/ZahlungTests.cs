/*
 * Tests the payment outputs. EpcQrCode builds the QR text for a SEPA credit transfer only when the
 * invoice is payable by transfer. Lastschriftdatei writes a pain.008 direct-debit XML grouped by
 * debit type and rejects invalid input. Iban checks length, characters and check digits.
 */
using System.Xml.Linq;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Zahlung;

namespace ERechnung.Tests.Core;

public class ZahlungTests
{
    [Fact]
    public void EpcQrCode_enthaelt_Empfaenger_IBAN_Betrag_und_Verwendungszweck()
    {
        var b = Belege.Rechnung();
        var text = EpcQrCode.Erzeuge(b, Belege.Firma(), Belegrechner.Berechne(b));
        // The lines are: service tag, version, character set, SCT, BIC, name, IBAN, EUR with a dot
        // decimal, two empty fields, then the document number and the customer number as free
        // text.
        Assert.Equal("BCD\n002\n1\nSCT\nCOBADEFFXXX\nNordlicht Handel GmbH\n" + Belege.Iban
            + "\nEUR119.00\n\n\nRE-2026-0001 Kd-Nr. 10001", text);
    }

    [Theory]
    [InlineData("Gutschrift")]
    [InlineData("Lastschrift")]
    [InlineData("Entwurf")]
    [InlineData("Dollar")]
    [InlineData("IBAN falsch")]
    [InlineData("Angebot")]
    public void EpcQrCode_entfaellt_wenn_nicht_ueberwiesen_wird(string fall)
    {
        var (b, f) = (Belege.Rechnung(), Belege.Firma());
        // Each case makes exactly one change that rules out a credit transfer: a credit note, a
        // direct debit, a draft number, a foreign currency, an IBAN with a wrong check digit, or
        // an offer.
        switch (fall)
        {
            case "Gutschrift": b.Art = Belegart.Gutschrift; break;
            case "Lastschrift": b.Lastschrift = true; break;
            case "Entwurf": b.Nummer = Platzhalternummern.Entwurf; break;
            case "Dollar": b.Waehrung = "USD"; break;
            case "IBAN falsch": f.Iban = "DE89370400440532013001"; break;
            case "Angebot": b.Art = Belegart.Angebot; break;
        }
        Assert.Null(EpcQrCode.Erzeuge(b, f, Belegrechner.Berechne(b)));
    }

    [Fact]
    public void Musterbeleg_zeigt_den_QR_Code_auch_mit_der_Muster_IBAN()
    {
        var b = Belege.Rechnung();
        b.IstMuster = true;
        // A sample document still gets a code when the company data are taken through FuerBeleg.
        Assert.NotNull(EpcQrCode.Erzeuge(b, Belege.Firma().FuerBeleg(b), Belegrechner.Berechne(b)));
    }

    /// <summary>
    /// Creates a posting whose payer name contains ü, ß and &amp;, so the tests can check how these
    /// characters are written into the XML.
    /// </summary>
    private static Lastschriftposten Posten(string id, decimal betrag, Lastschriftart art, string iban = "DE02120300000000202051") =>
        new(id, betrag, "M-" + id, new DateOnly(2025, 11, 1), iban, "", "Jürgen Weiß & Co", "Rechnung " + id,
            new DateOnly(2026, 3, 16), art);

    [Fact]
    public void Lastschriftdatei_ist_pain_008_mit_einer_Gruppe_je_Art()
    {
        // Two Basis postings and one Firmen posting. The header shows 3 transactions totalling
        // 149,50, the CORE group 2 totalling 139,00, and the B2B group 1 with 10,50.
        var daten = Lastschriftdatei.Erzeugen(Belege.Firma(),
            [Posten("RE-1", 119m, Lastschriftart.Basis), Posten("RE-2", 10.5m, Lastschriftart.Firmen), Posten("RE-3", 20m, Lastschriftart.Basis)],
            new DateTime(2026, 3, 2, 10, 0, 0), "LS-2026-03");

        // 0xEF is the first byte of a UTF-8 byte order mark.
        Assert.NotEqual(0xEF, daten[0]); // ohne BOM
        var doc = XDocument.Load(new MemoryStream(daten));
        var ns = Lastschriftdatei.Ns;
        var kopf = doc.Root!.Element(ns + "CstmrDrctDbtInitn")!.Element(ns + "GrpHdr")!;
        Assert.Equal(("3", "149.50"), (kopf.Element(ns + "NbOfTxs")!.Value, kopf.Element(ns + "CtrlSum")!.Value));
        Assert.Equal([("CORE", "2", "139.00"), ("B2B", "1", "10.50")], doc.Descendants(ns + "PmtInf").Select(g =>
            (g.Descendants(ns + "LclInstrm").Single().Value, g.Element(ns + "NbOfTxs")!.Value, g.Element(ns + "CtrlSum")!.Value)));
        // The postings carry no payer BIC, so the payer's agent is written as NOTPROVIDED.
        Assert.Equal("NOTPROVIDED", doc.Descendants(ns + "DbtrAgt").First().Value);
        // The name is transliterated: ü becomes ue, ß becomes ss and & becomes +.
        Assert.Equal("Juergen Weiss + Co", doc.Descendants(ns + "Dbtr").First().Value);
        // The creditor identifier from the company fixture appears as the last Id under
        // CdtrSchmeId.
        Assert.Equal("DE98ZZZ09999999999", doc.Descendants(ns + "CdtrSchmeId").First().Descendants(ns + "Id").Last().Value);
    }

    [Theory]
    [InlineData("keine Posten")]
    [InlineData("Glaeubiger")]
    [InlineData("Firmen-IBAN")]
    [InlineData("Betrag")]
    [InlineData("Zahler-IBAN")]
    public void Lastschriftdatei_weist_ungueltige_Angaben_ab(string fall)
    {
        var f = Belege.Firma();
        List<Lastschriftposten> posten = [Posten("RE-1", 10m, Lastschriftart.Basis)];
        // Each case breaks one input: an empty posting list, an altered creditor identifier, a
        // company IBAN with check digits 00, a zero amount, or a payer IBAN one digit short.
        switch (fall)
        {
            case "keine Posten": posten.Clear(); break;
            case "Glaeubiger": f.GlaeubigerId = "DE99ZZZ09999999999"; break;
            case "Firmen-IBAN": f.Iban = "DE00370400440532013000"; break;
            // with produces a changed copy of the record, which replaces the list entry.
            case "Betrag": posten[0] = posten[0] with { Betrag = 0m }; break;
            case "Zahler-IBAN": posten[0] = posten[0] with { Iban = "DE0212030000000020205" }; break;
        }
        Assert.Throws<ArgumentException>(() => Lastschriftdatei.Erzeugen(f, posten, new DateTime(2026, 3, 2), "LS-1"));
    }

    /// <summary>
    /// Spaces are ignored. Changing the last digit breaks the mod-97 check, and twelve characters
    /// are too short for a German IBAN.
    /// </summary>
    [Theory]
    [InlineData("DE89 3704 0044 0532 0130 00", true)]
    [InlineData("DE89370400440532013001", false)]  // Prüfziffer
    [InlineData("DE8937040044", false)]             // zu kurz
    public void Iban_prueft_Laenge_Zeichen_und_Pruefziffer(string? iban, bool gueltig)
        => Assert.Equal(gueltig, Iban.IstGueltig(iban));
}
