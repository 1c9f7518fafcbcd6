using System.Text.RegularExpressions;
using ERechnung.Core.Layout;
using ERechnung.Export.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace ERechnung.Designer;

/// <summary>Ein aus dem PDF gelesenes Element (vom Aufrufer auswaehlbar), in mm.</summary>
public sealed record Importelement(Layoutelement Element, string Beschreibung, bool Vorausgewaehlt);

/// <summary>
/// Liest den Briefkopf aus einem vorhandenen PDF und zeichnet ihn als editierbare Elemente nach.
/// Die Bilder kommen aus dem PDF, die Linien werden vektoriell nachgezeichnet, der Text
/// in seiner Schriftgroesse und -art. Damit bleibt er im Designer anpassbar.
/// </summary>
public static partial class Briefkopfimport
{
    private const double PtZuMm = 0.35277777777777775;

    [GeneratedRegex("^[A-Z]{6}\\+")]
    private static partial Regex Teilmengenpraefix();

    /// <summary>Anzahl der Seiten der Vorlage.</summary>
    public static int Seitenzahl(byte[] pdf)
    {
        using var dokument = PdfDocument.Open(pdf);
        return dokument.NumberOfPages;
    }

    public static IReadOnlyList<Importelement> Auslesen(byte[] pdf, int seite)
    {
        using var dokument = PdfDocument.Open(pdf);
        var page = dokument.GetPage(Math.Clamp(seite, 1, dokument.NumberOfPages));
        var seitenhoehe = page.Height;
        // Bilder und Linien gelten nach der Paginierung: von Seite 1 für die erste Seite, sonst für die Folgeseiten.
        var nachPaginierung = page.Number == 1 ? Seitenwahl.ErsteSeite : Seitenwahl.Folgeseiten;
        var ergebnis = new List<Importelement>();
        int nummer;

        // Text, Wort fuer Wort gruppiert: erst Zeilen (gleiche Grundlinie), innerhalb der Zeilen
        // nach Abstand, Schriftgroesse und Schriftart getrennt. So entsteht ein Element je
        // zusammenhaengende Wortfolge.
        var woerter = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Letters.Count > 0).ToList();
        var zeilen = woerter.GroupBy(w => Math.Round(w.Letters[0].StartBaseLine.Y / 2)).OrderByDescending(g => g.Key);
        foreach (var zeile in zeilen)
        {
            var gruppe = new List<Word>();
            foreach (var wort in zeile.OrderBy(w => w.BoundingBox.Left))
            {
                var groesse = wort.Letters[0].PointSize;
                if (gruppe.Count > 0)
                {
                    var abstand = wort.BoundingBox.Left - gruppe[^1].BoundingBox.Right;
                    var fremd = Math.Abs(gruppe[^1].Letters[0].PointSize - groesse) > 0.6
                                || gruppe[^1].Letters[0].FontName != wort.Letters[0].FontName;
                    if (abstand > groesse * 1.6 || fremd)
                    {
                        ergebnis.Add(TextElement(gruppe, seitenhoehe));
                        gruppe.Clear();
                    }
                }

                gruppe.Add(wort);
            }

            if (gruppe.Count > 0)
                ergebnis.Add(TextElement(gruppe, seitenhoehe));
        }

        nummer = 0;
        foreach (var bild in page.GetImages())
        {
            nummer++;
            var png = bild.TryGetPng(out var vomPdfLibrary) ? vomPdfLibrary : bild.RawBytes.ToArray();
            if (png == null || !PdfBild.IstLesbar(png))
                continue;
            var rahmen = bild.BoundingBox;
            ergebnis.Add(new Importelement(new Layoutelement
            {
                Name = $"Bild {nummer}",
                Typ = Elementtyp.Bild,
                Bild = png,
                X = rahmen.Left * PtZuMm,
                Y = (seitenhoehe - rahmen.Top) * PtZuMm,
                Breite = rahmen.Width * PtZuMm,
                Hoehe = rahmen.Height * PtZuMm,
                Seiten = nachPaginierung,
                NurMitBriefkopf = true,
            }, $"Bild {nummer} ({rahmen.Width * PtZuMm:0} × {rahmen.Height * PtZuMm:0} mm, z. B. Logo)", true));
        }

