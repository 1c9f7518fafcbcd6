/*
 * Draws a one-page letterhead with PdfSharp and checks that the importer reads back each text
 * block with its font, size, weight and preselection, plus the drawn line with its position and
 * page choice.
 */
using ERechnung.Core.Layout;
using ERechnung.Designer;
using ERechnung.Export.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ERechnung.Tests.Export;

public class BriefkopfimportTests
{
    /// <summary>Ein Briefbogen: Firmenname oben, ein Text in der Mitte, eine Fußzeile und eine Linie.</summary>
    private static byte[] Briefbogen()
    {
        // Runs before the first XFont is created.
        PdfA3.SchriftenEinrichten();
        using var pdf = new PdfDocument();
        var seite = pdf.AddPage();
        using (var g = XGraphics.FromPdfPage(seite))
        {
            g.DrawString("Muster Handwerk GmbH", new XFont("Arial", 14, XFontStyleEx.Bold), XBrushes.Black, new XPoint(70, 60));
            g.DrawString("Mitte", new XFont("Arial", 10), XBrushes.Black, new XPoint(70, 420));
            // The footer uses a different font and size so the import has to report fonts per
            // block.
            g.DrawString("Testbank IBAN DE02120300000000202051", new XFont("Times New Roman", 8), XBrushes.Black, new XPoint(70, 800));
            g.DrawLine(new XPen(XColors.Black, 1), 70, 780, 520, 780);
        }
        using var ms = new MemoryStream();
        pdf.Save(ms);
        return ms.ToArray();
    }

    [Fact]
    public void Auslesen_liefert_die_Textbloecke_und_Linien_des_Briefbogens()
    {
        var pdf = Briefbogen();
        Assert.Equal(1, Briefkopfimport.Seitenzahl(pdf));

        var elemente = Briefkopfimport.Auslesen(pdf, 1);
        var texte = elemente.Where(e => e.Element.Typ == Elementtyp.Text)
            .Select(e => (e.Element.Text, e.Element.Schrift, e.Element.Groesse, e.Element.Fett, e.Vorausgewaehlt));
        // Only the middle text is expected to be unselected; the top and bottom blocks are
        // preselected.
        Assert.Equal(new[]
        {
            ("Muster Handwerk GmbH", "Arial", 14.0, true, true),
            ("Mitte", "Arial", 10.0, false, false),
            ("Testbank IBAN DE02120300000000202051", "Times New Roman", 8.0, false, true),
        }, texte);
        var linie = Assert.Single(elemente, e => e.Element.Typ == Elementtyp.Linie).Element;
        // The line runs from 70 to 520 points. In millimetres that is 70 × 25.4 / 72 ≈ 24.7 → 25
        // for X and 450 × 25.4 / 72 ≈ 158.75 → 159 for the width, after rounding.
        Assert.Equal((25.0, 159.0, Seitenwahl.ErsteSeite), (Math.Round(linie.X), Math.Round(linie.Breite), linie.Seiten));
    }
}
