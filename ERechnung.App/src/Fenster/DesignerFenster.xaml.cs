/*
 * Runs an interactive WPF designer for a document form layout: it draws an A4 sheet to scale on
 * the Blatt canvas and lets the user drag, resize, nudge and edit what is on it. The sheet shows
 * the background, the content area with its guides, the standard header and footer, the address
 * field, the info block and the free elements. Every edit changes the shared Layoutdefinition in
 * _def and then calls Neuzeichnen, which clears the canvas and rebuilds every visual from _def,
 * the current selection and sample data prepared once in LadenAsync. Undo and redo keep whole JSON
 * snapshots of _def: each changing action captures AlsJson before the change and passes it to
 * Aenderung, and Zustand replaces _def from a snapshot. Closing compares the current JSON with the
 * snapshot taken at opening or at the last save and asks before discarding changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Texte;
using ERechnung.Designer;
using ERechnung.Export.Pdf;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Designer für das Belegformular: Text, Bilder, Linien und Formen frei auf dem Blatt ziehen,
/// Anschriftfeld und Infoblock verschieben, Hintergrund aus PDF oder Bild.
/// </summary>
public partial class DesignerFenster : FluentWindow
{
    /// <summary>1 mm auf dem Monitor (WPF rechnet mit 96 Pixel je Zoll, ein Millimeter also 3,7795 px).</summary>
    private const double Px = 96d / 25.4d;

    /// <summary>
    /// Shared accent brush for area labels, standard-field borders and their resize handles; one
    /// static instance is reused on every redraw.
    /// </summary>
    private static readonly Brush Fuehrungsfarbe = new SolidColorBrush(Color.FromRgb(0, 120, 215));

    /// <summary>
    /// Data access used for company data, tax rates, document lists, saving and preview rendering.
    /// </summary>
    private readonly IDatenzugriff _daten;
    /// <summary>
    /// Stored layout record (name, document type, version); Speichern replaces it with the record
    /// returned by the save.
    /// </summary>
    private Formularlayout _layout;
    /// <summary>
    /// Definition being edited; Zustand replaces it wholesale on undo or redo, so every binding to
    /// it (DefPanel) must be reset after such a swap.
    /// </summary>
    private Layoutdefinition _def;
    private ERechnung.Core.Model.Firma _firma = new();
    /// <summary>Zustand beim Öffnen bzw. letzten Speichern – für die Frage beim Schließen ohne Speichern.</summary>
    private string _gespeichert;
    /// <summary>
    /// Selected free element or null; Neuzeichnen draws the dashed frame and handle for it, and
    /// Zustand looks it up again by Id in a restored definition.
    /// </summary>
    private Layoutelement _auswahl;
    /// <summary>Zustand vor der laufenden Eingabe – daraus wird das Rückgängig.</summary>
    private string _vorAenderung;
    /// <summary>
    /// Undo stack of whole-definition JSON snapshots, newest on top; each entry is the state before
    /// one recorded change.
    /// </summary>
    private readonly Stack<string> _undo = new();
    /// <summary>
    /// Redo stack of snapshots popped off by undo; Aenderung empties it whenever a new change is
    /// recorded.
    /// </summary>
    private readonly Stack<string> _redo = new();
    /// <summary>
    /// Placeholder context built from the sample document; it stays null until LadenAsync finishes,
    /// and Darstellung skips placeholder replacement while it is null.
    /// </summary>
    private Textkontext _beispiel;
    /// <summary>
    /// Decoded image background; used only when there are no rendered PDF pages.
    /// </summary>
    private BitmapSource _hintergrundBild;
    /// <summary>
    /// Sample QR image shown for GiroCode elements and for the QR code in the content sample.
    /// </summary>
    private BitmapSource _qrBeispiel;
    /// <summary>
    /// Rendered pages of the background PDF; when the list is non-empty it takes precedence over
    /// _hintergrundBild in Neuzeichnen.
    /// </summary>
    private IReadOnlyList<ERechnung.App.Infrastruktur.PdfSeite> _hintergrundSeiten = Array.Empty<ERechnung.App.Infrastruktur.PdfSeite>();
    /// <summary>
    /// Decoded images keyed by element Id, with Guid.Empty reserved for the company logo; single
    /// entries are dropped when an element changes, and Zustand clears the whole cache.
    /// </summary>
    private readonly Dictionary<Guid, BitmapSource> _bilder = new();
    /// <summary>
    /// Set while Neuzeichnen refills the element list, so the SelectionChanged raised by that
    /// refill does not run ElementlisteGewaehlt.
    /// </summary>
    private bool _listeAktualisieren;
    /// <summary>
    /// Sample document for the address field, info block and placeholders; the empty default lets
    /// the constructor fill the info line list before LadenAsync has run.
    /// </summary>
    private Beleg _beispielbeleg = new();
    private Belegsummen _beispielsummen;

    /// <summary>Wird die erste Seite gezeichnet? Umschaltbar für beide Seitentypen.</summary>
    private bool Erste => ErsteSeite.IsChecked == true;

    // Ziehen im Blatt
    private enum Ziehart { Keine, Element, Groesse, Anschrift, Info, Textbeginn, AnschriftGroesse, InfoGroesse, InhaltUnten, InhaltLinks, InhaltRechts }
    /// <summary>
    /// Active drag mode; with Keine, mouse moves over the sheet are ignored.
    /// </summary>
    private Ziehart _zieht = Ziehart.Keine;
    /// <summary>
    /// Drag start point in canvas pixels; each move is measured from here, not from the previous
    /// move.
    /// </summary>
    private Point _start;
    /// <summary>
    /// Start values in millimetres captured by ZiehenBeginnen (_sx/_sy a position or margin,
    /// _sw/_sh a size); moves are applied as offsets to them, so rounding errors do not pile up
    /// during a drag.
    /// </summary>
    private double _sx, _sy, _sw, _sh;
    /// <summary>
    /// JSON of the definition at drag start; on release it goes to Aenderung, so a whole drag
    /// becomes one undo step.
    /// </summary>
    private string _vorZiehen;

    /// <summary>
    /// Expects the layout record and its parsed definition. A layout with Id 0 counts as new, and
    /// its saved-state snapshot is an empty string instead of the definition's JSON.
    /// </summary>
    public DesignerFenster(IDatenzugriff daten, Formularlayout layout, Layoutdefinition definition)
    {
        InitializeComponent();
        _daten = daten;
        _layout = layout;
        _def = definition;
        _gespeichert = layout.Id == 0 ? "" : definition.AlsJson();
        // The window title and the custom title bar show the same text; Speichern sets both again
        // after a save.
        Title = Titelleiste.Title = "Formular-Designer – " + layout.Name;

        // Page choices for free elements as anonymous objects with Wert and Text properties.
        SeitenWahl.ItemsSource = new[] { new { Wert = Seitenwahl.ErsteSeite, Text = "Nur erste Seite" },
            new { Wert = Seitenwahl.Folgeseiten, Text = "Nur Folgeseiten" },
            new { Wert = Seitenwahl.AlleSeiten, Text = "Alle Seiten" } };
        AusrichtungWahl.ItemsSource = Enum.GetValues<Ausrichtung>();
        BedingungWahl.ItemsSource = Enum.GetValues<Bedingung>();
        AnordnungWahl.ItemsSource = Enum.GetValues<Firmenanordnung>();
        // A leading null entry stands for "no restriction"; the dunning level list and the preview
        // document list follow the same pattern.
        BelegartWahl.ItemsSource = new Auswahlwert[] { new(null, "alle Belegarten") }
            .Concat(Enum.GetValues<Belegart>().Select(a => new Auswahlwert(a, Anzeige.Text(a)))).ToList();
        MahnstufeWahl.ItemsSource = new Auswahlwert[] { new(null, "alle Mahnstufen") }
            .Concat(Verzug.StandardStufen.Select(s => new Auswahlwert(s.Stufe, $"Stufe {s.Stufe} – {s.Bezeichnung}"))).ToList();
        Platzhalterwahl.ItemsSource = Platzhalter.Verzeichnis;

        // Header fields bind to the layout record and definition fields to _def; any code that
        // replaces either must reset the matching DataContext.
        KopfPanel.DataContext = _layout;
        DefPanel.DataContext = _def;
        InfozeilenAnzeigen();

        // Loading runs once the window has been shown, inside Meldung.SicherAsync.
        Loaded += async (_, _) => await Meldung.SicherAsync(LadenAsync);
        Closing += (_, e) =>
        {
            // Unsaved changes are detected by comparing the current JSON with _gespeichert;
            // cancelling the Closing event keeps the window open when the user declines.
            if (_def.AlsJson() != _gespeichert
                && !Meldung.Frage("Das Layout wurde geändert und nicht gespeichert. Trotzdem schließen?"))
                e.Cancel = true;
        };
    }

    // ------------------------------------------------------------------ Daten

    private async Task LadenAsync()
    {
        // Builds a fixed sample invoice (the layout's type, or Rechnung when it has none) for all
        // drawing, then fills the preview document list and prepares the background before the
        // first full draw.
        _firma = await _daten.FirmaAsync();
        var steuersaetze = await _daten.ListeAsync<Steuersatz>();
        var beleg = new Beleg
        {
            Art = _layout.Belegart ?? Belegart.Rechnung, Nummer = "RE-2026-0001",
            Datum = DateOnly.FromDateTime(DateTime.Today), KundeKundennummer = "10001",
            EmpfaengerFirma = "Musterkunde GmbH", EmpfaengerName = "Frau Erika Beispiel", EmpfaengerStrasse = "Beispielweg 1",
            EmpfaengerPlz = "12345", EmpfaengerOrt = "Musterstadt", ZahlungszielTage = 14, SkontoProzent = 2, SkontoTage = 7,
            Bestellnummer = "B-4711", Auftragsnummer = "A-2026-015", Lieferscheinnummer = "LS-2026-0042",
            EmpfaengerUStIdNr = "DE111222333", EmpfaengerLeitwegId = "991-12345-67", EmpfaengerSteuernummer = "12/345/67890",
            Leistungsangabe = Leistungsangabe.Monat,
            GueltigBis = DateOnly.FromDateTime(DateTime.Today.AddDays(30))
        };
        (beleg.LeistungsdatumVon, beleg.LeistungsdatumBis) = ERechnung.Core.Belege.Leistungszeitraum.Monate(beleg.Datum.Year, beleg.Datum.Month, beleg.Datum.Year, beleg.Datum.Month);
        // Uses the company's default tax rate for the document date, or 19 percent when there is
        // none; with one position of 1 x 1000 net, Belegrechner computes the sample totals from
        // it.
        var steuersatz = Belegvorlage.StandardSteuersatz(steuersaetze, _firma, beleg.Datum) ?? new Steuersatz { Prozent = 19 };
        var position = new Belegposition { Bezeichnung = "Beispiel", Menge = 1, EinzelpreisNetto = 1000 };
        position.UebernehmeSteuersatz(steuersatz, _firma.Kontenrahmen);
        beleg.Positionen.Add(position);
        _beispielbeleg = beleg;
        _beispielsummen = Belegrechner.Berechne(_beispielbeleg, 0);
        // The Textkontext ties the document, company and totals together for placeholder
        // replacement in text elements.
        _beispiel = new Textkontext(_beispielbeleg, _firma, _beispielsummen);
        // Refreshes the info line list, which until now showed the empty default document.
        InfozeilenAnzeigen();
        // Fixed sample text encoded as a QR image at scale 8; it is used for display in the
        // designer only.
        _qrBeispiel = ERechnung.App.Infrastruktur.Bildkonverter.Anzeigen(QrBild.Png("BCD\n002\n1\nSCT\n\nBeispiel\nDE02120300000000202051\nEUR1190.00\n\n\nRE-2026-0001", 8));

        // Up to 30 stored documents of the layout's type are offered for the PDF preview; the
        // first entry (null) means sample data.
        var belege = await _daten.BelegeAsync(new Belegfilter { Art = _layout.Belegart, Max = 30 });
        VorschauBeleg.ItemsSource = new Auswahlwert[] { new(null, "Vorschau mit Beispieldaten") }
            .Concat(belege.Select(z => new Auswahlwert(z.Id, $"{Anzeige.Text(z.Art)} {z.Nummer ?? "(Entwurf)"} – {z.Kunde}"))).ToList();
        VorschauBeleg.SelectedIndex = 0;
        // The background must be ready before the first draw, because Neuzeichnen reads only the
        // prepared page images.
        await HintergrundVorbereitenAsync();
        Neuzeichnen();
    }

    /// <summary>Hintergrund bereitstellen: die Seiten des Hintergrund-PDFs als Bilder bzw. das Hintergrundbild.</summary>
    private async Task HintergrundVorbereitenAsync()
    {
        // A non-empty PDF is rendered to page images, with 110 passed as the resolution; a null or
        // empty PDF gives an empty list. The image background is decoded independently, so both
        // can exist, and Neuzeichnen prefers the PDF pages.
        _hintergrundSeiten = _def.HintergrundPdf is { Length: > 0 }
            ? await PdfDarstellung.SeitenAsync(_def.HintergrundPdf, 110) : Array.Empty<ERechnung.App.Infrastruktur.PdfSeite>();
        _hintergrundBild = ERechnung.App.Infrastruktur.Bildkonverter.Anzeigen(_def.HintergrundBild);
    }

    // ------------------------------------------------------------------ Zeichnen

    private static Brush Pinsel(string hex, Brush standard)
    {
        // Empty colour text, or a value BrushConverter cannot parse, falls back to the given
        // default brush instead of throwing out of the redraw.
        if (string.IsNullOrWhiteSpace(hex)) return standard;
        try { return (Brush)new BrushConverter().ConvertFromString(hex)!; }
        catch { return standard; }
    }

    /// <summary>
    /// Full rebuild in layers: background, content area with guides, standard header and footer,
    /// address field and info block (first page only), then the free elements with the selection
    /// frame, so later children draw on top. Finally it syncs the element list and the property
    /// panels with _auswahl.
    /// </summary>
    private void Neuzeichnen()
    {
        Blatt.Children.Clear();
        var erste = Erste;
        if (_hintergrundSeiten.Count > 0)
        {
            // The page number is clamped into 1..page count before zero-based indexing, so page 3
            // of a 2-page PDF shows page 2 and a stored 0 shows page 1.
            var nummer = Math.Clamp(erste ? _def.HintergrundSeiteErste : _def.HintergrundSeiteFolge, 1, _hintergrundSeiten.Count);
            // The background fills the whole 210 x 297 mm sheet and takes no hits, so clicks reach
            // the canvas and the elements.
            Hinzu(new System.Windows.Controls.Image
            { Source = _hintergrundSeiten[nummer - 1].Bild, Width = 210 * Px, Height = 297 * Px, Stretch = Stretch.Fill, IsHitTestVisible = false }, 0, 0);
        }
        else if (_hintergrundBild is not null)
        {
            Hinzu(new System.Windows.Controls.Image
            { Source = _hintergrundBild, Width = 210 * Px, Height = 297 * Px, Stretch = Stretch.Fill, IsHitTestVisible = false }, 0, 0);
        }

        // Inhaltsbereich zwischen den Rändern; oben und unten hängen vom Seitentyp ab.
        var (oben, unten) = _def.EffektiveRaender(erste);
        // Content width is 210 minus both side margins, e.g. margins 25 and 20 give 165 mm. The
        // height is at least 1 mm, so overlapping top and bottom margins still give a valid
        // Border.
        var breite = 210 - _def.RandLinks - _def.RandRechts;
        var hoehe = Math.Max(1, 297 - oben - unten);
        Hinzu(new System.Windows.Controls.Border { Width = breite * Px,
            Height = hoehe * Px, BorderThickness = new Thickness(1), IsHitTestVisible = false,
            ClipToBounds = true, BorderBrush = new SolidColorBrush(Color.FromArgb(150, 0, 120, 215)),
            Background = new SolidColorBrush(Color.FromArgb(14, 0, 120, 215)),
            Child = Inhaltsbeispiel(erste, breite) },
            _def.RandLinks, oben);
        // Label naming the content area of the page type currently shown.
        Beschriftung(erste ? "Inhaltsbereich Seite 1" : "Inhaltsbereich Folgeseiten", _def.RandLinks, oben);
        // Top guide: on the first page it moves the start of content on page 1, otherwise the top
        // margin of follow pages (see ZiehenBeginnen).
        Kante(Ziehart.Textbeginn, _def.RandLinks, oben, breite, true, erste ? "Oberkante Inhalt erste Seite (ziehen)" : "Oberkante Inhalt Folgeseiten (ziehen)");
        // The bottom guide is placed from the effective bottom value, but dragging it changes
        // RandUnten.
        Kante(Ziehart.InhaltUnten, _def.RandLinks, 297 - unten, breite, true, "Unterkante Inhalt – gilt für alle Seiten (ziehen)");
        Kante(Ziehart.InhaltLinks, _def.RandLinks, oben, hoehe, false, "Linker Rand (ziehen)");
        // The right guide sits at 210 − RandRechts; dragging it left makes the margin larger.
        Kante(Ziehart.InhaltRechts, 210 - _def.RandRechts, oben, hoehe, false, "Rechter Rand (ziehen)");

        // Standardkopf- und -fußzeile erscheinen auf beiden Seitentypen.
        if (_def.StandardKopf)
        {
            // The header shows the company logo when there is one, otherwise the company name in
            // bold 13 pt; pt become WPF pixels through 96/72.
            UIElement kopf = _firma.Logo is { Length: > 0 }
                ? new System.Windows.Controls.Image { Source = ERechnung.App.Infrastruktur.Bildkonverter.Anzeigen(_firma.Logo), Height = StandardLayout.LogoHoeheMm * Px, IsHitTestVisible = false }
                : new System.Windows.Controls.TextBlock { Text = _firma.Name, FontWeight = FontWeights.Bold, FontSize = 13 * 96d / 72, IsHitTestVisible = false };
            // Measured with unlimited space to get its natural width, so it can be right-aligned:
            // left edge at 210 − RandRechts − width in mm, 10 mm from the top.
            kopf.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Hinzu(kopf, 210 - _def.RandRechts - kopf.DesiredSize.Width / Px, 10);
        }
        if (_def.StandardFuss)
        {
            // The footer spans the content width, with a grey rule on top and every company field
            // grouped into columns at 7 pt.
            var fuss = new System.Windows.Controls.Border { Width = breite * Px,
                BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = Brushes.Gray, IsHitTestVisible = false,
                Child = Firmenspalten(Layoutinhalte.Firmengruppen(_firma, Enum.GetValues<Firmenfeld>().ToList()), 7, Brushes.Black) };
            // Placed 3 mm below the start of the bottom margin, taken from RandUnten itself and
            // not from EffektiveRaender.
            Hinzu(fuss, _def.RandLinks, 297 - _def.RandUnten + 3);
        }

        if (erste && _def.AnschriftfeldAnzeigen)
        {
            var inhalt = new StackPanel { Margin = new Thickness(2) };
            if (_def.AbsenderzeileAnzeigen) inhalt.Children.Add(new System.Windows.Controls.TextBlock
            { Text = $"{_firma.Name} · {_firma.Strasse} · {_firma.Plz} {_firma.Ort}", FontSize = 7 * 96d / 72, Margin = new Thickness(0, 0, 0, 3 * Px), TextTrimming = TextTrimming.CharacterEllipsis });
            foreach (var zeile in new[] { _beispielbeleg.EmpfaengerFirma, _beispielbeleg.EmpfaengerName,
                _beispielbeleg.EmpfaengerStrasse, $"{_beispielbeleg.EmpfaengerPlz} {_beispielbeleg.EmpfaengerOrt}" })
                inhalt.Children.Add(new System.Windows.Controls.TextBlock { Text = zeile, FontSize = _def.Schriftgroesse * 96 / 72 });
            // The field is positioned and sized from the definition; dragging it or its handle
            // uses the Anschrift and AnschriftGroesse modes.
            Standardfeld("Anschriftfeld", inhalt, _def.AnschriftX, _def.AnschriftY, _def.AnschriftBreite, _def.AnschriftHoehe, Ziehart.Anschrift, Ziehart.AnschriftGroesse);
        }

        // Info block: a two-column grid with labels on the left and right-aligned values, one
        // auto-height row per line that Layoutinhalte.Infozeilen returns for the sample data.
        if (erste && _def.InfoblockAnzeigen)
        {
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(2) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var zeilen = Layoutinhalte.Infozeilen(_def, _beispielbeleg, _firma, _beispielsummen, _beispiel);
            for (int i = 0; i < zeilen.Count; i++)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                var bezeichnung = new System.Windows.Controls.TextBlock { Text = zeilen[i].Item1, FontSize = _def.Schriftgroesse * 96 / 72, TextTrimming = TextTrimming.CharacterEllipsis };
                var wert = new System.Windows.Controls.TextBlock { Text = zeilen[i].Item2, FontSize = _def.Schriftgroesse * 96 / 72, TextAlignment = TextAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis };
                // Both cells go in row i; only the value is moved to column 1, the label stays in
                // column 0.
                System.Windows.Controls.Grid.SetRow(bezeichnung, i); System.Windows.Controls.Grid.SetRow(wert, i); System.Windows.Controls.Grid.SetColumn(wert, 1);
                grid.Children.Add(bezeichnung); grid.Children.Add(wert);
            }
            Standardfeld("Infoblock", grid, _def.InfoX, _def.InfoY, _def.InfoBreite, _def.InfoHoehe, Ziehart.Info, Ziehart.InfoGroesse);
        }

        // Freie Elemente: der Seitentyp entscheidet, wo sie erscheinen (Seite 1/Folgeseiten/alle).
        foreach (var e in _def.Elemente.Where(e => e.AufSeite(erste)))
        {
            // Each element visual carries its model object in Tag, which ElementKlick reads back
            // to select it and start a move.
            var el = Darstellung(e);
            el.Tag = e;
            // Only elements on the page type shown (AufSeite) get here, so elements of the other
            // page type cannot be clicked or dragged until the toggle is switched.
            el.Cursor = Cursors.SizeAll;
            el.MouseLeftButtonDown += ElementKlick;
            Hinzu(el, e.X, e.Y);
            if (e == _auswahl)
            {
                // GiroCode uses its width as its height because Darstellung draws it square; other
                // sizes are raised to at least 1 mm to match the drawn box.
                var elementhoehe = e.Typ == Elementtyp.GiroCode ? e.Breite : Math.Max(e.Hoehe, 1);
                var rahmen = new System.Windows.Shapes.Rectangle
                { Width = Math.Max(e.Breite, 1) * Px + 4, Height = elementhoehe * Px + 4,
                    Stroke = Brushes.DodgerBlue, StrokeThickness = 1.5, StrokeDashArray = [3, 2], IsHitTestVisible = false };
                // 0.5291666… mm is exactly 2 pixels (25.4 / 48); together with the 4 pixels added
                // to the frame size, the dashed frame sits 2 px outside the element on every side.
                Hinzu(rahmen, e.X - 0.5291666666666666, e.Y - 0.5291666666666666);
                var griff = new System.Windows.Shapes.Rectangle { Width = 9, Height = 9, Fill = Brushes.DodgerBlue, Cursor = Cursors.SizeNWSE, ToolTip = "Größe ändern" };
                // The 9-pixel handle starts a Groesse drag; its top-left corner sits 2 px before
                // the element's bottom-right corner.
                griff.MouseLeftButtonDown += (_, ev) => ZiehenBeginnen(ev, Ziehart.Groesse);
                Hinzu(griff, e.X + Math.Max(e.Breite, 1) - 0.5291666666666666, e.Y + elementhoehe - 0.5291666666666666);
            }
        }

        // Refilling the list and setting SelectedItem raise SelectionChanged; the flag makes
        // ElementlisteGewaehlt ignore those events.
        _listeAktualisieren = true;
        // A fresh copy of the list each time, so the ListBox sees a new source and shows added or
        // removed elements.
        Elementliste.ItemsSource = _def.Elemente.ToList();
        Elementliste.SelectedItem = _auswahl;
        _listeAktualisieren = false;
        ElementPanel.DataContext = _auswahl;
        // The property panel binds to the selection and is disabled when nothing is selected.
        ElementPanel.IsEnabled = _auswahl is not null;
        FirmenfeldPanel.Visibility = _auswahl?.Typ == Elementtyp.Firmenangaben ? Visibility.Visible : Visibility.Collapsed;
        // Company field checkboxes are rebuilt in enum order, with the fields of the selection
        // ticked; FirmenfeldGeklickt writes clicks back.
        if (_auswahl?.Typ == Elementtyp.Firmenangaben)
            FirmenfeldListe.ItemsSource = Enum.GetValues<Firmenfeld>()
                .Select(x => new FirmenfeldHaken(x, Layoutinhalte.Text(x), _auswahl.Firmenfelder.Contains(x))).ToList();
    }

    /// <summary>Beschriftung am Rand einer Bereichsgrenze – kennzeichnet, welcher Bereich gemeint ist.</summary>
    private void Beschriftung(string text, double x, double y)
    {
        // Small white-on-blue tag that takes no hits, so it never blocks dragging the field or
        // guide below it.
        var border = new System.Windows.Controls.Border { Background = Fuehrungsfarbe, IsHitTestVisible = false, Padding = new Thickness(3, 0, 3, 1) };
        border.Child = new System.Windows.Controls.TextBlock { Text = text, Foreground = Brushes.White, FontSize = 9 };
        // Placed 4.2 mm above the given point, so the tag sits on top of the boundary line and not
        // over the content.
        Hinzu(border, x, y - 4.2);
    }

    /// <summary>Eine verschiebbare Führungslinie des Inhaltsbereichs – per Ziehen lässt sie sich verschieben.</summary>
    private void Kante(Ziehart art, double x, double y, double laenge, bool waagerecht, string tip)
    {
        // The guide is a translucent bar 5 pixels thick along the edge: horizontal with a
        // north-south cursor, or vertical with an east-west cursor.
        var fuehrung = new System.Windows.Shapes.Rectangle
        {
            Width = waagerecht ? laenge * Px : 5, Height = waagerecht ? 5 : laenge * Px,
            Fill = new SolidColorBrush(Color.FromArgb(110, 0, 120, 215)),
            Cursor = waagerecht ? Cursors.SizeNS : Cursors.SizeWE, ToolTip = tip
        };
        fuehrung.MouseLeftButtonDown += (_, e) => ZiehenBeginnen(e, art);
        // Shifted by 2.5 px (converted to mm) so the bar is centred on the edge: upward for
        // horizontal guides, leftward for vertical ones.
        Hinzu(fuehrung, waagerecht ? x : x - 2.5 / Px, waagerecht ? y - 2.5 / Px : y);
    }

    /// <summary>
    /// Ein vom Designer gesteuertes Standardfeld (Anschriftfeld, Infoblock): verschiebbar,
    /// frei skalierbar über den Griff rechts unten.
    /// </summary>
    private void Standardfeld(string name, UIElement inhalt, double x, double y, double b, double h, Ziehart verschieben, Ziehart groesse)
    {
        // Border of b x h mm that clips content too large for it; dragging it starts the given
        // move mode, and the label and handle are added on top afterwards.
        var rand = new System.Windows.Controls.Border
        {
            Width = b * Px, Height = h * Px, BorderThickness = new Thickness(1.2), BorderBrush = Fuehrungsfarbe,
            Cursor = Cursors.SizeAll, ClipToBounds = true, Background = new SolidColorBrush(Color.FromArgb(18, 0, 120, 215)),
            ToolTip = name + " – ziehen zum Verschieben, Griff unten rechts für die Größe", Child = inhalt
        };
        // The border itself starts a move drag; ZiehenBeginnen marks the click handled, so
        // BlattKlick keeps the selection.
        rand.MouseLeftButtonDown += (_, e) => ZiehenBeginnen(e, verschieben);
        Hinzu(rand, x, y);
        Beschriftung(name, x, y);
        var griff = new System.Windows.Shapes.Rectangle { Width = 9, Height = 9, Fill = Fuehrungsfarbe, Cursor = Cursors.SizeNWSE, ToolTip = "Größe ändern" };
        griff.MouseLeftButtonDown += (_, e) => ZiehenBeginnen(e, groesse);
        // The 9-pixel handle sits 2 px before the bottom-right corner, as for free elements.
        Hinzu(griff, x + b - 0.5291666666666666, y + h - 0.5291666666666666);
    }

    /// <summary>
    /// Grey sample text with ellipsis trimming; pt are converted with 96/72, so 9 pt becomes 12 px.
    /// </summary>
    private static System.Windows.Controls.TextBlock Grau(string text, double pt, bool fett = false, TextAlignment ausrichtung = TextAlignment.Left)
        => new()
        {
            Text = text, FontSize = pt * 96 / 72, FontWeight = fett ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = ausrichtung, Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)), TextTrimming = TextTrimming.CharacterEllipsis
        };

    /// <summary>
    /// Muster der Belegtabelle im Designer: die sichtbaren Spalten in der Reihenfolge des Layouts mit
    /// Beispielzeilen, auf der ersten Seite mit Summenblock, Zahlungshinweis und gegebenenfalls QR-Code.
    /// </summary>
    private System.Windows.UIElement Inhaltsbeispiel(bool erste, double breiteMm)
    {
        // On the first page the sample starts with a bold 14 pt title of type and number, an intro
        // sentence with the service period, and a 3 mm gap.
        var pt = _def.Schriftgroesse;
        var panel = new StackPanel { Margin = new Thickness(0, 1, 0, 0) };
        if (erste)
        {
            panel.Children.Add(Grau($"{Anzeige.Text(_beispielbeleg.Art)} {_beispielbeleg.Nummer}", 14, true));
            panel.Children.Add(Grau($"Sehr geehrte Damen und Herren, für den Leistungszeitraum {Leistungszeitraum.Text(_beispielbeleg)} stellen wir Ihnen in Rechnung:", pt));
            panel.Children.Add(new System.Windows.Controls.Border { Height = 3 * Px });
        }
        // Nur die sichtbaren Spalten; die Bezeichnung ist immer dabei und füllt die Restbreite.
        List<Tabellenspalte> sp = _def.Spalten.Where(s => s.Sichtbar || s.Schluessel == "Bezeichnung").ToList();
        // Bezeichnung is a star column that takes the remaining width; every other column uses its
        // width in mm, at least 5 mm.
        var tabelle = new System.Windows.Controls.Grid();
        foreach (var s in sp)
            tabelle.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = s.Schluessel == "Bezeichnung" ? new GridLength(1, GridUnitType.Star) : new GridLength(Math.Max(5, s.Breite) * Px) });

        // Adds one auto-height row and asks text for each shown column's cell; columns keyed
        // Menge, Einzelpreis, Rabatt, USt or Gesamt are right-aligned.
        void Zeile(int zeile, Func<Tabellenspalte, string> text, bool fett = false)
        {
            tabelle.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < sp.Count; i++)
            {
                // Zahlenspalten rechtsbündig.
                var rechts = sp[i].Schluessel is "Menge" or "Einzelpreis" or "Rabatt" or "USt" or "Gesamt";
                var textblock = Grau(text(sp[i]), pt, fett, rechts ? TextAlignment.Right : TextAlignment.Left);
                // 1.5 mm gap before every column except the first, 0.5 mm after inner columns and
                // 1.2 mm after the last.
                textblock.Margin = new Thickness(i > 0 ? 1.5 * Px : 0, 0, i < sp.Count - 1 ? 0.5 * Px : 1.2 * Px, 0);
                System.Windows.Controls.Grid.SetRow(textblock, zeile); System.Windows.Controls.Grid.SetColumn(textblock, i);
                tabelle.Children.Add(textblock);
            }
        }
        // Fixed sample cells for positions 1 to 3; the arrays are indexed with nr − 1, so they
        // only fit nr from 1 to 3, and unknown keys give an empty cell.
        static string Position(string schluessel, int nr) => schluessel switch
        {
            "Pos" => nr.ToString(), "Artikelnummer" => $"A-00{nr}",
            "Bezeichnung" => new[] { "Wartung Heizungsanlage", "Arbeitszeit Meister", "Thermostatventil" }[nr - 1],
            "Menge" => new[] { "1", "2,5", "4" }[nr - 1], "Einheit" => nr == 2 ? "Std." : "Stk.",
            "Einzelpreis" => new[] { "189,00 €", "78,00 €", "24,90 €" }[nr - 1], "Rabatt" => "", "USt" => "19 %",
            "Gesamt" => new[] { "189,00 €", "195,00 €", "99,60 €" }[nr - 1],
            _ => ""
        };
        // Row order: an optional carry-over row (only on follow pages with UebertragAnzeigen), the
        // bold header with column titles, then three sample positions.
        var zeile = 0;
        if (!erste && _def.UebertragAnzeigen) Zeile(zeile++, s => s.Schluessel == "Bezeichnung" ? "Übertrag" : s.Schluessel == "Gesamt" ? "1.234,56 €" : "");
        Zeile(zeile++, s => s.Titel, true);
        // Zeile calls the lambda straight away, so capturing the loop variable i still gives the
        // current position number.
        for (int i = 1; i <= 3; i++) Zeile(zeile++, s => Position(s.Schluessel, i));
        panel.Children.Add(tabelle);
        if (erste)
        {
            // Summenblock: rechtsbündig, der Gesamtbetrag fett.
            var summen = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Width = 85 * Px, Margin = new Thickness(0, 3 * Px, 1.2 * Px, 0) };
            foreach (var (bezeichnung, wert, fett) in new[] { ("Summe netto", "483,60 €", false), ("zzgl. 19 % USt", "91,88 €", false), ("Gesamtbetrag", "575,48 €", true) })
            {
                // The value is docked right and added first, so the label added after it fills the
                // rest of the line.
                var summenzeile = new System.Windows.Controls.DockPanel();
                var wertText = Grau(wert, pt, fett, TextAlignment.Right); System.Windows.Controls.DockPanel.SetDock(wertText, System.Windows.Controls.Dock.Right);
                summenzeile.Children.Add(wertText); summenzeile.Children.Add(Grau(bezeichnung, pt, fett));
                summen.Children.Add(summenzeile);
            }
            panel.Children.Add(summen);
            // Zahlungshinweis unter der Tabelle.
            panel.Children.Add(new System.Windows.Controls.Border { Height = 4 * Px });
            panel.Children.Add(Grau("Bitte zahlen Sie den Betrag bis zum … ohne Abzug. Bankverbindung, Verwendungszweck …", pt));
        }
        // The QR code in the content sample appears on the first page only, only when enabled, and
        // only when there is no free GiroCode element, so the code is not shown twice.
        if (_def.QrCodeImInhalt && erste && !_def.Elemente.Any(e => e.Typ == Elementtyp.GiroCode))
        {
            if (!string.IsNullOrWhiteSpace(_def.QrCodeText))
            {
                var qrText = Grau(_def.QrCodeText.Trim(), pt, true, TextAlignment.Center);
                qrText.Margin = new Thickness(0, 6 * Px, 0, 1.5 * Px);
                panel.Children.Add(qrText);
            }
            // Without a caption the 6 mm top gap moves onto the image itself, so the distance
            // above the code stays the same.
            panel.Children.Add(new System.Windows.Controls.Image { Source = _qrBeispiel, Width = StandardLayout.QrBreiteMm * Px, Height = StandardLayout.QrBreiteMm * Px, Opacity = 0.75, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, string.IsNullOrWhiteSpace(_def.QrCodeText) ? 6 * Px : 0, 0, 0) });
        }
        return panel;
    }

    /// <summary>Spalten pro Fußblock, die gesetzten Angaben zeilenweise; Zeilen und Blöcke wachsen mit der Schriftgröße.</summary>
    private static UIElement Firmenspalten(List<List<string>> gruppen, double pt, Brush farbe)
    {
        // Column widths are star values in proportion to Layoutinhalte.Spaltenbreiten for a total
        // of 100, and each group becomes one wrapping text with its lines joined; no groups gives
        // an empty grid.
        var grid = new System.Windows.Controls.Grid();
        if (gruppen.Count == 0) return grid;
        var breiten = Layoutinhalte.Spaltenbreiten(gruppen, 100, pt);
        for (int i = 0; i < gruppen.Count; i++)
        {
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(breiten[i], GridUnitType.Star) });
            var text = new System.Windows.Controls.TextBlock { Text = string.Join("\n", gruppen[i]), FontSize = pt * 96 / 72,
                Foreground = farbe, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 4, 0) };
            System.Windows.Controls.Grid.SetColumn(text, i); grid.Children.Add(text);
        }
        return grid;
    }

    /// <summary>
    /// Model positions are in millimetres; this is where they become canvas pixels, e.g. 25 mm
    /// becomes about 94.5 px.
    /// </summary>
    private void Hinzu(UIElement el, double xMm, double yMm)
    {
        Canvas.SetLeft(el, xMm * Px);
        Canvas.SetTop(el, yMm * Px);
        Blatt.Children.Add(el);
    }

    private FrameworkElement Darstellung(Layoutelement e)
    {
        // Builds the visual of one free element at b x h pixels, with sizes below 1 mm raised to 1
        // mm, so zero-size lines and fresh elements stay visible; the colour defaults to black.
        var b = Math.Max(e.Breite, 1) * Px; var h = Math.Max(e.Hoehe, 1) * Px;
        var farbe = Pinsel(e.Farbe, Brushes.Black);
        switch (e.Typ)
        {
            case Elementtyp.Linie:
                // Line thickness in pt to pixels, at least 1 px. Width and height decide the
                // direction, so 60 x 0 mm is horizontal and 0 x 60 vertical; a tie counts as
                // horizontal.
                var staerke = Math.Max(1, e.Linienstaerke * 96 / 72);
                var waagerecht = e.Breite >= e.Hoehe;
                var linie = new System.Windows.Shapes.Rectangle { Fill = farbe, Width = waagerecht ? b : staerke, Height = waagerecht ? staerke : h };
                // Der Trefferbereich ist 6 Pixel dicker als die Linie – eine dünne Linie ließe sich sonst nicht greifen.
                return new System.Windows.Controls.Border { Width = waagerecht ? b : staerke + 6, Height = waagerecht ? staerke + 6 : h,
                    Background = Brushes.Transparent, Child = linie };
            case Elementtyp.Rechteck:
                // Rectangle outline at least 0.5 px; an empty or unreadable fill colour leaves it
                // transparent.
                return new System.Windows.Controls.Border { Width = b, Height = h, BorderThickness = new Thickness(Math.Max(0.5, e.Linienstaerke * 96 / 72)),
                    BorderBrush = farbe, Background = Pinsel(e.Fuellung, Brushes.Transparent) };
            case Elementtyp.Sperrflaeche:
                // Restricted areas are drawn in translucent red with their name, or a default
                // label when they have none.
                return new System.Windows.Controls.Border { Width = b, Height = h, Background = new SolidColorBrush(Color.FromArgb(50, 220, 40, 40)),
                    BorderBrush = Brushes.IndianRed, BorderThickness = new Thickness(1),
                    Child = new System.Windows.Controls.TextBlock { Text = e.Name ?? "Sperrfläche", Margin = new Thickness(4), Foreground = Brushes.IndianRed } };
            // GiroCode is drawn square, using the element width on both axes; its height value is
            // not used here.
            case Elementtyp.GiroCode:
                return new System.Windows.Controls.Border { Width = b, Height = b, Background = Brushes.Transparent,
                    Child = new System.Windows.Controls.Image { Source = _qrBeispiel, Stretch = Stretch.Uniform } };
            case Elementtyp.Firmenlogo:
                // The logo is decoded once and cached under Guid.Empty; without a logo the company
                // name is shown in bold, at least 13 pt.
                if (!_bilder.TryGetValue(Guid.Empty, out var logo)) _bilder[Guid.Empty] = logo = ERechnung.App.Infrastruktur.Bildkonverter.Anzeigen(_firma.Logo);
                UIElement inhaltLogo = logo is not null
                    ? new System.Windows.Controls.Image { Source = logo, Stretch = Stretch.Uniform,
                        HorizontalAlignment = e.Ausrichtung == Ausrichtung.Rechts ? System.Windows.HorizontalAlignment.Right : e.Ausrichtung == Ausrichtung.Mitte ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left }
                    : new System.Windows.Controls.TextBlock { Text = _firma.Name, FontWeight = FontWeights.Bold, FontSize = Math.Max(e.Groesse, 13) * 96 / 72,
                        Foreground = farbe, TextWrapping = TextWrapping.Wrap,
                        TextAlignment = e.Ausrichtung == Ausrichtung.Rechts ? TextAlignment.Right : e.Ausrichtung == Ausrichtung.Mitte ? TextAlignment.Center : TextAlignment.Left };
                return new System.Windows.Controls.Border { Width = b, Height = h, Background = Brushes.Transparent, Child = inhaltLogo };
            case Elementtyp.Firmenangaben:
                // Company data either as columns of the selected field groups or as one text from
                // Layoutinhalte.Firmentext, clipped to the element box with a faint tint, so the
                // area shows even when empty.
                UIElement inhalt = e.Anordnung == Firmenanordnung.Spalten
                    ? Firmenspalten(Layoutinhalte.Firmengruppen(_firma, e.Firmenfelder), e.Groesse, farbe)
                    : new System.Windows.Controls.TextBlock { Text = Layoutinhalte.Firmentext(_firma, e), FontSize = e.Groesse * 96 / 72,
                        Foreground = farbe, TextWrapping = TextWrapping.Wrap, FontWeight = e.Fett ? FontWeights.Bold : FontWeights.Normal,
                        TextAlignment = e.Ausrichtung == Ausrichtung.Rechts ? TextAlignment.Right : e.Ausrichtung == Ausrichtung.Mitte ? TextAlignment.Center : TextAlignment.Left };
                return new System.Windows.Controls.Border { Width = b, Height = h, Background = new SolidColorBrush(Color.FromArgb(10, 0, 120, 215)), ClipToBounds = true,
                    ToolTip = "Firmenfeld – Angaben rechts unter „Element“ auswählen", Child = inhalt };
            case Elementtyp.Bild:
                // Element image cached by element Id; without a decodable image a grey-bordered
                // placeholder text is shown instead.
                if (!_bilder.TryGetValue(e.Id, out var bild)) _bilder[e.Id] = bild = ERechnung.App.Infrastruktur.Bildkonverter.Anzeigen(e.Bild);
                return new System.Windows.Controls.Border { Width = b, Height = h, Background = Brushes.Transparent,
                    BorderBrush = bild is null ? Brushes.Gray : null, BorderThickness = bild is null ? new Thickness(1) : new Thickness(0),
                    Child = bild is null ? new System.Windows.Controls.TextBlock { Text = "Bild", Margin = new Thickness(4) }
                        : new System.Windows.Controls.Image { Source = bild, Stretch = Stretch.Uniform } };
            default: // Text (auch Seitennumerierung)
                // Text and page-number elements: a page-number element with blank text gets a
                // default pattern, any other element uses its text or an empty string.
                var text = !string.IsNullOrWhiteSpace(e.Text) || e.Typ != Elementtyp.Seitenzahl
                    ? e.Text ?? "" : "Seite {Seite} von {Seiten}";
                // Placeholders are filled from the sample context once it exists; then page number
                // and page count show the sample values 1 and 2.
                text = _beispiel is null ? text : Platzhalter.Ersetze(text, _beispiel) ?? "";
                text = text.Replace("{Seite}", "1").Replace("{Seiten}", "2");
                return new System.Windows.Controls.Border { Width = b, Height = h, Background = Brushes.Transparent,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = farbe, FontSize = e.Groesse * 96 / 72,
                        FontFamily = new FontFamily(string.IsNullOrWhiteSpace(e.Schrift) ? _def.Schrift : e.Schrift),
                        FontWeight = e.Fett ? FontWeights.Bold : FontWeights.Normal, FontStyle = e.Kursiv ? FontStyles.Italic : FontStyles.Normal,
                        TextAlignment = e.Ausrichtung == Ausrichtung.Rechts ? TextAlignment.Right : e.Ausrichtung == Ausrichtung.Mitte ? TextAlignment.Center : TextAlignment.Left
                    } };
        }
    }

    // ------------------------------------------------------------------ Interaktion

    private void ElementKlick(object sender, MouseButtonEventArgs e)
    {
        // Selects the clicked element, redraws so its frame appears, then starts a move drag;
        // ZiehenBeginnen marks the click handled, which BlattKlick checks before clearing the
        // selection.
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not Layoutelement l) return;
        _auswahl = l; Neuzeichnen(); ZiehenBeginnen(e, Ziehart.Element);
    }

    private void ZiehenBeginnen(MouseButtonEventArgs e, Ziehart art)
    {
        _zieht = art;
        _start = e.GetPosition(Blatt);
        // Snapshot for the single undo step of the whole drag. The start values depend on the
        // mode: the top guide takes InhaltErsteSeiteY on the first page and RandOben on follow
        // pages, margin modes put the current margin in _sx or _sy, and Element and Groesse take
        // the selection's position and size.
        _vorZiehen = _def.AlsJson();
        (_sx, _sy, _sw, _sh) = art switch
        {
            Ziehart.Anschrift => (_def.AnschriftX, _def.AnschriftY, 0, 0),
            Ziehart.Info => (_def.InfoX, _def.InfoY, 0, 0),
            Ziehart.Textbeginn => (0, Erste ? _def.InhaltErsteSeiteY : _def.RandOben, 0, 0),
            Ziehart.AnschriftGroesse => (0, 0, _def.AnschriftBreite, _def.AnschriftHoehe),
            Ziehart.InfoGroesse => (0, 0, _def.InfoBreite, _def.InfoHoehe),
            Ziehart.InhaltUnten => (0, _def.RandUnten, 0, 0),
            Ziehart.InhaltLinks => (_def.RandLinks, 0, 0, 0),
            Ziehart.InhaltRechts => (_def.RandRechts, 0, 0, 0),
            _ => (_auswahl?.X ?? 0, _auswahl?.Y ?? 0, _auswahl?.Breite ?? 0, _auswahl?.Hoehe ?? 0)
        };
        // Capturing the mouse on the canvas keeps move and release events coming even when the
        // pointer leaves the sheet or the clicked visual is removed by a redraw.
        Blatt.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// With grid snapping on, values round to whole millimetres, otherwise to 0.1 mm; e.g. 12.46
    /// becomes 12 or 12.5.
    /// </summary>
    private double Raste(double mm) => Raster.IsChecked == true ? Math.Round(mm) : Math.Round(mm, 1);

    private void BlattMausBewegt(object sender, MouseEventArgs e)
    {
        // Moves count only while a drag is active and the left button is still held.
        if (_zieht == Ziehart.Keine || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(Blatt);
        // Offset in mm from the drag start, e.g. 38 px to the right is about 10 mm.
        var dx = (p.X - _start.X) / Px;
        var dy = (p.Y - _start.Y) / Px;
        switch (_zieht)
        {
            case Ziehart.Element:
                if (_auswahl is not null) { _auswahl.X = Raste(_sx + dx); _auswahl.Y = Raste(_sy + dy); }
                break;
            case Ziehart.Groesse:
                if (_auswahl is not null)
                {
                    // Width stays at least 1 mm, except for lines, which may reach 0 and so turn
                    // vertical; height may reach 0 for horizontal lines.
                    _auswahl.Breite = Math.Max(_auswahl.Typ == Elementtyp.Linie ? 0 : 1, Raste(_sw + dx));
                    _auswahl.Hoehe = Math.Max(0, Raste(_sh + dy));
                }
                break;
            case Ziehart.Anschrift: (_def.AnschriftX, _def.AnschriftY) = (Raste(_sx + dx), Raste(_sy + dy)); break;
            case Ziehart.Info: (_def.InfoX, _def.InfoY) = (Raste(_sx + dx), Raste(_sy + dy)); break;
            case Ziehart.Textbeginn:
                // First page: moves the start of content on page 1 within 0..250 mm. Follow pages:
                // moves the top margin within 5..200 mm.
                if (Erste) _def.InhaltErsteSeiteY = Math.Clamp(Raste(_sy + dy), 0, 250);
                else _def.RandOben = Math.Clamp(Raste(_sy + dy), 5, 200);
                break;
            case Ziehart.AnschriftGroesse:
                (_def.AnschriftBreite, _def.AnschriftHoehe) = (Math.Max(20, Raste(_sw + dx)), Math.Max(10, Raste(_sh + dy))); break;
            case Ziehart.InfoGroesse:
                (_def.InfoBreite, _def.InfoHoehe) = (Math.Max(20, Raste(_sw + dx)), Math.Max(10, Raste(_sh + dy))); break;
            case Ziehart.InhaltUnten:
                // The bottom margin grows when the guide is dragged up, hence the subtracted
                // offset: dragging 10 mm up turns RandUnten 20 into 30; limits 5..150 mm.
                _def.RandUnten = Math.Clamp(Raste(_sy - dy), 5, 150);
                break;
            case Ziehart.InhaltLinks:
                // Dragging the left guide right widens the left margin; limits 5..80 mm.
                _def.RandLinks = Math.Clamp(Raste(_sx + dx), 5, 80);
                break;
            case Ziehart.InhaltRechts:
                // The right margin grows when the guide is dragged left, hence the subtracted
                // offset; limits 5..80 mm.
                _def.RandRechts = Math.Clamp(Raste(_sx - dx), 5, 80);
                break;
        }
        // Redraw on every move, so the sheet follows the pointer.
        Neuzeichnen();
    }

    private void BlattMausLos(object sender, MouseButtonEventArgs e)
    {
        // Ends the drag and records one undo step against the snapshot taken at its start (none if
        // nothing changed).
        if (_zieht == Ziehart.Keine) return;
        _zieht = Ziehart.Keine;
        Blatt.ReleaseMouseCapture();
        Aenderung(_vorZiehen);
        // Resetting DataContext makes DefPanel read every value again, so its fields show the new
        // margins and positions.
        DefPanel.DataContext = null; DefPanel.DataContext = _def;
        Neuzeichnen();
    }

    /// <summary>
    /// A click on the empty sheet clears the selection; clicks already handled by elements, guides
    /// or handles are skipped.
    /// </summary>
    private void BlattKlick(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled) return;
        _auswahl = null;
        Neuzeichnen();
    }

    private void Taste(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // F1 opens help; Ctrl+Z and Ctrl+Y are handled before the text box check, so they also
        // work while a text box has focus.
        if (e.Key == Key.F1) { Hilfe.Oeffnen("designer"); e.Handled = true; return; }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.Z) { Rueckgaengig(sender, e); e.Handled = true; return; }
            if (e.Key == Key.Y) { Wiederholen(sender, e); e.Handled = true; return; }
        }
        // Other shortcuts need a selection and are skipped while a text box has focus, so Delete
        // and the arrow keys still edit the text there.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox or System.Windows.Controls.Primitives.TextBoxBase || _auswahl is null) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.D)
        { Duplizieren(sender, e); e.Handled = true; return; }
        if (e.Key == Key.Delete) { Loeschen(sender, e); e.Handled = true; return; }
        // Pfeiltasten: verschieben (Umschalt = 5 mm, Alt = 0,1 mm)
        var magnitude = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5.0 : Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 0.1 : 1.0;
        // Arrow keys give a direction; any other key gives (0, 0) and leaves the event unhandled.
        var (dx, dy) = e.Key switch { Key.Left => (-magnitude, 0.0), Key.Right => (magnitude, 0.0), Key.Up => (0.0, -magnitude), Key.Down => (0.0, magnitude), _ => (0.0, 0.0) };
        if (dx == 0 && dy == 0) return;
        var vorher = _def.AlsJson();
        // Nudging rounds to 0.1 mm and ignores grid snapping; each key press is its own undo step.
        _auswahl.X = Math.Round(_auswahl.X + dx, 1);
        _auswahl.Y = Math.Round(_auswahl.Y + dy, 1);
        Aenderung(vorher);
        Neuzeichnen();
        e.Handled = true;
    }

    // ------------------------------------------------------------------ Rückgängig

    private void Aenderung(string vorher)
    {
        // Stores the pre-change snapshot only when it differs from the current JSON, so null
        // snapshots and edits that changed nothing leave the history alone; a recorded change
        // empties redo.
        if (vorher is null || vorher == _def.AlsJson()) return;
        _undo.Push(vorher);
        _redo.Clear();
        Status.Text = "geändert";
    }

    private void Zustand(string json)
    {
        // Restores a snapshot: the selection is carried over by Id, and the image cache is cleared
        // because the restored elements may hold other images.
        var id = _auswahl?.Id;
        _def = Layoutdefinition.AusJson(json);
        // Resets the baseline, so the next PanelGeaendert compares against the restored state and
        // not the replaced one.
        _vorAenderung = _def.AlsJson();
        _auswahl = _def.Elemente.FirstOrDefault(x => x.Id == id);
        _bilder.Clear();
        DefPanel.DataContext = _def;
        InfozeilenAnzeigen();
        // Not awaited: the background is re-rendered and the sheet redrawn after this method has
        // already returned.
        Meldung.SicherAsync(async () => { await HintergrundVorbereitenAsync(); Neuzeichnen(); });
    }

    private void Rueckgaengig(object sender, RoutedEventArgs e)
    {
        if (_undo.Count == 0) return;
        // The current state goes onto the redo stack before the restore, so Wiederholen can return
        // to it.
        _redo.Push(_def.AlsJson());
        Zustand(_undo.Pop());
    }

    private void Wiederholen(object sender, RoutedEventArgs e)
    {
        if (_redo.Count == 0) return;
        // The mirror of Rueckgaengig: the current state goes back onto the undo stack before the
        // redo snapshot is applied.
        _undo.Push(_def.AlsJson());
        Zustand(_redo.Pop());
    }

    /// <summary>Merkt den Zustand, sobald ein Feld im Panel den Fokus bekommt – Ausgangspunkt für das Rückgängig.</summary>
    private void PanelFokus(object sender, RoutedEventArgs e) => _vorAenderung = _def.AlsJson();

    /// <summary>
    /// Turns bound panel edits into undo steps: the baseline is the state at focus or after the
    /// previous change, and the new state becomes the next baseline, so every change event that
    /// alters the JSON records one step.
    /// </summary>
    private void PanelGeaendert(object sender, RoutedEventArgs e)
    {
        _vorAenderung ??= _def.AlsJson();
        var baseline = _vorAenderung;
        _vorAenderung = _def.AlsJson();
        // When the event brought no real change, no step is recorded and nothing is redrawn.
        if (baseline == _vorAenderung) return;
        Aenderung(baseline);
        // Drops the cached image of the selected element, so it is decoded again from its current
        // data.
        if (_auswahl is not null) _bilder.Remove(_auswahl.Id);
        Dispatcher.BeginInvoke(Neuzeichnen); // erst nach dem Zurückschreiben der Bindungswerte
    }

    private void LayoutGeaendert(object sender, RoutedEventArgs e)
    {
        // Layout-wide fields are handled exactly like the element panel.
        PanelGeaendert(sender, e);
    }

    /// <summary>Der bearbeitete Wert steht erst nach dem Ende der Zellbearbeitung in der Bindung.</summary>
    private void SpalteGeaendert(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(() => { Aenderung(_vorAenderung); _vorAenderung = _def.AlsJson(); });

    private void SeiteGewechselt(object sender, RoutedEventArgs e)
    {
        // Redraws only once the window has loaded, so page toggles before that do nothing.
        if (IsLoaded) Neuzeichnen();
    }

    private void ElementlisteGewaehlt(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by Neuzeichnen itself and clearing to null.
        if (_listeAktualisieren || Elementliste.SelectedItem is not Layoutelement l) return;
        _auswahl = l;
        // When the element is not on the page type shown, the toggle switches: elements for follow
        // pages switch to follow pages, all others to the first page.
        if (!l.AufSeite(Erste)) (l.Seiten == Seitenwahl.Folgeseiten ? Folgeseiten : ErsteSeite).IsChecked = true;
        Neuzeichnen();
    }

    private void Duplizieren(object sender, RoutedEventArgs e)
    {
        if (_auswahl is null) return;
        var vorher = _def.AlsJson();
        // The copy is moved 5 mm right and down so it is visibly separate, added at the end of the
        // list and selected; one undo step.
        var kopie = _auswahl.Kopie();
        kopie.X += 5; kopie.Y += 5;
        _def.Elemente.Add(kopie);
        _auswahl = kopie;
        Aenderung(vorher);
        Neuzeichnen();
    }

    /// <summary>Fügt das Element hinzu, das der Tag des Knopfes nennt, auf der gerade gezeigten Seite.</summary>
    private void Hinzufuegen(object sender, RoutedEventArgs e)
    {
        // The button's Tag names an Elementtyp value, or LinieSenkrecht for a vertical line;
        // Enum.Parse throws for any other tag.
        if (sender is not FrameworkElement { Tag: string art } knopf) return;
        var vorher = _def.AlsJson();
        var senkrecht = art == "LinieSenkrecht";
        var typ = senkrecht ? Elementtyp.Linie : Enum.Parse<Elementtyp>(art);
        var neu = new Layoutelement
        {
            Typ = typ, Name = (knopf as ContentControl)?.Content as string ?? art, X = 25, Y = 40,
            Breite = senkrecht ? 0 : typ == Elementtyp.GiroCode ? 25 : 60,
            Hoehe = senkrecht ? 60 : typ switch { Elementtyp.Linie => 0, Elementtyp.GiroCode => 25, Elementtyp.Text or Elementtyp.Seitenzahl => 8, _ => 20 },
            Text = typ == Elementtyp.Text ? "Text" : null,
            Seiten = Erste ? Seitenwahl.ErsteSeite : Seitenwahl.Folgeseiten,
        };
        // Company data starts with name and address selected.
        if (typ == Elementtyp.Firmenangaben) neu.Firmenfelder = [Firmenfeld.Name, Firmenfeld.Anschrift];
        _def.Elemente.Add(neu);
        _auswahl = neu;
        Aenderung(vorher);
        Neuzeichnen();
    }

    private void Loeschen(object sender, RoutedEventArgs e)
    {
        // Removes the selected element and clears the selection as one undo step; without a
        // selection nothing happens.
        if (_auswahl is null) return;
        var vorher = _def.AlsJson();
        _def.Elemente.Remove(_auswahl);
        _auswahl = null;
        Aenderung(vorher);
        Neuzeichnen();
    }

    private void PlatzhalterGewaehlt(object sender, SelectionChangedEventArgs e)
    {
        // Appends the chosen placeholder to the selected element's text; resetting the combo box
        // lets the same entry be picked again, and the SelectionChanged raised by the reset is
        // ignored by this check.
        if (Platzhalterwahl.SelectedItem is not PlatzhalterInfo p || _auswahl is null) return;
        var vorher = _def.AlsJson();
        _auswahl.Text += p.Name;
        Platzhalterwahl.SelectedItem = null;
        Aenderung(vorher);
        // Detaching the panel lets Neuzeichnen bind it again to the selection, so the text box
        // shows the added placeholder.
        ElementPanel.DataContext = null;
        Neuzeichnen();
        e.Handled = true;
    }

    private void BildLaden(object sender, RoutedEventArgs e)
    {
        // Loads a picture into the selected element, converted to PNG with 1200 as the limit, and
        // turns the element into a Bild element whatever its type was.
        if (_auswahl is null) return;
        var dialog = new OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
        if (dialog.ShowDialog(this) != true) return;
        var vorher = _def.AlsJson();
        _auswahl.Bild = ERechnung.App.Infrastruktur.Bildkonverter.AlsLogoPng(dialog.FileName, 1200);
        _auswahl.Typ = Elementtyp.Bild;
        // The cached image under this Id is dropped, so the new picture is decoded on the next
        // draw.
        _bilder.Remove(_auswahl.Id);
        Aenderung(vorher);
        Neuzeichnen();
    }

    private async void HintergrundPdf(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog(this) != true) return;
        // Checks the PDF as letterhead. If problems are found and the user agrees, the first page
        // is rendered at 300 and stored as an RGB PNG image background; otherwise the PDF itself
        // is kept.
        await Meldung.SicherAsync(async () =>
        {
            var bytes = await File.ReadAllBytesAsync(dialog.FileName);
            var vorher = _def.AlsJson();
            var problems = PdfA3Pruefer.BriefpapierPruefen(bytes);
            if (problems.Count > 0
                && Meldung.Frage("Die PDF-Datei ist nicht PDF/A-tauglich:\n• " + string.Join("\n• ", problems)
                    + "\n\nSoll die erste Seite stattdessen als Bild (300 dpi) übernommen werden? (Empfohlen)"))
            {
                var seiten = await PdfDarstellung.SeitenAsync(bytes, 300);
                _def.HintergrundBild = ERechnung.App.Infrastruktur.Bildkonverter.AlsRgbPng(seiten[0].Bild, int.MaxValue);
                _def.HintergrundPdf = null;
            }
            else
            {
                _def.HintergrundPdf = bytes;
                _def.HintergrundBild = null;
                var seitenzahl = Briefkopfimport.Seitenzahl(bytes);
                _def.HintergrundSeiteErste = 1;
                // A kept PDF uses page 1 for the first page and page 2 for follow pages, or page 1
                // again for a one-page PDF.
                _def.HintergrundSeiteFolge = seitenzahl > 1 ? 2 : 1;
            }
            Aenderung(vorher);
            // Resetting DataContext shows the new page numbers in the panel.
            DefPanel.DataContext = null; DefPanel.DataContext = _def;
            await HintergrundVorbereitenAsync();
            Neuzeichnen();
        });
    }

    private async void HintergrundBild(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg;*.tif)|*.png;*.jpg;*.jpeg;*.tif;*.tiff" };
        if (dialog.ShowDialog(this) != true) return;
        await Meldung.SicherAsync(async () =>
        {
            var vorher = _def.AlsJson();
            // 2480 pixels is 210 mm at 300 dpi (8.27 in x 300).
            var png = ERechnung.App.Infrastruktur.Bildkonverter.AlsLogoPng(dialog.FileName, 2480); // max 300 dpi
            var anzeige = ERechnung.App.Infrastruktur.Bildkonverter.Anzeigen(png);
            // An image narrower than 2000 pixels after conversion triggers a sharpness hint but is
            // used anyway.
            if (anzeige is not null && anzeige.PixelWidth < 2000)
                Meldung.Info("Hinweis: Das Bild hat weniger als 300 dpi bezogen auf A4 – der Druck kann unscharf wirken.");
            _def.HintergrundBild = png;
            _def.HintergrundPdf = null;
            Aenderung(vorher);
            await HintergrundVorbereitenAsync();
            Neuzeichnen();
        });
    }

    private void HintergrundEntfernen(object sender, RoutedEventArgs e)
    {
        var vorher = _def.AlsJson();
        // Clears both stored backgrounds and the rendered caches directly, so the next draw shows
        // a blank sheet without rendering again.
        _def.HintergrundPdf = null; _def.HintergrundBild = null; _hintergrundSeiten = Array.Empty<ERechnung.App.Infrastruktur.PdfSeite>(); _hintergrundBild = null;
        Aenderung(vorher);
        Neuzeichnen();
    }

    private async void AusPdfUebernehmen(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog(this) != true) return;
        await Meldung.SicherAsync(async () =>
        {
            // The import window receives the PDF bytes and returns the elements to take over.
            var fenster = new PdfImportFenster(await File.ReadAllBytesAsync(dialog.FileName)) { Owner = this };
            // Cancelling or an empty result changes nothing; otherwise every element is appended
            // as one undo step.
            if (fenster.ShowDialog() != true || fenster.Ergebnis.Count == 0) return;
            var vorher = _def.AlsJson();
            _def.Elemente.AddRange(fenster.Ergebnis);
            Aenderung(vorher);
            Neuzeichnen();
            Status.Text = $"{fenster.Ergebnis.Count} Elemente übernommen.";
        });
    }

    private async void Speichern(object sender, RoutedEventArgs e)
    {
        await Meldung.SicherAsync(async () =>
        {
            // Saves layout and definition together and adopts the returned layout record for the
            // header, the version display and the title.
            var ergebnis = await _daten.LayoutSpeichernAsync(_layout, _def);
            _layout = ergebnis.Layout;
            KopfPanel.DataContext = _layout;
            // The saved snapshot now matches, so closing no longer asks until the next change.
            _gespeichert = _def.AlsJson();
            Status.Text = $"Gespeichert als Version {_layout.AktuelleVersion} ({DateTime.Now:HH:mm:ss}).";
            Title = Titelleiste.Title = "Formular-Designer – " + _layout.Name;
            // Notes returned by the save are shown after the save succeeded.
            if (ergebnis.Hinweise.Count > 0)
                Meldung.Info("Gespeichert. Hinweise:\n\n• " + string.Join("\n• ", ergebnis.Hinweise.Select(h => h.Text)));
        });
    }

    private async void Vorschau(object sender, RoutedEventArgs e)
    {
        await Meldung.SicherAsync(async () =>
        {
            // Wert is boxed; only an int counts as a document Id, and the first entry (null) gives
            // sample data.
            int? belegId = (VorschauBeleg.SelectedItem as Auswahlwert)?.Wert is int i ? i : null;
            // The preview is rendered for the layout's type, or Rechnung when it has none, with
            // the full letterhead.
            var pdf = await _daten.LayoutVorschauAsync(_def, _layout.Belegart ?? Belegart.Rechnung, belegId, Briefkopf.Vollstaendig);
            var fenster = new PdfFenster(pdf, "Vorschau – " + _layout.Name, _daten);
            fenster.Owner = this;
            // The preview window opens non-modal, so the designer stays usable.
            fenster.Show();
        });
    }

    private void Pruefen(object sender, RoutedEventArgs e)
    {
        // The checks run as for invoices when the layout has no type, or when a Beleg of its type
        // is an invoice document.
        var alsRechnung = _layout.Belegart is null || new Beleg { Art = _layout.Belegart.Value }.IstRechnungsbeleg;
        var meldungen = _def.Pruefe(alsRechnung);
        Meldung.Info(meldungen.Count == 0 ? "Keine Beanstandungen – alle Pflichtangaben sind abgedeckt."
            : string.Join("\n", meldungen.Select(m => $"{Anzeige.Text(m.Schwere)}: {m.Text}")));
    }

    private void FirmenfeldGeklickt(object sender, RoutedEventArgs e)
    {
        // Toggles one company field on the selection without adding duplicates; only sets the undo
        // baseline if none exists yet.
        if (_auswahl is null || sender is not System.Windows.Controls.CheckBox { Tag: Firmenfeld f } kasten) return;
        _vorAenderung ??= _def.AlsJson();
        if (kasten.IsChecked == true) { if (!_auswahl.Firmenfelder.Contains(f)) _auswahl.Firmenfelder.Add(f); }
        else _auswahl.Firmenfelder.Remove(f);
        // Sorts the list back into enum order, so the field order does not depend on the order of
        // clicks.
        _auswahl.Firmenfelder = Enum.GetValues<Firmenfeld>().Where(_auswahl.Firmenfelder.Contains).ToList();
    }

    // ------------------------------------------------------------------ Infozeilen

    private void InfozeilenAnzeigen()
    {
        // Rebuilds the display wrappers for the info lines and restores the selection by reference
        // to the underlying Infozeile, because the wrappers are new each time.
        var gewaehlt = (Infozeilen.SelectedItem as InfozeileAnzeige)?.Zeile;
        var anzeigen = _def.Infozeilen.Select(z => new InfozeileAnzeige(z, _beispielbeleg)).ToList();
        Infozeilen.ItemsSource = anzeigen;
        Infozeilen.SelectedItem = anzeigen.FirstOrDefault(x => ReferenceEquals(x.Zeile, gewaehlt));
    }

    private void InfozeileVerschieben(int richtung)
    {
        if (Infozeilen.SelectedItem is not InfozeileAnzeige ausgewaehlt) return;
        // Swaps the selected line with its neighbour; the first line cannot move up nor the last
        // down, e.g. index 0 with −1 gives −1 and the method returns.
        int a = _def.Infozeilen.IndexOf(ausgewaehlt.Zeile), b = a + richtung;
        if (a < 0 || b < 0 || b >= _def.Infozeilen.Count) return;
        var vorher = _def.AlsJson();
        (_def.Infozeilen[a], _def.Infozeilen[b]) = (_def.Infozeilen[b], _def.Infozeilen[a]);
        Aenderung(vorher);
        InfozeilenAnzeigen();
        Neuzeichnen();
    }

    private void InfozeileHoch(object sender, RoutedEventArgs e) => InfozeileVerschieben(-1);
    private void InfozeileRunter(object sender, RoutedEventArgs e) => InfozeileVerschieben(1);

    private void InfozeileNeu(object sender, RoutedEventArgs e)
    {
        var vorher = _def.AlsJson();
        // New free line with a sample label and a company phone placeholder, selected afterwards
        // as the last display entry.
        var neu = new Infozeile { Feld = Infofeld.Frei, Bezeichnung = "Ihr Ansprechpartner", Text = "{Firma.Telefon}" };
        _def.Infozeilen.Add(neu);
        Aenderung(vorher);
        InfozeilenAnzeigen();
        Infozeilen.SelectedItem = (Infozeilen.ItemsSource as List<InfozeileAnzeige>)?.LastOrDefault();
        Neuzeichnen();
    }

    private void InfozeileEntfernen(object sender, RoutedEventArgs e)
    {
        // Only free lines (Feld Frei) can be removed; predefined lines are switched off instead.
        if (Infozeilen.SelectedItem is not InfozeileAnzeige { Zeile.Feld: Infofeld.Frei } ausgewaehlt)
        {
            Meldung.Info("Entfernt werden können nur eigene Zeilen. Vorgegebene Angaben bitte abhaken.");
            return;
        }
        var vorher = _def.AlsJson();
        _def.Infozeilen.Remove(ausgewaehlt.Zeile);
        Aenderung(vorher);
        InfozeilenAnzeigen();
        Neuzeichnen();
    }
}
