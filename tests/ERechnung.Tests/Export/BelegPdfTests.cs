/*
 * Checks the PDF output for a document. The e-invoice variant must pass the PDF/A-3 check with its
 * XML embedded, and the print variant must pass without XML. The watermark may appear only on
 * sample documents. Page text is read back with PdfPig for the content checks.
 */
using ERechnung.Core.Layout;
using ERechnung.Export.ERechnung;
using ERechnung.Export.Pdf;

namespace ERechnung.Tests.Export;

public class BelegPdfTests
{
    /// <summary>Die Zeichen aller Seiten ohne Leerraum, wie PdfPig sie liest.</summary>
    private static string Seitentext(byte[] pdf)
    {
        using var d = UglyToad.PdfPig.PdfDocument.Open(pdf);
        // Because the whitespace is dropped, the assertions look for joined strings such as
        // "RechnungRE-2026-0001".
        return string.Concat(d.GetPages().Select(s => s.Text));
    }

    [Fact]
    public void Erzeuge_gibt_ein_PDF_A3_mit_der_eingebetteten_Rechnung()
    {
        var dateien = BelegPdf.Erzeuge(Testbeleg.Rechnung(), Testbeleg.Firma(), new ERechnungOptionen(), Testbeleg.Zeitpunkt);

        Assert.Empty(PdfA3Pruefer.Pruefe(dateien.Pdf, erwarteXml: true));
        // The XML read out of the PDF must equal the XML returned alongside it.
        Assert.Equal(dateien.Xml, PdfA3Pruefer.LeseEingebetteteXml(dateien.Pdf));
        Assert.Contains("RechnungRE-2026-0001", Seitentext(dateien.Pdf));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Nur_die_Musterrechnung_traegt_das_Wasserzeichen(bool muster)
    {
        var b = Testbeleg.Rechnung();
        b.IstMuster = muster;

        var pdf = BelegPdf.Erzeuge(b, Testbeleg.Firma(), zeitpunkt: Testbeleg.Zeitpunkt).Pdf;
        // Comparing with muster checks both directions: the watermark text is present for a sample
        // and absent otherwise.
        Assert.Equal(muster, Seitentext(pdf).Contains(Wasserzeichen.Text));
    }

    [Fact]
    public void ErzeugeDruck_gibt_das_PDF_ohne_XML()
    {
        // The print variant takes a letterhead choice and no e-invoice options.
        var pdf = BelegPdf.ErzeugeDruck(Testbeleg.Rechnung(), Testbeleg.Firma(), Briefkopf.VorgedrucktesPapier, Testbeleg.Zeitpunkt);

        Assert.Empty(PdfA3Pruefer.Pruefe(pdf, erwarteXml: false));
        Assert.Null(PdfA3Pruefer.LeseEingebetteteXml(pdf));
        Assert.Contains("RechnungRE-2026-0001", Seitentext(pdf));

        // Ein QR-Element nur für den Briefkopf gilt hier nicht: der Code steht dann im Inhalt.
        var layout = new Layoutdefinition { Elemente = [new Layoutelement { Typ = Elementtyp.GiroCode, NurMitBriefkopf = true }] };
        pdf = BelegPdf.ErzeugeDruck(Testbeleg.Rechnung(), Testbeleg.Firma(), Briefkopf.VorgedrucktesPapier, Testbeleg.Zeitpunkt, layout: layout);
        // The QR text is compared without spaces because Seitentext removes all whitespace.
        Assert.Contains(layout.QrCodeText.Replace(" ", ""), Seitentext(pdf));
    }
}
