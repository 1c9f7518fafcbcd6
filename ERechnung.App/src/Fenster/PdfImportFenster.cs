/*
 * A dialog that lists the elements Briefkopfimport.Auslesen finds on one page of a PDF letterhead
 * and lets the user tick which to keep. The page chooser rebuilds the list through Laden, the two
 * buttons tick or clear every entry, and Übernehmen copies the layout elements of the ticked
 * entries into Ergebnis before closing with a positive result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ERechnung.Core.Layout;
using ERechnung.Designer;

namespace ERechnung.App.Fenster;

/// <summary>Auswahl der wiederverwendbaren Elemente aus einem Briefbogen.</summary>
public sealed class PdfImportFenster : Window
{
    /// <summary>
    /// Raw PDF bytes, kept so Laden can read any page again after the page selection changes.
    /// </summary>
    private readonly byte[] _pdf;
    private readonly ListBox _liste = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly ComboBox _seite = new() { Width = 90, Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Rows for the current page only; Laden replaces it with new rows, so ticks made on another
    /// page are lost when the page changes.
    /// </summary>
    private List<Eintrag> _eintraege = [];

    public List<Layoutelement> Ergebnis { get; } = [];

    public PdfImportFenster(byte[] pdf)
    {
        _pdf = pdf;
        Title = "Briefkopf aus PDF übernehmen";
        Width = 720;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

        // Offers page numbers 1 to Seitenzahl, e.g. 3 pages give the choices 1, 2 and 3.
        _seite.ItemsSource = Enumerable.Range(1, Briefkopfimport.Seitenzahl(pdf)).ToList();
        _seite.SelectedIndex = 0;
        _seite.SelectionChanged += (_, _) => Laden();

        var vorlage = new DataTemplate();
        var hakchen = new FrameworkElementFactory(typeof(CheckBox));
        // IsChecked binds two-way by default, so ticking a box writes straight into
        // Eintrag.Gewaehlt.
        hakchen.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(Eintrag.Gewaehlt)));
        hakchen.SetBinding(ContentProperty, new System.Windows.Data.Binding(nameof(Eintrag.Beschreibung)));
        vorlage.VisualTree = hakchen;
        _liste.ItemTemplate = vorlage;

        var leiste = new StackPanel { Orientation = Orientation.Horizontal };
        leiste.Children.Add(new TextBlock { Text = "Seite:", VerticalAlignment = VerticalAlignment.Center });
        leiste.Children.Add(_seite);
        var alle = new Button { Content = "Alle", Margin = new Thickness(16, 0, 0, 0) };
        alle.Click += (_, _) => Alle(true);
        var keine = new Button { Content = "Keine", Margin = new Thickness(8, 0, 0, 0) };
        keine.Click += (_, _) => Alle(false);
        leiste.Children.Add(alle);
        leiste.Children.Add(keine);

        var hinweis = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Opacity = .8,
            Text = "Die gewählten Texte, Bilder und Linien werden als einzelne, frei bearbeitbare Elemente übernommen (nur beim Druck mit Briefkopf). Elemente im oberen und unteren Seitenbereich sind vorausgewählt.",
        };

        var uebernehmen = new Button { Content = "Übernehmen", IsDefault = true, MinWidth = 110 };
        uebernehmen.Click += (_, _) =>
        {
            // Reads the ticks from the row objects rather than from the controls, taking the
            // Layoutelement behind each ticked Importelement.
            Ergebnis.AddRange(_eintraege.Where(x => x.Gewaehlt).Select(x => x.Element.Element));
            DialogResult = true;
        };
        var abbrechen = new Button { Content = "Abbrechen", IsCancel = true, MinWidth = 110, Margin = new Thickness(8, 0, 0, 0) };
        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        knoepfe.Children.Add(uebernehmen);
        knoepfe.Children.Add(abbrechen);

        var dock = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(leiste, Dock.Top);
        DockPanel.SetDock(hinweis, Dock.Top);
        DockPanel.SetDock(knoepfe, Dock.Bottom);
        dock.Children.Add(leiste);
        dock.Children.Add(hinweis);
        dock.Children.Add(knoepfe);
        // Added last so the DockPanel lets the list fill the space left between the top bars and
        // the buttons.
        dock.Children.Add(_liste);
        Content = dock;
        Laden();
    }

    private void Laden()
    {
        // Falls back to page 1 when nothing is selected in the page box.
        var seite = _seite.SelectedItem is int n ? n : 1;
        _eintraege = Briefkopfimport.Auslesen(_pdf, seite).Select(e => new Eintrag(e)).ToList();
        _liste.ItemsSource = _eintraege;
    }

    private void Alle(bool wert)
    {
        foreach (var eintrag in _eintraege) eintrag.Gewaehlt = wert;
        // Eintrag raises no change notifications, so the ItemsSource is cleared and set again to
        // make the check boxes show the new values.
        _liste.ItemsSource = null;
        _liste.ItemsSource = _eintraege;
    }

    /// <summary>
    /// One list row; it starts ticked when the import marks the element as preselected.
    /// </summary>
    private sealed class Eintrag
    {
        public Importelement Element { get; }
        public bool Gewaehlt { get; set; }
        public string Beschreibung => Element.Beschreibung;

        public Eintrag(Importelement e)
        {
            Element = e;
            Gewaehlt = e.Vorausgewaehlt;
        }
    }
}
