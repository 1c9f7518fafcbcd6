using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ERechnung.Export.Pdf;

// Das Musterrechnung-Wasserzeichen legt der PDF-Exporter fest:
// es ist kein Layoutelement, sondern eine Eigenschaft des erzeugten Dokuments.
// PdfSharp zeichnet es unter den Inhalt der fertig aufgebauten Seiten, daher liegt
// es hinter Fließtext und Tabellen — sichtbar, aber nie überdeckend.
public static class Wasserzeichen
{
    // Kennung im PDF-Metadatum „Subject"
    public const string Kennung = "SelvoNix:Musterrechnung";

    public const string Text = "MUSTERRECHNUNG";

    public static void Zeichnen(PdfDocument pdf)
    {
        var schrift = new XFont("Arial", 64, XFontStyleEx.Bold);
        var farbe = new XSolidBrush(XColor.FromArgb(255, 222, 222, 222));

        foreach (PdfPage seite in pdf.Pages)
        {
            // Prepend puts the watermark beneath the page's existing content, so text and tables
            // drawn earlier still cover it.
            using var gfx = XGraphics.FromPdfPage(seite, XGraphicsPdfPageOptions.Prepend);
            double breite = seite.Width.Point, hoehe = seite.Height.Point;

            // Three bands at 22%, 50% and 78% of page height spread the mark over the whole page.
            foreach (double anteil in new[] { 0.22, 0.50, 0.78 })
            {
                // Save and Restore keep each rotation local, so the -40° turns do not add up from
                // band to band.
                XGraphicsState state = gfx.Save();
                gfx.RotateAtTransform(-40, new XPoint(breite / 2, hoehe * anteil));
                // The box runs from -25% to 125% of page width, centred at half the width, so the
                // rotated string is not cut off by a narrow box.
                gfx.DrawString(Text, schrift, farbe,
                    new XRect(-breite * 0.25, hoehe * anteil - 40, breite * 1.5, 80),
                    XStringFormats.Center);
                gfx.Restore(state);
            }
        }
    }
}
