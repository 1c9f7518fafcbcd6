/*
 * Builds a printable A4 MigraDoc document for a Beleg from its data, the company, the computed
 * totals, a letterhead setting and a freely editable layout. Erzeuge bundles every input into one
 * Kontext record that all builders read. When a long item list needs carry-over rows, it first
 * builds a measuring copy in which each item is its own tagged table. SeitenDerPositionen renders
 * that copy to learn which page each item lands on, and the page breaks derived from it are passed
 * into a second build. Baue lays out the headers and footers, the frames placed at absolute
 * positions, the item table, the totals, the payment text and the QR code. Letterhead PDFs are
 * cached in a temp folder, and each measuring render runs under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;
using ERechnung.Core.Zahlung;
using ERechnung.Export.ERechnung;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Die frei anpassbare Standardvorlage für Belege als MigraDoc-Dokument. Zusatzelemente stehen an
/// absoluten Positionen (Millimeter) auf der Seite.
/// </summary>
public static class StandardLayout
{
    /// <summary>
    /// Fallback font for the Normal style, used when the layout names no font of its own.
    /// </summary>
    public const string Schrift = "Arial";
    /// <summary>
    /// German culture, so every amount and date uses a dot for thousands and a comma for decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Breite des QR-Codes im Inhalt (Millimeter).</summary>
    public const double QrBreiteMm = 30;
    /// <summary>
    /// Height of the logo in the standard header; its width follows from the image's aspect ratio.
    /// </summary>
    public const double LogoHoeheMm = 15;

    /// <summary>Alles, was die Bausteine der Vorlage zum Setzen eines Belegs brauchen.</summary>
    private sealed record Kontext(Beleg B, Firma F, Belegsummen S, Briefkopf Bk, Layoutdefinition L, Textkontext T,
        IReadOnlyList<Rechnungsverweis> Abzuege)
    {
        /// <summary>
        /// Usable text width in millimetres between the side margins of a 210 mm wide A4 page. For
        /// example, margins of 25 and 20 give 165 mm. The item table, the totals table and the
        /// footer columns are all sized from this value.
        /// </summary>
        public double Breite => 210 - L.RandLinks - L.RandRechts;
    }

    /// <summary>
    /// Entry point, which returns an unrendered document. Passing null for the letterhead or the
    /// layout falls back to the full letterhead and a default layout.
    /// </summary>
    public static MigraDoc.DocumentObjectModel.Document Erzeuge(Beleg b, Firma f, Belegsummen s,
        Briefkopf? briefkopf = null, IReadOnlyList<Rechnungsverweis>? abzuege = null, Layoutdefinition? layout = null)
    {
        // The Textkontext is built once here and shared by every placeholder substitution in the
        // document.
        var k = new Kontext(b, f, s, briefkopf ?? Briefkopf.Vollstaendig, layout ?? new Layoutdefinition(), new Textkontext(b, f, s),
            abzuege);

        // Bei längeren Positionslisten steht an jedem Seitenumbruch ein Übertrag. Wo die Seiten
        // umbrechen, liefert eine vorlaufende Fassung des Dokuments, in der jede Position eine
        // eigene Tabelle ist.
        if (k.L.UebertragAnzeigen && b.Art is not (Belegart.Lieferschein or Belegart.Mahnung) &&
            b.Positionen.Count(p => p.Art == Positionsart.Leistung) > 8)
        {
            // Only reached when carry-over rows are enabled, the Beleg is neither a delivery note
            // nor a reminder, and it has more than eight service items. An empty list, unlike
            // null, switches Positionen into measuring mode, where every item gets its own table
            // tagged with its index.
            var ermittelt = Baue(k, umbrueche: []);
            // Maps each item index in Reihenfolge order to the page on which its table starts.
            var seitenJePosition = SeitenDerPositionen(ermittelt);
            // If every item ends up on the same page, no carry-over rows are needed, and the plain
            // build at the end is used.
            if (seitenJePosition.Values.Distinct().Count() > 1)
            {
                var umbrueche = new List<int>();
                // Groups the items by page and skips the first page, so every later page yields
                // exactly one break.
                foreach (var gruppe in seitenJePosition.GroupBy(x => x.Value).OrderBy(g => g.Key).Skip(1))
                {
                    // Places the break two items before the first item measured on the next page,
                    // which leaves room for the carry-over row added at the bottom. Each break is
                    // at least one past the previous break. Example: the first items found on
                    // pages 2 and 3 are items 10 and 26, so the breaks become max(8, 1) = 8 and
                    // max(24, 9) = 24.
                    var umbruch = Math.Max(gruppe.Min(x => x.Key) - 2, (umbrueche.Count > 0 ? umbrueche[^1] : 0) + 1);
                    if (umbruch > 0) umbrueche.Add(umbruch);
                }

                // The final build inserts a page break and carry-over rows before each listed
                // index.
                return Baue(k, umbrueche.Distinct().ToList());
            }
        }

        // No measuring pass: a single continuous table, with no carry-over rows.
        return Baue(k, null);
    }

    /// <summary>Welche Druckseite jede Positionszeile beginnt — aus einer vorlaufenden Fassung des
    /// Dokuments gemessen, deren Seitenzahlen der Renderer tatsächlich liefert.</summary>
    private static Dictionary<int, int> SeitenDerPositionen(Document doc)
    {
        // Nur ein Renderlauf zur Zeit (siehe PdfA3.Sperre).
        lock (PdfA3.Sperre)
        {
            // Fonts must be set up before the renderer lays out any text; otherwise the measured
            // page breaks would not match.
            PdfA3.SchriftenEinrichten();
            // Renders a clone, so the measuring document passed in is left unchanged.
            var renderer = new MigraDoc.Rendering.DocumentRenderer(doc.Clone());
            // PrepareDocument performs the full layout, and only after it are the page count and
            // the objects on each page available.
            renderer.PrepareDocument();
            var seiten = new Dictionary<int, int>();
            for (var seite = 1; seite <= renderer.FormattedDocument.PageCount; seite++)
                foreach (var o in renderer.GetDocumentObjectsFromPage(seite))
                    if (o is Table && o.Tag is int index) seiten.TryAdd(index, seite);
            return seiten;
        }
    }

    /// <summary>
    /// Builds the complete document in one pass. The value of umbrueche selects the table mode:
    /// null builds one continuous table, an empty list builds the measuring form, and a non-empty
    /// list inserts page breaks at those item indices.
    /// </summary>
    private static Document Baue(Kontext k, List<int>? umbrueche)
    {
        var b = k.B;
        var f = k.F;
        var gestaltung = k.L;
        var doc = new Document();
        doc.Info.Title = $"{Belegtexte.Titel(b)} {b.Nummer}";
        doc.Info.Author = f.Name;
        doc.Info.Subject = $"{Belegtexte.Titel(b)} {b.Nummer} an {b.EmpfaengerFirma ?? b.EmpfaengerName}";
        // Sample documents are marked by a fixed keyword in the PDF metadata.
        if (b.IstMuster) doc.Info.Keywords = "AVO-Kontor:Musterrechnung";

        // Font settings on the Normal style are inherited by every paragraph and table that does
        // not set its own.
        var normal = doc.Styles["Normal"]!;
        normal.Font.Name = string.IsNullOrWhiteSpace(gestaltung.Schrift) ? Schrift : gestaltung.Schrift;
        normal.Font.Size = gestaltung.Schriftgroesse;

        var (obenR, kopfH) = gestaltung.EffektiveRaender(true);
        var (untenR, fussH) = gestaltung.EffektiveRaender(false);
        var section = doc.AddSection();
        var ps = section.PageSetup;
        ps.PageFormat = PageFormat.A4;
        ps.TopMargin = Unit.FromMillimeter(untenR);
        ps.LeftMargin = Unit.FromMillimeter(gestaltung.RandLinks);
        ps.RightMargin = Unit.FromMillimeter(gestaltung.RandRechts);
        ps.BottomMargin = Unit.FromMillimeter(Math.Max(fussH, kopfH));
        ps.HeaderDistance = Unit.FromMillimeter(10);
        ps.FooterDistance = Unit.FromMillimeter(8);
        // The first page gets its own header and footer, so the loop below fills both the
        // first-page set and the set used for the following pages.
        ps.DifferentFirstPageHeaderFooter = true;

        // Legal footer text. The Beleg's own template is used when it has one; otherwise the
        // default template with company placeholders is used. The result may be blank, and both
        // places that print it check for that first.
        var pflicht = Platzhalter.Ersetze(b.Pflichtangabentext ?? "{Firma.Name} · {Firma.Strasse} · {Firma.Plz} {Firma.Ort}[[ · Geschäftsführung: {Firma.Geschaeftsfuehrer}]][[ · {Firma.Handelsregister}]]\n[[Steuernummer {Firma.Steuernummer}]][[ · USt-IdNr. {Firma.UStIdNr}]]\n[[Bankverbindung: [[{Firma.Bank} · ]]IBAN {Firma.Iban}[[ · BIC {Firma.Bic}]]]]", k.T);

        // Kopf- und Fußzeile, für die erste Seite und die Folgeseiten.
        foreach (var erste in new[] { true, false })
        {
            var kopf = erste ? section.Headers.FirstPage : section.Headers.Primary;
            var fusszeile = erste ? section.Footers.FirstPage : section.Footers.Primary;

            // The letterhead background goes into the header before the layout elements and the
            // standard header are added.
            Hintergrund(kopf, k, erste);

            // Feste Zusatzelemente — gelten nur, wenn sie zu dieser Seite passen.
            foreach (var e in gestaltung.Elemente.Where(e => e.AufSeite(erste))) Element(kopf, e, k);

            // The standard header, with the logo or the company name, is only added when the
            // layout asks for it.
            if (gestaltung.StandardKopf) Kopf(kopf, k);
            // The footer is always built. Fuss itself decides which of the legal text, the company
            // table and the page number appear.
            Fuss(fusszeile, k, pflicht);
        }

        // Anschriftfeld — die Empfängeradresse an einer festen Stelle im Fenster.
        if (gestaltung.AnschriftfeldAnzeigen)
        {
            // The address frame belongs to the section body but is positioned relative to the
            // page, so it appears once, on the first page.
            var frame = section.AddTextFrame();
            Seitenposition(frame, gestaltung.AnschriftX, gestaltung.AnschriftY, gestaltung.AnschriftBreite, gestaltung.AnschriftHoehe);
            if (gestaltung.AbsenderzeileAnzeigen)
            {
                // A small sender line above the address, meant to be visible in a window envelope.
                var zeile = frame.AddParagraph($"{f.Name} · {f.Strasse} · {f.Plz} {f.Ort}");
                zeile.Format.Font.Size = 7;
                zeile.Format.SpaceAfter = Unit.FromMillimeter(3);
            }
            var p = frame.AddParagraph();
            // Blank address parts are skipped. For any country other than DE, the country code is
            // put in front of the postcode: Land "AT", Plz "1010" and Ort "Wien" give "AT-1010
            // Wien", while Land "DE" gives "10115 Berlin".
            foreach (var z in new[] { b.EmpfaengerFirma, b.EmpfaengerName, b.EmpfaengerAdresszusatz, b.EmpfaengerStrasse,
                     ((b.EmpfaengerLand != "DE" ? b.EmpfaengerLand + "-" : "") + b.EmpfaengerPlz + " " + b.EmpfaengerOrt).Trim() }
                     .Where(z => !string.IsNullOrWhiteSpace(z)))
            {
                p.AddText(z);
                // Every address line, including the last, ends with a line break.
                p.AddLineBreak();
            }
        }

        // Infoblock — Belegdaten, ebenfalls positioniert.
        if (gestaltung.InfoblockAnzeigen)
        {
            var frame = section.AddTextFrame();
            Seitenposition(frame, gestaltung.InfoX, gestaltung.InfoY, gestaltung.InfoBreite, gestaltung.InfoHoehe);
            var tab = frame.AddTable();
            // Splits the info block into a label column and a right-aligned value column that
            // together fill the frame. A width of 80 mm gives 39.5 and 40.5 mm.
            tab.AddColumn(Unit.FromMillimeter(gestaltung.InfoBreite / 2 - 0.5));
            tab.AddColumn(Unit.FromMillimeter(gestaltung.InfoBreite / 2 + 0.5));
            // The label and value pairs come from the layout, so which data appears here depends
            // on Layoutinhalte.Infozeilen.
            foreach (var (wort, wert) in Layoutinhalte.Infozeilen(gestaltung, b, f, k.S, k.T))
            {
                var r = tab.AddRow();
                r.Cells[0].AddParagraph(wort);
                r.Cells[1].AddParagraph(wert).Format.Alignment = ParagraphAlignment.Right;
            }
        }

        // Der Abstand bis zum Textbeginn auf der ersten Seite.
        section.AddParagraph().Format.SpaceBefore = Unit.FromMillimeter(Math.Max(0, obenR - untenR));

        // Belegbetreff und Kopftext — auf jeder Rechnung, unabhängig vom Kopf.
        var titel = section.AddParagraph($"{Belegtexte.Titel(b)} {b.Nummer}");
        // The title, made of the document type and its number, is always printed, whatever the
        // letterhead settings are.
        titel.Format.Font.Size = 14;
        titel.Format.Font.Bold = true;
        titel.Format.SpaceAfter = Unit.FromMillimeter(4);

        // The subject and the header text both go through placeholder substitution and keep their
        // line breaks through Mehrzeilig.
        if (!string.IsNullOrWhiteSpace(b.Betreff))
            Mehrzeilig(section.AddParagraph(), Platzhalter.Ersetze(b.Betreff, k.T)).Format.SpaceAfter = Unit.FromMillimeter(3);
        if (!string.IsNullOrWhiteSpace(b.Kopftext))
            Mehrzeilig(section.AddParagraph(), Platzhalter.Ersetze(b.Kopftext, k.T)).Format.SpaceAfter = Unit.FromMillimeter(4);

        // Positionen (bzw. Aufstellung einer Zahlungserinnerung).
        if (b.Art == Belegart.Mahnung)
            MahnPositionen(section, k);
        else
        {
            // Reminders print their own summary list with a grand total instead, so only other
            // document types get the item table and the totals block.
            Positionen(section, k, umbrueche);
            Summen(section, k);
        }

        // Steuerhinweise und Leistungsdatum/-zeitraum.
        var fuss = section.AddParagraph();
        fuss.Format.SpaceBefore = Unit.FromMillimeter(5);
        // Each tax note comes from the computed totals and goes on its own line.
        foreach (var z in k.S.Steuerhinweise) { fuss.AddText(z); fuss.AddLineBreak(); }
        // The default service-date sentence only appears on invoices that are not yet finalised
        // and have neither a start nor an end service date.
        if (b.IstRechnungsbeleg && !b.IstFestgeschrieben && b.LeistungsdatumVon == null && b.LeistungsdatumBis == null)
        {
            fuss.AddText("Das Leistungsdatum entspricht dem Rechnungsdatum.");
            fuss.AddLineBreak();
        }

        // Zahlungstext und QR-Code.
        var hatZahlung = (b.IstRechnungsbeleg || b.Art == Belegart.Mahnung) && k.S.Zahlbetrag > 0;
        if (hatZahlung)
        {
            fuss.AddLineBreak();
            // If the Beleg has no payment text of its own, the standard template for its type is
            // used, with placeholders substituted.
            Mehrzeilig(fuss, Platzhalter.Ersetze(b.Zahlungstext ?? Zahlungstexte.Standardvorlage(b), k.T));
        }

        if (!string.IsNullOrWhiteSpace(b.Fusstext))
            Mehrzeilig(section.AddParagraph(), Platzhalter.Ersetze(b.Fusstext, k.T)).Format.SpaceBefore = Unit.FromMillimeter(4);

        // Der QR-Code im Inhalt — nur, wenn kein Layoutelement «QR-Code» ihn schon trägt.
        // Fehlt die Rechnungsnummer noch, bleibt sein Platz reserviert.
        var layoutHatQr = gestaltung.Elemente.Any(e => e.Typ == Elementtyp.GiroCode && e.Gilt(b, k.F) && !(e.NurMitBriefkopf && !k.Bk.MitBriefkopf));
        // Only one QR code is drawn: when a layout element of type QR code applies to this print,
        // the code goes there instead of into the content.
        var epcText = hatZahlung && k.F.QrCodeDrucken && gestaltung.QrCodeImInhalt && !layoutHatQr
            ? EpcQrCode.Erzeuge(b, k.F, k.S) : null;
        // A placeholder is shown instead of a code only when every condition for the content QR
        // code holds and the code could be made, and no code was produced because the Beleg still
        // lacks its number.
        var platzhalter = k.F.QrCodeDrucken && hatZahlung && gestaltung.QrCodeImInhalt && !layoutHatQr
                          && epcText == null && EpcQrCode.OhneNummer(b) && EpcQrCode.Moeglich(b, k.F, k.S);
        if (epcText != null || platzhalter)
        {
            // The caption is added even when it is empty, so the spacing above the QR area stays
            // the same.
            var beschriftung = section.AddParagraph(string.IsNullOrWhiteSpace(gestaltung.QrCodeText) ? "" : gestaltung.QrCodeText.Trim());
            beschriftung.Format.Alignment = ParagraphAlignment.Center;
            beschriftung.Format.SpaceBefore = Unit.FromMillimeter(6);
            beschriftung.Format.SpaceAfter = Unit.FromMillimeter(1.5);
            // KeepWithNext keeps the caption on the same page as the code or the placeholder below
            // it.
            beschriftung.Format.KeepWithNext = true;
            beschriftung.Format.Font.Bold = true;

            if (epcText == null)
            {
                // A dashed, fixed-size box takes the QR code's place, so the layout does not shift
                // once the real code is generated.
                QrPlatzhalter(section.AddTable(), QrBreiteMm);
            }
            else
            {
                var zeile = section.AddParagraph();
                zeile.Format.Alignment = ParagraphAlignment.Center;
                // The EPC text is turned into a PNG image and centred at the fixed QR width, with
                // its height following from the locked aspect ratio.
                var qr = zeile.AddImage(PdfBild.Quelle(QrBild.Png(epcText), "Der QR-Code"));
                qr.LockAspectRatio = true;
                qr.Width = Unit.FromMillimeter(QrBreiteMm);
            }
        }

        // Pflichtangaben unter dem Text — am Seitenende stehen sie schon im Fuß.
        if (k.Bk.Pflichtangaben == Pflichtangabenposition.UnterDemText && !string.IsNullOrWhiteSpace(pflicht))
        {
            // The legal text goes here only when the letterhead puts it under the text; with the
            // page-end setting, Fuss adds it to the footer instead.
            var p2 = Mehrzeilig(section.AddParagraph(), pflicht);
            p2.Format.Font.Size = 8;
            p2.Format.SpaceBefore = Unit.FromMillimeter(8);
            p2.Format.Borders.Top.Width = 0.5;
            p2.Format.Borders.DistanceFromTop = Unit.FromMillimeter(1.5);
            // KeepTogether stops the legal block from being split across two pages.
            p2.Format.KeepTogether = true;
        }

        return doc;
    }

    /// <summary>Der Platzhalter für den QR-Code, solange es noch keinen Code gibt: Der Code wird erst
    /// beim Festschreiben erzeugt, zusammen mit der Rechnungsnummer.</summary>
    private static void QrPlatzhalter(Table container, double groesseMm)
    {
        // One square cell of the given size, centred in the text column. For 30 mm, this is a 30 ×
        // 30 mm box.
        container.Rows.Alignment = RowAlignment.Center;
        container.AddColumn(Unit.FromMillimeter(groesseMm));
        var r = container.AddRow();
        r.Height = Unit.FromMillimeter(groesseMm);
        // Exactly fixes the row height, so the hint text cannot make the box taller than it is
        // wide.
        r.HeightRule = RowHeightRule.Exactly;
        r.VerticalAlignment = VerticalAlignment.Center;
        r.Shading.Color = new Color(245, 245, 245);
        container.Borders.Color = new Color(150, 150, 150);
        container.Borders.Width = 0.75;
        container.Borders.Style = MigraDoc.DocumentObjectModel.BorderStyle.DashSmallGap;
        var p = r.Cells[0].AddParagraph("QR-Code wird beim Festschreiben erzeugt");
        p.Format.Alignment = ParagraphAlignment.Center;
        p.Format.Font.Size = 7;
        p.Format.Font.Color = new Color(110, 110, 110);
        // The side indents keep the wrapped hint text off the dashed border.
        p.Format.LeftIndent = p.Format.RightIndent = Unit.FromMillimeter(2);
    }

    /// <summary>Setzt einen Beschriftungsrahmen auf absolute Seitenkoordinaten (Millimeter).</summary>
    private static void Seitenposition(TextFrame frame, double x, double y, double breite, double hoehe)
    {
        // Both coordinates are measured from the page edge, not from the margins or the
        // surrounding paragraph.
        frame.RelativeVertical = RelativeVertical.Page;
        frame.RelativeHorizontal = RelativeHorizontal.Page;
        frame.Top = Unit.FromMillimeter(y);
        frame.Left = Unit.FromMillimeter(x);
        // A width or height of zero or less is raised to 0.1 mm, because a frame with no size
        // could not be laid out.
        frame.Width = Unit.FromMillimeter(Math.Max(0.1, breite));
        frame.Height = Unit.FromMillimeter(Math.Max(0.1, hoehe));
    }

    // --- Hilfen ---

    public static string Euro(decimal d) => d.ToString("#,##0.00", De) + " €";
    /// <summary>
    /// Up to four decimal places with no trailing zeros, for example 2.5 gives "2,5", 3 gives "3"
    /// and 1.23456 gives "1,2346".
    /// </summary>
    private static string Zahl(decimal d) => d.ToString("#,##0.####", De);

    /// <summary>
    /// Turns a "#RRGGBB" string into a colour. Null, blank, values shorter than seven characters
    /// and values without a leading '#' give the fallback colour. Only the first six hex digits are
    /// read, so any extra characters are ignored.
    /// </summary>
    private static MigraDoc.DocumentObjectModel.Color Farbe(string? hex, MigraDoc.DocumentObjectModel.Color standard)
    {
        // Checking the length first makes sure that all three two-character substrings below
        // exist.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length < 7 || hex[0] != '#') return standard;
        try
        {
            // A pair that is not valid hex, such as "G1", throws a FormatException, and the catch
            // turns it into the fallback colour.
            return new MigraDoc.DocumentObjectModel.Color(Convert.ToByte(hex.Substring(1, 2), 16),
                Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));
        }
        catch (FormatException) { return standard; }
    }

    // --- Erweiterungselemente ---

    /// <summary>Legt das Briefpapier-Bild hinter die ganze Seite — das Bild wird auf das Blatt gestreckt,
    /// ein weißer Briefbogen mit eigenem Rand läuft also mit. Die Positionen der anderen Elemente liegen
    /// absolut auf der Seite, deshalb ist mit dem Briefpapier eine entworfene Vorlage ratsam.</summary>
    private static void Hintergrund(HeaderFooter kopf, Kontext k, bool erste)
    {
        // Called once for the first-page header and once for the following-page header, so each
        // can use a different page of the letterhead PDF.
        var g = k.L;
        // With this flag set, printing without a letterhead also leaves out the background.
        if (g.HintergrundNurMitBriefkopf && !k.Bk.MitBriefkopf) return;

        // Die PDF-Seite wird 1:1 auf die A4-Seite gestreckt — ein Briefbogen mit eigenem Rand
        // läuft also mit. Liegt ein rasterisiertes Bild statt einer PDF vor, wird es genauso gestreckt.
        string? quelle = null;
        // A letterhead PDF takes priority over a raster image. When both are set, the image is
        // never used.
        if (g.HintergrundPdf is { Length: > 0 } pdf)
        {
            var datei = BriefpapierDatei(pdf);
            // The page suffix selects which page of the letterhead PDF is used. A configured page
            // of 0 or less is raised to 1.
            quelle = $"{datei}#{Math.Max(1, erste ? g.HintergrundSeiteErste : g.HintergrundSeiteFolge)}";
        }
        else if (g.HintergrundBild is { Length: > 0 } bytes)
            quelle = PdfBild.Quelle(bytes, "Das Briefpapier-Bild");
        if (quelle == null) return;

        var frame = kopf.AddTextFrame();
        // The frame covers the whole 210 × 297 mm sheet from its top-left corner, whatever the
        // page margins are.
        Seitenposition(frame, 0, 0, 210, 297);
        // Through wrapping lets the body text flow over the background instead of around it.
        frame.WrapFormat.Style = WrapStyle.Through;
        var img = frame.AddImage(quelle);
        img.Width = Unit.FromMillimeter(210);
        img.Height = Unit.FromMillimeter(297);
        // With the aspect ratio unlocked, the image is forced to exactly A4 size even if its own
        // proportions differ.
        img.LockAspectRatio = false;
    }

    /// <summary>Die Briefpapier-PDF wird einmal in den Programm-Unterordner des Temp-Verzeichnisses
    /// geschrieben — der Renderer will einen Dateinamen. Der Name trägt einen Fingerabdruck der Datei:
    /// Wird das Briefpapier geändert, gibt es eine neue Datei.</summary>
    private static string BriefpapierDatei(byte[] pdf)
    {
        var ordner = Path.Combine(Path.GetTempPath(), "AVO-Kontor", "Briefpapier");
        Directory.CreateDirectory(ordner);
        // The file name is the first 24 hex characters of the SHA-256 hash of the content.
        // Identical bytes always map to the same file, and different content gives a new name.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pdf)).Substring(0, 24);
        var datei = Path.Combine(ordner, hash + ".pdf");
        // An existing file with that name is reused rather than rewritten, so each letterhead
        // version is written once per temp folder.
        if (!File.Exists(datei)) File.WriteAllBytes(datei, pdf);
        return datei;
    }

    /// <summary>
    /// Draws one layout element into a header. Because header content repeats on every page that
    /// uses that header, the element appears on each such page. The shape, position and content all
    /// depend on the element type.
    /// </summary>
    private static void Element(HeaderFooter ziel, Layoutelement e, Kontext k)
    {
        // An element is skipped when it does not apply to this Beleg and company, or when it is
        // restricted to letterhead prints and this print has none.
        if (!e.Gilt(k.B, k.F) || e.NurMitBriefkopf && !k.Bk.MitBriefkopf) return;
        var standardFarbe = new MigraDoc.DocumentObjectModel.Color(0, 0, 0);

        var tf = ziel.AddTextFrame();
        // Elements overlap the body text and do not push it aside.
        tf.WrapFormat.Style = WrapStyle.Through;
        // Randlos zeichnen.
        tf.MarginLeft = tf.MarginRight = tf.MarginTop = tf.MarginBottom = 0;
        // Line widths are given in points and converted to millimetres at 25.4 / 72, so 1 pt gives
        // about 0.35 mm. The minimum is 0.1 mm.
        var linie = Math.Max(0.1, e.Linienstaerke * 25.4 / 72);

        switch (e.Typ)
        {
            case Elementtyp.Linie:
                // Hochkant- oder Querrichtung verlangen einen Strich etwas Breite — schmaler geht unter.
                var quer = e.Breite >= e.Hoehe;
                Seitenposition(tf, e.X, e.Y, quer ? e.Breite : linie, quer ? linie : e.Hoehe);
                tf.FillFormat.Color = Farbe(e.Farbe, standardFarbe);
                break;
            case Elementtyp.Rechteck:
                Seitenposition(tf, e.X, e.Y, e.Breite, e.Hoehe);
                // A rectangle gets a border in the element's colour, and a fill only when one is
                // configured.
                tf.LineFormat.Width = Unit.FromPoint(e.Linienstaerke);
                tf.LineFormat.Color = Farbe(e.Farbe, standardFarbe);
                if (!string.IsNullOrWhiteSpace(e.Fuellung)) tf.FillFormat.Color = Farbe(e.Fuellung, standardFarbe);
                break;
            case Elementtyp.Bild:
                // An element with no image data is skipped, and no frame position is set for it.
                if (e.Bild is not { Length: > 0 }) break;
                Seitenposition(tf, e.X, e.Y, e.Breite, e.Hoehe);
                var bild = tf.AddImage(PdfBild.Quelle(e.Bild, $"Das Bild „{e.Name ?? "Bild"}“"));
                bild.LockAspectRatio = true;
                // Only the width is set, so the image height follows from its own proportions and
                // may differ from the element's height.
                bild.Width = Unit.FromMillimeter(e.Breite);
                break;
            case Elementtyp.GiroCode:
                // The QR element follows the company's QR setting and a positive amount due.
                // Unlike the content QR code, it does not check the document type.
                var epc = k.F.QrCodeDrucken && k.S.Zahlbetrag > 0 ? EpcQrCode.Erzeuge(k.B, k.F, k.S) : null;
                // Ohne Nummer auf dem Beleg bleibt der Platz reserviert.
                var platzhalter = epc == null && k.F.QrCodeDrucken && EpcQrCode.OhneNummer(k.B)
                                  && EpcQrCode.Moeglich(k.B, k.F, k.S);
                if (epc == null && !platzhalter) break;
                // Exakt am Rechteck ausrichten; die optionale Beschriftung darüber braucht ein wenig mehr Platz.
                var qt = string.IsNullOrWhiteSpace(k.L.QrCodeText) ? null : k.L.QrCodeText.Trim();
                // The frame is 10 mm wider on each side so the caption has room to centre, and it
                // is as tall as it is wide because the code is square. A caption adds 5 mm above.
                // Example: X 150, Y 240, width 30 with a caption give a frame at 140, 235
                // measuring 50 × 35 mm.
                Seitenposition(tf, e.X - 10, e.Y - (qt == null ? 0 : 5),
                    e.Breite + 20, e.Breite + (qt == null ? 0 : 5));
                if (qt != null)
                {
                    var txt = tf.AddParagraph(qt);
                    txt.Format.Font.Size = 7;
                    txt.Format.Alignment = ParagraphAlignment.Center;
                    txt.Format.SpaceAfter = Unit.FromMillimeter(1);
                }
                // Without a generated code, the dashed placeholder box is drawn at the element's
                // width.
                if (epc == null) { QrPlatzhalter(tf.AddTable(), e.Breite); break; }
                var p = tf.AddParagraph();
                p.Format.Alignment = ParagraphAlignment.Center;
                var qr = p.AddImage(PdfBild.Quelle(QrBild.Png(epc), "Der QR-Code"));
                qr.LockAspectRatio = true;
                qr.Width = Unit.FromMillimeter(e.Breite);
                break;
            case Elementtyp.Firmenlogo:
                Seitenposition(tf, e.X, e.Y, e.Breite, e.Hoehe);
                // The logo is only drawn when the company has one and the letterhead setting
                // includes the logo. Otherwise the company name is printed instead.
                if (k.F.Logo is { Length: > 0 } logo && k.Bk.Logo)
                {
                    var p3 = tf.AddParagraph();
                    p3.Format.Alignment = Ausrichten(e.Ausrichtung);
                    var img = p3.AddImage(PdfBild.Quelle(logo, "Das Firmenlogo"));
                    img.LockAspectRatio = true;
                    img.Height = Unit.FromMillimeter(e.Hoehe);
                    // Ist das Logo bei dieser Höhe zu breit für den Rahmen, nach der Breite ausrichten.
                    var (w, hp) = PdfBild.Groesse(logo);
                    // Checks whether scaling the logo to the box height would make it too wide. A
                    // 400 × 100 image at a height of 15 mm would be 60 mm wide, so in a 50 mm box
                    // it is scaled to 50 mm wide instead, which makes it 12.5 mm high.
                    if (hp > 0 && e.Hoehe * w / hp > e.Breite)
                    {
                        // Clearing the height lets the locked aspect ratio work it out from the
                        // width.
                        img.Height = Unit.Empty;
                        img.Width = Unit.FromMillimeter(e.Breite);
                    }
                }
                else
                {
                    var p2 = Formatiere(tf.AddParagraph(), e, standardFarbe);
                    p2.Format.Font.Bold = true;
                    // The name fallback is always bold and never smaller than 13 pt, even when the
                    // element sets a smaller size.
                    p2.Format.Font.Size = Math.Max(e.Groesse, 13);
                    p2.AddText(k.F.Name);
                }
                break;
            case Elementtyp.Firmenangaben:
                Seitenposition(tf, e.X, e.Y, e.Breite, e.Hoehe);
                // In column mode the company fields are grouped and placed in a one-row table with
                // one column per group. An empty grouping draws nothing.
                if (e.Anordnung == Firmenanordnung.Spalten)
                {
                    var gruppen = Layoutinhalte.Firmengruppen(k.F, e.Firmenfelder);
                    if (gruppen.Count == 0) break;
                    var tabelle = tf.AddTable();
                    tabelle.Format.Font.Size = e.Groesse;
                    tabelle.Format.Font.Color = Farbe(e.Farbe, standardFarbe);
                    if (!string.IsNullOrWhiteSpace(e.Schrift)) tabelle.Format.Font.Name = e.Schrift;
                    foreach (var bm in Layoutinhalte.Spaltenbreiten(gruppen, e.Breite, e.Groesse))
                        tabelle.AddColumn(Unit.FromMillimeter(bm));
                    var zeile = tabelle.AddRow();
                    for (var i = 0; i < gruppen.Count; i++)
                        Zelle(zeile.Cells[i], gruppen[i].ToArray());
                }
                else
                    Mehrzeilig(Formatiere(tf.AddParagraph(), e, standardFarbe), Layoutinhalte.Firmentext(k.F, e));
                break;
            case Elementtyp.Text:
            case Elementtyp.Seitenzahl:
                Seitenposition(tf, e.X, e.Y, e.Breite, e.Hoehe);
                var p4 = Formatiere(tf.AddParagraph(), e, standardFarbe);
                // A page-number element with no text of its own uses the default "Seite {Seite}
                // von {Seiten}".
                var inhalt = e.Typ == Elementtyp.Seitenzahl
                    ? (string.IsNullOrWhiteSpace(e.Text) ? "Seite {Seite} von {Seiten}" : e.Text!)
                    : e.Text ?? "";
                // Placeholders are substituted first. Any {Seite} or {Seiten} markers left
                // afterwards become live page fields.
                TextMitSeitenfeldern(p4, Platzhalter.Ersetze(inhalt, k.T) ?? "");
                break;
        }
    }

    /// <summary>
    /// Any alignment value that is neither Mitte nor Rechts falls back to left-aligned.
    /// </summary>
    private static ParagraphAlignment Ausrichten(Ausrichtung a) => a switch
    {
        Ausrichtung.Mitte => ParagraphAlignment.Center,
        Ausrichtung.Rechts => ParagraphAlignment.Right,
        _ => ParagraphAlignment.Left,
    };

    /// <summary>
    /// Applies the element's font, size, style, colour and alignment to the paragraph, then returns
    /// it for chaining. An empty font name keeps the inherited one.
    /// </summary>
    private static MigraDoc.DocumentObjectModel.Paragraph Formatiere(MigraDoc.DocumentObjectModel.Paragraph p,
        Layoutelement e, MigraDoc.DocumentObjectModel.Color standard)
    {
        if (!string.IsNullOrWhiteSpace(e.Schrift)) p.Format.Font.Name = e.Schrift;
        p.Format.Font.Size = e.Groesse;
        p.Format.Font.Bold = e.Fett;
        p.Format.Font.Italic = e.Kursiv;
        p.Format.Font.Color = Farbe(e.Farbe, standard);
        p.Format.Alignment = Ausrichten(e.Ausrichtung);
        return p;
    }

    /// <summary>Zeilenumbrüche und die Feldzähler <c>{Seite}</c>/<c>{Seiten}</c> in einem Textelement.</summary>
    private static void TextMitSeitenfeldern(MigraDoc.DocumentObjectModel.Paragraph p, string text)
    {
        // Windows line endings are normalised first, so "\r\n" and "\n" both produce one line
        // break.
        var zeilen = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < zeilen.Length; i++)
        {
            if (i > 0) p.AddLineBreak();
            var rest = zeilen[i];
            while (rest.Length > 0)
            {
                var seite = rest.IndexOf("{Seite}", StringComparison.Ordinal);
                var seiten = rest.IndexOf("{Seiten}", StringComparison.Ordinal);
                // Finds whichever marker comes first in the rest of the line. The two markers
                // never overlap, because "{Seite}" ends in "}" where "{Seiten}" continues with
                // "n".
                var marke = new[] { seite, seiten }.Where(x => x >= 0).DefaultIfEmpty(-1).Min();
                if (marke < 0) { p.AddText(rest); break; }
                if (marke > 0) p.AddText(rest[..marke]);
                // Each marker is replaced by a field and removed from the rest of the line. For
                // example, "Seite {Seite} von {Seiten}" gives the text "Seite ", a page field, the
                // text " von " and a total-pages field.
                if (marke == seiten) { p.AddNumPagesField(); rest = rest[(marke + "{Seiten}".Length)..]; }
                else { p.AddPageField(); rest = rest[(marke + "{Seite}".Length)..]; }
            }
        }
    }

    /// <summary>
    /// The standard header is right-aligned. It shows the logo, or, when there is no logo, the
    /// company name.
    /// </summary>
    private static void Kopf(HeaderFooter kopf, Kontext k)
    {
        var f = k.F;
        var bk = k.Bk;
        var mitLogo = bk.Logo && f.Logo is { Length: > 0 };
        if (mitLogo)
        {
            var p = kopf.AddParagraph();
            p.Format.Alignment = ParagraphAlignment.Right;
            var img = p.AddImage(PdfBild.Quelle(f.Logo, "Das Firmenlogo"));
            img.LockAspectRatio = true;
            img.Height = Unit.FromMillimeter(LogoHoeheMm);
        }
        // The name text is only shown when there is no logo, so the two never appear together.
        if (bk.Kopfzeile && !mitLogo)
        {
            var p = kopf.AddParagraph();
            p.Format.Alignment = ParagraphAlignment.Right;
            p.AddFormattedText(f.Name, TextFormat.Bold).Font.Size = 13;
            if (!string.IsNullOrWhiteSpace(f.Namenszusatz)) { p.AddLineBreak(); p.AddText(f.Namenszusatz); }
        }
    }

    /// <summary>
    /// Called for the first-page footer and for the following-page footer, so both get the same
    /// content.
    /// </summary>
    private static void Fuss(HeaderFooter fuss, Kontext k, string pflicht)
    {
        var f = k.F;
        var bk = k.Bk;
        var gestaltung = k.L;
        if (bk.Pflichtangaben == Pflichtangabenposition.AmSeitenende && !string.IsNullOrWhiteSpace(pflicht))
        {
            var p = Mehrzeilig(fuss.AddParagraph(), pflicht);
            p.Format.Font.Size = 7;
            p.Format.Alignment = ParagraphAlignment.Center;
            p.Format.Borders.Top.Width = 0.5;
            p.Format.Borders.DistanceFromTop = Unit.FromMillimeter(1);
        }
        if (bk.Fusszeile && gestaltung.StandardFuss)
        {
            // Mit der effektiven Breite skalieren, damit die Summe der Spaltenbreiten exakt die
            // Innenbreite trifft — kein Überlauf bei anderem Rand, keine Restlücke bei engem Rand.
            var tab = fuss.AddTable();
            tab.Format.Font.Size = 7;
            // Scales the four base widths of 50, 45, 45 and 25 mm, which add up to 165 mm, to the
            // actual text width. With 170 mm the factor is about 1.03, so 50 becomes about 51.5
            // mm.
            var fak = k.Breite / 165;
            foreach (var mm in new[] { 50, 45, 45, 25 })
                tab.AddColumn(Unit.FromMillimeter(mm * fak));
            var zeile = tab.AddRow();
            zeile.TopPadding = Unit.FromMillimeter(1);
            zeile.Borders.Top.Width = 0.5;
            // Each cell gets its lines through Zelle, which drops blank values. Labels are only
            // added when their value is present, so no empty label lines appear.
            Zelle(zeile.Cells[0], f.Name, f.Namenszusatz, f.Strasse, f.Plz + " " + f.Ort,
                string.IsNullOrWhiteSpace(f.Geschaeftsfuehrer) ? null : "Geschäftsführung: " + f.Geschaeftsfuehrer);
            Zelle(zeile.Cells[1], string.IsNullOrWhiteSpace(f.Telefon) ? null : "Tel. " + f.Telefon, f.Email, f.Webseite, f.Handelsregister);
            Zelle(zeile.Cells[2], f.Bankname, string.IsNullOrWhiteSpace(f.Iban) ? null : "IBAN " + f.Iban, string.IsNullOrWhiteSpace(f.Bic) ? null : "BIC " + f.Bic);
            Zelle(zeile.Cells[3], string.IsNullOrWhiteSpace(f.Steuernummer) ? null : "St.-Nr. " + f.Steuernummer, string.IsNullOrWhiteSpace(f.UStIdNr) ? null : "USt-IdNr. " + f.UStIdNr);
        }
        // Die Seitenzahl nur, wenn keine Elementvorlage sie festlegt.
        if (gestaltung.Elemente.Any(e => e.Typ == Elementtyp.Seitenzahl)) return;
        var seite = fuss.AddParagraph();
        seite.Format.Alignment = ParagraphAlignment.Right;
        seite.Format.Font.Size = 7;
        seite.AddText("Seite ");
        seite.AddPageField();
        seite.AddText(" von ");
        seite.AddNumPagesField();
    }

    /// <summary>
    /// Keeps the line breaks of a multi-line text in one paragraph. Empty lines still produce a
    /// break, so blank lines are kept. Null or empty text leaves the paragraph unchanged, and the
    /// paragraph is returned for chaining.
    /// </summary>
    private static MigraDoc.DocumentObjectModel.Paragraph Mehrzeilig(MigraDoc.DocumentObjectModel.Paragraph p, string? text)
    {
        if (string.IsNullOrEmpty(text)) return p;
        var zeilen = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < zeilen.Length; i++)
        {
            if (i > 0) p.AddLineBreak();
            if (zeilen[i].Length > 0) p.AddText(zeilen[i]);
        }
        return p;
    }

    /// <summary>Fügt in eine Zelle mehrere Zeilen ein; leere Zeilen entfallen.</summary>
    private static void Zelle(Cell c, params string?[] zeilen)
    {
        // All lines share one paragraph, and each line, the last one included, ends with a break.
        var p = c.AddParagraph();
        foreach (var z in zeilen.Where(z => !string.IsNullOrWhiteSpace(z)))
        {
            p.AddText(z!);
            p.AddLineBreak();
        }
    }

    // --- Positionstabelle ---

    private sealed record SpaltenDef(string Schluessel, string Titel, double Mm, ParagraphAlignment Ausrichtung);

    /// <summary>Baut die sichtbaren Spalten aus der Layoutdefinition; die Bezeichnung nimmt die übrige
    /// Breite ein.</summary>
    private static List<SpaltenDef> SpaltenFuer(Kontext k)
    {
        // Delivery notes carry no prices, so the price, discount, tax and total columns are
        // dropped for them.
        var artikel = k.B.Art != Belegart.Lieferschein; // ohne Preise
        // The discount column is only shown when at least one item has a discount.
        var rabatt = k.B.Positionen.Any(p => p.RabattProzent > 0 || p.RabattBetrag > 0);
        var spalten = new List<SpaltenDef>();
        foreach (var s in k.L.Spalten)
        {
            // The description column is always kept, even when the layout hides it. Other columns
            // are dropped when they are hidden, when they hold prices on a delivery note, or when
            // they hold discounts and no item has one.
            if (s.Schluessel != "Bezeichnung"
                && (!s.Sichtbar
                    || s.Schluessel is ("Einzelpreis" or "Rabatt" or "USt" or "Gesamt") && !artikel
                    || artikel && s.Schluessel == "Rabatt" && !rabatt)) continue;
            // Numeric columns are right-aligned and text columns are left-aligned.
            var rechts = s.Schluessel is ("Menge" or "Einzelpreis" or "Rabatt" or "USt" or "Gesamt");
            spalten.Add(new SpaltenDef(s.Schluessel, s.Titel, s.Breite, rechts ? ParagraphAlignment.Right : ParagraphAlignment.Left));
        }
        // The description column gets all the width the other columns leave free, with 30 mm as
        // its minimum. For example, with a 170 mm text width and 100 mm for the other columns, it
        // gets 70 mm.
        var rest = k.Breite - spalten.Where(s => s.Schluessel != "Bezeichnung").Sum(s => s.Mm);
        return spalten.Select(s => s.Schluessel == "Bezeichnung" ? s with { Mm = Math.Max(QrBreiteMm, rest) } : s).ToList();
    }

    private static Table NeueTabelle(Section sec, List<SpaltenDef> spalten, bool mitKopf)
    {
        var t = sec.AddTable();
        t.Borders.Width = 0;
        t.TopPadding = Unit.FromMillimeter(0.8);
        t.BottomPadding = Unit.FromMillimeter(0.8);
        // Each column's alignment applies to all of its cells, so the rows below do not need to
        // set it.
        foreach (var s in spalten) t.AddColumn(Unit.FromMillimeter(s.Mm)).Format.Alignment = s.Ausrichtung;
        if (mitKopf)
        {
            var h = t.AddRow();
            // The header row is a heading row, so MigraDoc repeats it when the table continues on
            // the next page.
            h.HeadingFormat = true;
            h.Format.Font.Bold = true;
            h.Borders.Bottom.Width = 0.75;
            for (var i = 0; i < spalten.Count; i++) h.Cells[i].AddParagraph(spalten[i].Titel);
        }
        return t;
    }

    private static void Positionen(Section sec, Kontext k, List<int>? umbrueche)
    {
        var b = k.B;
        var s = k.S;
        var spalten = SpaltenFuer(k);
        // Looks up a column's position by key. Columns that are not shown give -1.
        int Index(string schluessel) => spalten.FindIndex(x => x.Schluessel == schluessel);
        var iBez = Index("Bezeichnung");
        var iGesamt = Index("Gesamt");
        // Measuring mode is only on for an empty break list; null counts as a normal build without
        // breaks.
        var messen = umbrueche is { Count: 0 }; // Umbrüche messen: in jeder Tabelle die Position mitschreiben

        // Precondition: every service item needs a computed value under the same Reihenfolge,
        // otherwise the lookup below throws.
        var werte = s.Positionen.ToDictionary(w => w.Reihenfolge);
        var posNr = 0;
        // Items are sorted by Reihenfolge. The loop index refers to this sorted list, which is the
        // same numbering used for the measurement tags and the break positions.
        var positionen = b.Positionen.OrderBy(p => p.Reihenfolge).ToList();
        // Erster Tabellenabschnitt; nach einem Seitenumbruch beginnt der folgende mit der Spaltenkopfzeile
        // und einem Tabellenübertrag.
        var tabelle = NeueTabelle(sec, spalten, mitKopf: true);
        // Running net total of the service items printed so far. It is carried over at each page
        // break.
        var uebertrag = 0m;
        for (var i = 0; i < positionen.Count; i++)
        {
            var p = positionen[i];
            if (umbrueche is { Count: > 0 } && umbrueche.Contains(i))
            {
                // The old table closes with the carry-over total, then a manual page break
                // follows, and the new table starts with a header and the same total.
                Uebertrag(tabelle, spalten, iGesamt, "Übertrag", uebertrag);
                sec.AddPageBreak();
                tabelle = NeueTabelle(sec, spalten, mitKopf: true);
                Uebertrag(tabelle, spalten, iGesamt, "Übertrag", uebertrag);
            }
            else if (messen && i > 0)
                // Beim Messen bekommt jede Position eine eigene Tabelle, damit sich ihre Seite ermitteln lässt.
                tabelle = NeueTabelle(sec, spalten, mitKopf: false);

            // Tagging the table with the item index is what lets SeitenDerPositionen find it on
            // the rendered pages.
            if (messen) tabelle.Tag = i; // die Positionszeilen messen: welche Druckseite die Zeile trägt
            var zeile = tabelle.AddRow();
            if (p.Art == Positionsart.Zwischenueberschrift)
            {
                // A subheading spans the whole row, from the first column on.
                zeile.Cells[0].MergeRight = spalten.Count - 1;
                zeile.Cells[0].AddParagraph(p.Bezeichnung).Format.Font.Bold = true;
                zeile.TopPadding = Unit.FromMillimeter(2.5);
                continue;
            }
            if (p.Art == Positionsart.Text)
            {
                // A text item spans from the description column to the end. Any columns before it
                // stay empty.
                zeile.Cells[iBez].MergeRight = spalten.Count - 1 - iBez;
                Mehrzeilig(zeile.Cells[iBez].AddParagraph(), p.Bezeichnung + (string.IsNullOrWhiteSpace(p.Langtext) ? "" : "\n" + p.Langtext));
                continue;
            }
            if (p.Art == Positionsart.Zwischensumme)
            {
                // A subtotal label spans from the description column up to the column before the
                // total, or to the end if there is no total column. With the columns Pos,
                // description, quantity, unit, unit price and total, it spans description to unit
                // price.
                zeile.Cells[iBez].MergeRight = Math.Max(0, (iGesamt < 0 ? spalten.Count : iGesamt) - 1 - iBez);
                zeile.Cells[iBez].AddParagraph(string.IsNullOrWhiteSpace(p.Bezeichnung) ? "Zwischensumme" : p.Bezeichnung).Format.Font.Italic = true;
                // The subtotal amount is only printed when there is a total column and a subtotal
                // was computed for this Reihenfolge.
                if (iGesamt >= 0 && s.Zwischensummen.TryGetValue(p.Reihenfolge, out var summe))
                    zeile.Cells[iGesamt].AddParagraph(Euro(summe)).Format.Font.Italic = true;
                zeile.Borders.Top.Width = 0.25;
                continue;
            }

            // Only service items get numbers and add to the carry-over total. Subheadings, text
            // items and subtotals do not.
            posNr++;
            var w = werte[p.Reihenfolge];
            uebertrag += w.Netto;
            for (var i2 = 0; i2 < spalten.Count; i2++)
            {
                var zelle = zeile.Cells[i2];
                switch (spalten[i2].Schluessel)
                {
                    case "Pos":
                        zelle.AddParagraph(posNr.ToString(De));
                        break;
                    case "Artikelnummer":
                        zelle.AddParagraph(p.Artikelnummer ?? "");
                        break;
                    case "Bezeichnung":
                        var absatz = Mehrzeilig(zelle.AddParagraph(), p.Bezeichnung);
                        if (!string.IsNullOrWhiteSpace(p.Langtext))
                            foreach (var zl in p.Langtext.Replace("\r\n", "\n").Split('\n'))
                            {
                                absatz.AddLineBreak();
                                // The long text follows the description in 8 pt. Each of its lines
                                // starts with a break, so empty lines are kept.
                                if (zl.Length > 0) absatz.AddFormattedText(zl).Font.Size = 8;
                            }
                        break;
                    case "Menge":
                        zelle.AddParagraph(Zahl(p.Menge));
                        break;
                    case "Einheit":
                        zelle.AddParagraph(Belegtexte.Einheit(p.Einheit));
                        break;
                    case "Einzelpreis":
                        zelle.AddParagraph(Euro(p.EinzelpreisNetto));
                        break;
                    case "Rabatt":
                        // No discount shows as an empty cell. A percentage discount shows as a
                        // percentage, for example 10 gives "10 %". Otherwise the computed discount
                        // amount is shown.
                        zelle.AddParagraph(w.Rabatt == 0 ? "" : (p.RabattProzent is { } rp ? rp.ToString("0.##", De) + " %" : Euro(w.Rabatt)));
                        break;
                    case "USt":
                        zelle.AddParagraph(p.SteuerProzent.ToString("0.##", De) + " %");
                        break;
                    case "Gesamt":
                        zelle.AddParagraph(Euro(w.Netto));
                        break;
                }
            }
        }
    }

    /// <summary>Übertragszeile (kursiv) am Ende bzw. Anfang eines Tabellenabschnitts beim Seitenumbruch.</summary>
    private static void Uebertrag(Table t, List<SpaltenDef> spalten, int iGesamt, string text, decimal betrag)
    {
        var r = t.AddRow();
        r.Format.Font.Italic = true;
        r.Borders.Top.Width = 0.25;
        // The label goes into the description column, or into the first column when there is no
        // description column. The amount is only printed when a total column exists.
        var iBez = Math.Max(0, spalten.FindIndex(s => s.Schluessel == "Bezeichnung"));
        r.Cells[iBez].AddParagraph(text);
        if (iGesamt >= 0) r.Cells[iGesamt].AddParagraph(Euro(betrag));
    }

    /// <summary>Positionen einer Zahlungserinnerung: Pos., Bezeichnung, Betrag und die Gesamtforderung.</summary>
    private static void MahnPositionen(Section sec, Kontext k)
    {
        var b = k.B;
        var s = k.S;
        var tab = sec.AddTable();
        tab.TopPadding = tab.BottomPadding = Unit.FromMillimeter(0.8);
        tab.AddColumn(Unit.FromMillimeter(9));
        // Three columns: 9 mm for the number, 30 mm for the amount, and the rest of the text width
        // for the description.
        tab.AddColumn(Unit.FromMillimeter(k.Breite - 9 - 30));
        tab.AddColumn(Unit.FromMillimeter(QrBreiteMm)).Format.Alignment = ParagraphAlignment.Right;
        var h = tab.AddRow();
        h.HeadingFormat = true;
        h.Format.Font.Bold = true;
        h.Borders.Bottom.Width = 0.75;
        h.Cells[0].AddParagraph("Pos."); h.Cells[1].AddParagraph("Bezeichnung"); h.Cells[2].AddParagraph("Betrag");

        var werte = s.Positionen.ToDictionary(w => w.Reihenfolge);
        var i = 0;
        foreach (var p in b.Positionen.OrderBy(p => p.Reihenfolge))
        {
            var zeile = tab.AddRow();
            // Any item that is not a service item spans description and amount. It gets no number
            // and no amount, and it is bold only for subheadings.
            if (p.Art != Positionsart.Leistung)
            {
                zeile.Cells[1].MergeRight = 1;
                Mehrzeilig(zeile.Cells[1].AddParagraph(), p.Bezeichnung).Format.Font.Bold = p.Art == Positionsart.Zwischenueberschrift;
                continue;
            }
            // The number counts service items only, starting at 1.
            zeile.Cells[0].AddParagraph((++i).ToString(De));
            var a = Mehrzeilig(zeile.Cells[1].AddParagraph(), p.Bezeichnung);
            if (!string.IsNullOrWhiteSpace(p.Langtext))
                foreach (var z in p.Langtext.Replace("\r\n", "\n").Split('\n'))
                {
                    a.AddLineBreak();
                    if (z.Length > 0) a.AddFormattedText(z).Font.Size = 8;
                }
            zeile.Cells[2].AddParagraph(Euro(werte[p.Reihenfolge].Netto));
        }
        // Ohne USt-Aufschlüsselung — nur die Gesamtforderung.
        var s2 = tab.AddRow();
        s2.Format.Font.Bold = true;
        s2.Borders.Top.Width = 0.75;
        s2.TopPadding = Unit.FromMillimeter(1.5);
        s2.Cells[1].AddParagraph("Gesamtforderung");
        // The grand total is the gross sum, with no tax breakdown.
        s2.Cells[2].AddParagraph(Euro(s.SummeBrutto));
    }

    /// <summary>Die rechtsbündige Summentabelle: Bezeichnung links, Betrag rechts.</summary>
    private static Table Summentabelle(Section sec, Kontext k)
    {
        var tab = sec.AddTable();
        // The 85 mm table (60 for the label and 25 for the amount) is pushed to the right edge.
        // With a 170 mm text width, it is indented by 85 mm.
        tab.Rows.LeftIndent = Unit.FromMillimeter(k.Breite - 85);
        tab.AddColumn(Unit.FromMillimeter(60));
        tab.AddColumn(Unit.FromMillimeter(25)).Format.Alignment = ParagraphAlignment.Right;
        // Die Zeilen zusammenhalten — die Summen gehören auf eine Seite.
        tab.KeepTogether = true;
        return tab;
    }

    /// <summary>
    /// Adds one total row of label and euro amount, with optional bold text and an optional rule
    /// above it.
    /// </summary>
    private static void Zeile(Table t, string text, decimal v, bool fett = false, bool linie = false)
    {
        var r = t.AddRow();
        r.Cells[0].AddParagraph(text);
        r.Cells[1].AddParagraph(Euro(v));
        if (fett) r.Format.Font.Bold = true;
        if (linie) r.Borders.Top.Width = 0.75;
    }

    private static void Summen(Section sec, Kontext k)
    {
        var b = k.B;
        var s = k.S;
        // Delivery notes have no prices, so they get no totals block.
        if (b.Art == Belegart.Lieferschein) return; // ohne Preise keine Summen
        var vorauszahlung = s.Vorauszahlung != 0;
        sec.AddParagraph().Format.SpaceBefore = Unit.FromMillimeter(3);
        var tab = Summentabelle(sec, k);
        Zeile(tab, "Summe netto", s.SummeNetto, linie: true);
        // Die USt je Steuergruppe.
        foreach (var gruppe in s.Steuergruppen)
        {
            if (gruppe.Kategorie is Steuerkategorie.S)
                Zeile(tab, "zzgl. " + gruppe.Prozent.ToString("0.##", De) + " % USt auf " + Euro(gruppe.Basis), gruppe.Steuer);
            else
                Zeile(tab, (gruppe.Kategorie == Steuerkategorie.AE ? "USt (Reverse Charge)" : "USt-frei") + " auf " + Euro(gruppe.Basis), 0);
        }
        // Die verrechneten Abschlagsrechnungen mit Betrag.
        var abschlaege = k.Abzuege?.Where(v => v.Art == Belegart.Abschlagsrechnung && v.Brutto != 0).ToList() ?? [];
        // Only advance invoices with a non-zero gross amount count as deductions. When there are
        // any, the gross line is relabelled as the total for the service.
        Zeile(tab, abschlaege.Count > 0 ? "Gesamtbetrag der Leistung" : "Gesamtbetrag", s.SummeBrutto, fett: !vorauszahlung, linie: true);
        // With a prepayment and listed advance invoices, the detailed deduction block replaces the
        // simple prepayment lines.
        if (vorauszahlung && abschlaege.Count > 0)
        {
            Abzugsblock(sec, k, abschlaege);
            return;
        }
        if (vorauszahlung)
        {
            Zeile(tab, "abzüglich Vorauszahlungen", -s.Vorauszahlung);
            // The prepayment is subtracted as one line. A negative amount due is labelled as a
            // refund.
            Zeile(tab, s.Zahlbetrag < 0 ? "Erstattungsbetrag" : "Zahlbetrag", s.Zahlbetrag, fett: true, linie: true);
        }
    }

    /// <summary>Schlussrechnung: listet die verrechneten Abschlagsrechnungen mit Netto, USt und Brutto auf,
    /// zieht sie je USt-Satz ab und weist am Ende den Zahlbetrag aus.</summary>
    private static void Abzugsblock(Section sec, Kontext k, IReadOnlyList<Rechnungsverweis> abschlaege)
    {
        var s = k.S;
        const int iBez = 0, iDatum = 1, iNetto = 2, iSteuer = 3, iBrutto = 4;
        // Die Abschlagstabelle bleibt als ein Block zusammen, die Überschrift bleibt bei ihr.
        var titel = sec.AddParagraph("Abzüglich bereits in Rechnung gestellter Abschläge");
        titel.Format.SpaceBefore = Unit.FromMillimeter(5);
        titel.Format.SpaceAfter = Unit.FromMillimeter(1.5);
        titel.Format.Font.Bold = true;
        titel.Format.KeepWithNext = true;

        var tab = sec.AddTable();
        tab.KeepTogether = true;
        tab.TopPadding = tab.BottomPadding = Unit.FromMillimeter(0.6);
        // The description column takes the width left after the four 25 mm columns for date, net,
        // tax and gross.
        foreach (var (breite, ausr) in new[]
                 {
                     (k.Breite - 100, ParagraphAlignment.Left), (25, ParagraphAlignment.Left),
                     (25, ParagraphAlignment.Right), (25, ParagraphAlignment.Right), (25, ParagraphAlignment.Right),
                 })
            tab.AddColumn(Unit.FromMillimeter(breite)).Format.Alignment = ausr;
        var h = tab.AddRow();
        h.Format.Font.Bold = true;
        h.Borders.Bottom.Width = 0.5;
        var kopf = new[] { "Abschlagsrechnung", "Datum", "Netto", "USt", "Brutto" };
        for (var i = 0; i < 5; i++) h.Cells[i].AddParagraph(kopf[i]);
        foreach (var a in abschlaege)
        {
            var z = tab.AddRow();
            // Rows whose advance invoice has a sequence number are prefixed with it, for example
            // "2. Abschlag, Nr. ...".
            z.Cells[iBez].AddParagraph((a.AbschlagNummer is { } n ? $"{n}. Abschlag, " : "") + "Nr. " + a.Nummer);
            z.Cells[iDatum].AddParagraph(a.Datum.ToString("dd.MM.yyyy", De));
            z.Cells[iNetto].AddParagraph(Euro(a.Netto));
            z.Cells[iSteuer].AddParagraph(Euro(a.Steuer));
            z.Cells[iBrutto].AddParagraph(Euro(a.Brutto));
        }
        var summe = tab.AddRow();
        summe.Format.Font.Bold = true;
        summe.Borders.Top.Width = 0.5;
        summe.Cells[iBez].AddParagraph("Summe der Abschläge");
        summe.Cells[iNetto].AddParagraph(Euro(abschlaege.Sum(a => a.Netto)));
        summe.Cells[iSteuer].AddParagraph(Euro(abschlaege.Sum(a => a.Steuer)));
        summe.Cells[iBrutto].AddParagraph(Euro(abschlaege.Sum(a => a.Brutto)));

        var unter = Summentabelle(sec, k);
        // An empty 3 mm row separates the summary from the advance-invoice table above it.
        unter.AddRow().Height = Unit.FromMillimeter(3);
        var ueberzahlung = s.Zahlbetrag < 0;
        // Net still owed is the net total minus the net of all advances. A negative amount due
        // switches the labels to overpayment and refund.
        Zeile(unter, ueberzahlung ? "Überzahlung netto" : "Restforderung netto",
            s.SummeNetto - abschlaege.Sum(a => a.Netto), linie: true);
        // Je USt-Satz die verbleibende Steuer nach Abzug der in den Abschlägen berechneten.
        foreach (var g in s.Steuergruppen.Where(g => g.Kategorie is Steuerkategorie.S))
        {
            // For each standard rate, the tax already billed at that rate in the advances is
            // subtracted. For example, a final tax of 1.900 at 19 % with two advances of 380 each
            // leaves 1.140.
            var umgelagert = abschlaege.Sum(a => a.SteuerJeSatz?.GetValueOrDefault(g.Prozent) ?? 0);
            Zeile(unter, "verbleibende USt " + g.Prozent.ToString("0.##", De) + " %", g.Steuer - umgelagert);
        }
        // USt-Sätze, die nur in den Abschlägen vorkommen, werden vollständig abgezogen.
        foreach (var satz in abschlaege.SelectMany(a => a.SteuerJeSatz ?? new Dictionary<decimal, decimal>()).Where(kv => !s.Steuergruppen
                     .Any(g => g.Prozent == kv.Key && g.Kategorie is Steuerkategorie.S))
                     .GroupBy(kv => kv.Key))
            Zeile(unter, "verbleibende USt " + satz.Key.ToString("0.##", De) + " %",
                -satz.Sum(kv => kv.Value));
        // The amount due is taken directly from the computed totals. It is not recalculated from
        // the rows shown above it.
        Zeile(unter, ueberzahlung ? "Erstattungsbetrag" : "Zahlbetrag (Restforderung brutto)", s.Zahlbetrag,
            fett: true, linie: true);
    }
}