        // Linien: keine Balken, im Briefbogen aber ueblich. Waagerechte wie senkrechte.
        try
        {
            foreach (var pfad in page.Paths)
            {
                PdfRectangle? rahmen;
                try
                {
                    rahmen = pfad.GetBoundingRectangle();
                }
                catch (Exception)
                {
                    continue;
                }
                if (rahmen == null) continue;
                var breite = rahmen.Value.Width;
                var dicke = rahmen.Value.Height;
                var waagerecht = dicke <= 2 && breite >= 5;
                var senkrecht = breite <= 2 && dicke >= 5;
                if (!waagerecht && !senkrecht) continue;
                ergebnis.Add(new Importelement(new Layoutelement
                {
                    Name = "Linie",
                    Typ = Elementtyp.Linie,
                    X = rahmen.Value.Left * PtZuMm,
                    Y = (seitenhoehe - rahmen.Value.Top) * PtZuMm,
                    Breite = waagerecht ? breite * PtZuMm : 0,
                    Hoehe = senkrecht ? dicke * PtZuMm : 0,
                    Linienstaerke = Math.Max(0.25, waagerecht ? dicke : breite),
                    Seiten = nachPaginierung,
                    NurMitBriefkopf = true,
                }, $"Linie bei {(seitenhoehe - rahmen.Value.Top) * PtZuMm:0} mm von oben", true));
            }
        }
        catch (Exception)
        {
            // Pfade sind bei manchen Quellen fehlerhaft; ein fehlender Strich ist kein Abbruchgrund.
        }

        return ergebnis;
    }

    private static Importelement TextElement(List<Word> woerter, double seitenhoehe)
    {
        // Schriftart, -groesse und -farbe kommen vom ersten Zeichen; Teilmengenpraefix
        // (z. B. „ABCDEF+“) und Stilsilben am Ende werden fuer die Schriftfamilie abgeschnitten.
        var buchstabe = woerter[0].Letters[0];
        var x = woerter.Min(w => w.BoundingBox.Left);
        var rechts = woerter.Max(w => w.BoundingBox.Right);
        var oben = woerter.Max(w => w.BoundingBox.Top);
        var unten = woerter.Min(w => w.BoundingBox.Bottom);
        var text = string.Join(" ", woerter.Select(w => w.Text));
        var (schrift, fett, kursiv) = Schriftart(buchstabe.FontName ?? "");
        // Vorausgewaehlt nur im Kopf (weniger als 60 mm von oben) oder im Fuss (mehr als 250 mm von oben).
        var yMm = (seitenhoehe - oben) * PtZuMm;
        var ausserhalbRechenbereichs = yMm < 60 || yMm > 250;
        return new Importelement(new Layoutelement
        {
            Name = text.Length > 30 ? text[..30] + "…" : text,
            Typ = Elementtyp.Text,
            Text = text,
            X = x * PtZuMm,
            Y = yMm,
            Breite = Math.Max(5, (rechts - x) * PtZuMm + 2),
            Hoehe = Math.Max(3, (oben - unten) * PtZuMm + 1.5),
            Schrift = schrift,
            Groesse = Math.Round(buchstabe.PointSize * 2) / 2,
            Fett = fett,
            Kursiv = kursiv,
            Farbe = Farbe(buchstabe),
            Seiten = Seitenwahl.AlleSeiten,
            NurMitBriefkopf = true,
        }, $"Text „{text}“ ({buchstabe.PointSize:0.#} pt, {yMm:0} mm von oben)", ausserhalbRechenbereichs);
    }

    private static string Farbe(UglyToad.PdfPig.Content.Letter buchstabe)
    {
        try
        {
            var (r, g, b) = buchstabe.Color.ToRGBValues();
            return $"#{(int)(r * 255):X2}{(int)(g * 255):X2}{(int)(b * 255):X2}";
        }
        catch (Exception)
        {
            return "#000000";
        }
    }

    /// <summary>Schriftfamilie, Fett und Kursiv aus dem PDF-Schriftnamen; Subset-Praefix und PostScript-Suffixe fallen weg.</summary>
    public static (string Schrift, bool Fett, bool Kursiv) Schriftart(string pdfName)
    {
        var name = Teilmengenpraefix().Replace(pdfName, "");
        var fett = name.Contains("Bold", StringComparison.OrdinalIgnoreCase)
                   || name.Contains("Black", StringComparison.OrdinalIgnoreCase);
        var kursiv = name.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                     || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        var familie = name.Split('-', ',')[0];
        familie = Regex.Replace(familie, "(PSMT|MT|PS)$", "");
        familie = familie.Replace(" ", "") switch
        {
            "TimesNewRoman" => "Times New Roman",
            "CourierNew" => "Courier New",
            "SegoeUI" => "Segoe UI",
            "LiberationSans" => "Arial",
            "LiberationSerif" => "Times New Roman",
            "LiberationMono" => "Courier New",
            "" => "Arial",
            _ => familie.Contains(' ') ? familie : Regex.Replace(familie, "(?<=[a-z])(?=[A-Z])", " "),
        };
        return (familie, fett, kursiv);
    }
}
