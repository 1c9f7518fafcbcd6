/*
 * Lets the user pick a printer and the letterhead parts (logo, header, footer, position of
 * mandatory details) for one document, then previews or prints a PDF built from those choices.
 * Choosing a printer loads the choice stored for that printer and document type into the
 * checkboxes. The with/without letterhead options switch all three parts at once, and the _laedt
 * flag keeps the loading step from setting off that switch. Printing can first save the current
 * choice under the same key, then renders the PDF and sends it to the chosen printer.
 */
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Export.Pdf;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using WpfMeldung = System.Windows.MessageBox;

namespace ERechnung.App.Fenster;

// eigenes Drucken-Fenster; der Briefkopf gilt hier nur für diesen Ausdruck
public partial class DruckFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _beleg;
    private bool _laedt;

    public DruckFenster(IDatenzugriff daten, Belegzeile beleg)
    {
        InitializeComponent();
        _daten = daten;
        _beleg = beleg;
        Title = Titelleiste.Title = "Drucken – " + Anzeige.Text(beleg.Art) + " " + (beleg.Nummer ?? "(Entwurf)");

        var drucker = PdfDarstellung.Drucker();
        Drucker.ItemsSource = drucker;
        var standard = PdfDarstellung.Standarddrucker();
        // Prefers the system default printer, matched by full name, and otherwise takes the first
        // in the list; the selection stays null when no printer exists.
        Drucker.SelectedItem = drucker.FirstOrDefault(d => d.FullName == standard) ?? drucker.FirstOrDefault();
        // Warnung im XAML ohne Binding, also: jede Veränderung des Fuß-Häkchens
        // oder der Pflichtangaben prüft sie einmal nach
        Fuss.Checked += (_, _) => WarnungPruefen();
        Fuss.Unchecked += (_, _) => WarnungPruefen();
        Pflichtangaben.SelectionChanged += (_, _) => WarnungPruefen();

        // With no printer selected, no stored choice is loaded, so the with-letterhead option is
        // preset.
        if (Drucker.SelectedItem is null)
            MitBriefkopf.IsChecked = true;
    }

    private string Schluessel(string drucker) => Einstellungsschluessel.DruckBriefkopf(drucker, _beleg.Art);

    private async void DruckerGewechselt(object sender, SelectionChangedEventArgs e)
    {
        if (Drucker.SelectedItem is not PrintQueue drucker) return;
        var gespeichert = await _daten.EinstellungAsync(Schluessel(drucker.FullName));
        _laedt = true;                      // das Laden soll die Häkchen nicht über PapierGewechselt überschreiben
        // The stored format is logo|header|footer|position, and a missing setting means all parts
        // on at position 0. Any part other than "0", even a missing one, counts as on: "1|0" gives
        // logo on, header off, footer on, position 0.
        var teile = (gespeichert ?? "1|1|1|0").Split('|');
        Logo.IsChecked = teile.ElementAtOrDefault(0) != "0";
        Kopf.IsChecked = teile.ElementAtOrDefault(1) != "0";
        Fuss.IsChecked = teile.ElementAtOrDefault(2) != "0";
        Pflichtangaben.SelectedIndex = int.TryParse(teile.ElementAtOrDefault(3), out var p) ? p : 0;
        // The with-letterhead option is set only when all three parts are on, so a mixed choice
        // such as 1|0|1 selects the without option.
        var eigenerKopf = Logo.IsChecked == true && Kopf.IsChecked == true && Fuss.IsChecked == true;
        MitBriefkopf.IsChecked = eigenerKopf;
        OhneBriefkopf.IsChecked = !eigenerKopf;
        _laedt = false;
        WarnungPruefen();
    }

    private void PapierGewechselt(object sender, RoutedEventArgs e)
    {
        if (_laedt) return;
        var eigenerKopf = MitBriefkopf.IsChecked == true;
        Logo.IsChecked = Kopf.IsChecked = Fuss.IsChecked = eigenerKopf;
        WarnungPruefen();
    }

    /// <summary>
    /// The warning shows only when the footer is off and position index 0 is selected.
    /// </summary>
    private void WarnungPruefen() =>
        Warnung.Visibility = (Fuss.IsChecked != true && Pflichtangaben.SelectedIndex == 0)
            ? Visibility.Visible : Visibility.Collapsed;

    private Briefkopf Auswahl() => new(Logo.IsChecked == true, Kopf.IsChecked == true, Fuss.IsChecked == true,
        (Pflichtangabenposition)Math.Max(0, Pflichtangaben.SelectedIndex));

    private async void Vorschau(object sender, RoutedEventArgs e) => await Meldung.SicherAsync(async () =>
    {
        var pdf = await _daten.DruckPdfAsync(_beleg.Id, Auswahl());
        Window fenster = new PdfFenster(pdf, Title, _daten) { Owner = this };
        fenster.Show();
    });

    private async void Drucken(object sender, RoutedEventArgs e)
    {
        if (Drucker.SelectedItem is not PrintQueue drucker) { Meldung.Info("Bitte einen Drucker wählen."); return; }
        DruckenKnopf.IsEnabled = false;
        var erledigt = await Meldung.SicherAsync(async () =>
        {
            var bk = Auswahl();
            // Saves in the same pipe format that DruckerGewechselt parses.
            if (Merken.IsChecked == true)
                await _daten.EinstellungSetzenAsync(Schluessel(drucker.FullName),
                    $"{(bk.Logo ? 1 : 0)}|{(bk.Kopfzeile ? 1 : 0)}|{(bk.Fusszeile ? 1 : 0)}|{(int)bk.Pflichtangaben}");
            var pdf = await _daten.DruckPdfAsync(_beleg.Id, bk);
            // An empty copies field prints one copy.
            await PdfDarstellung.DruckenAsync(pdf, drucker, Title, (int)(Kopien.Value ?? 1));
        });
        DruckenKnopf.IsEnabled = true;
        // The window closes with a positive result only when SicherAsync returns true; otherwise
        // it stays open with the button enabled again.
        if (erledigt) DialogResult = true;
    }
}
