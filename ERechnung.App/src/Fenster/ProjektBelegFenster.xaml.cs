/*
 * Lets the user pick an existing project or create a new one, then creates an Abschlags-, Schluss-
 * or Teilschlussrechnung for it through IDatenzugriff. The constructor adapts title, amount
 * section and hint to the Belegart. The Loaded handler fills the project list, the customer list,
 * a proposed project number and the tax rates. ArtGewechselt switches which input group is
 * enabled. Anlegen validates the input, saves a new project first if needed, then calls the
 * creation method matching _art and sets Ergebnis before DialogResult.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Belege;
using ERechnung.Core.Model;

namespace ERechnung.App.Fenster;

/// <summary>Anlage oder Auswahl eines <see cref="Projekt"/> sowie Anlage einer Abschlags- oder Schlussrechnung daran.</summary>
public partial class ProjektBelegFenster : Wpf.Ui.Controls.FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegart _art;
    private readonly int? _kundeId;

    /// <summary>Der angelegte Beleg; gesetzt, bevor <see cref="Window.DialogResult"/> auf true geht.</summary>
    public Beleg? Ergebnis { get; private set; }

    /// <param name="daten">Datenzugriff.</param>
    /// <param name="art">Abschlags-, Schluss- oder Teilschlussrechnung.</param>
    /// <param name="kundeId">Vorbelegung des Kunden und Filter der Aufträge.</param>
    /// <param name="projektId">Vorauswahl des Auftrags.</param>
    public ProjektBelegFenster(IDatenzugriff daten, Belegart art, int? kundeId, int? projektId = null)
    {
        InitializeComponent();
        _daten = daten;
        _art = art;
        _kundeId = kundeId;
        // The default arm covers Schlussrechnung and any other Belegart value.
        Titelleiste.Title = Title = art switch
        {
            Belegart.Abschlagsrechnung => "Neue Abschlagsrechnung",
            Belegart.Teilschlussrechnung => "Neue Teilschlussrechnung",
            _ => "Neue Schlussrechnung",
        };
        Abschlag.Visibility = art == Belegart.Abschlagsrechnung ? Visibility.Visible : Visibility.Collapsed;
        Hinweis.Text = art == Belegart.Abschlagsrechnung
            ? "Die Abschlagsrechnung wird innerhalb des Auftrags automatisch nummeriert („1. Abschlagsrechnung“ …) und weist die Umsatzsteuer auf den Abschlag aus (§ 14 Abs. 5 Satz 1 UStG)."
            : "Alle noch nicht verrechneten Abschlagsrechnungen des Auftrags werden vorausgewählt; im Beleg kann die Auswahl geändert werden. Bitte die Gesamtleistung als Positionen erfassen.";

        Loaded += async (_, _) => await Meldung.SicherAsync(async () =>
        {
            // Projects already marked Schlussgerechnet are dropped unless a Teilschlussrechnung is
            // being created, since only that kind may follow a final invoice.
            var projekte = (await daten.ProjekteAsync(kundeId))
                .Where(p => art == Belegart.Teilschlussrechnung || !p.Schlussgerechnet).ToList();
            Projekte.ItemsSource = projekte;
            // Prefers the passed projektId, otherwise the first entry; with an empty list the
            // selection stays null.
            Projekte.SelectedItem = Projekte.Items.Cast<Projektzeile>()
                .FirstOrDefault(p => p.Id == projektId) ?? Projekte.Items.Cast<Projektzeile>().FirstOrDefault();
            // With no selectable project, the dialog starts in new-project mode.
            if (projekte.Count == 0) NeuesProjekt.IsChecked = true;

            var kunden = (await daten.ListeAsync<Kunde>())
                .Where(k => k.Aktiv).OrderBy(k => k.Anzeigename).ToList();
            Kunden.ItemsSource = kunden;
            Kunden.SelectedItem = kunden.FirstOrDefault(k => k.Id == kundeId);
            // A passed kundeId locks the customer, matching the customer filter of the project
            // list.
            Kunden.IsEnabled = kundeId is null;

            // Called without a customer argument, so the next number is derived from this result
            // rather than the filtered list above.
            var nummern = await daten.ProjekteAsync();
            var jahr = DateTime.Today.Year;
            // Only numbers of the form P-{jahr}-digits for the current year count. Existing
            // P-{jahr}-007 and P-{jahr}-012 give 13; if none match, DefaultIfEmpty makes it 0 + 1
            // = 1.
            var naechste = nummern
                .Select(p => System.Text.RegularExpressions.Regex.Match(p.Nummer, $@"^P-{jahr}-(\d+)$"))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max() + 1;
            // The 000 format pads to three digits, so 13 becomes 013; from 1000 on, all digits are
            // written.
            Nummer.Text = $"P-{jahr}-{naechste:000}";

            var steuersaetze = (await daten.ListeAsync<Steuersatz>()).Where(s => s.Aktiv).ToList();
            Steuersaetze.ItemsSource = steuersaetze;
            // The default rate is chosen from the active rates, the company data and today's date.
            Steuersaetze.SelectedItem = Belegvorlage.StandardSteuersatz(steuersaetze, await daten.FirmaAsync(), DateOnly.FromDateTime(DateTime.Today));
        });
    }

    private void ArtGewechselt(object sender, RoutedEventArgs e)
    {
        if (NeuFelder is null) return;   // während InitializeComponent
        NeuFelder.IsEnabled = NeuesProjekt.IsChecked == true;
        Projekte.IsEnabled = Vorhanden.IsChecked == true;
    }

    /// <summary>
    /// Strips euro and percent signs and parses German number format, so "1.234,50 €" yields
    /// 1234.50; empty or unparsable text yields null.
    /// </summary>
    private static decimal? Zahl(string text) =>
        decimal.TryParse(text.Replace("€", "").Replace("%", "").Trim(), NumberStyles.Number,
            CultureInfo.GetCultureInfo("de-DE"), out var wert) ? wert : null;

    private async void Anlegen(object sender, RoutedEventArgs e)
    {
        // Disabled while the creation runs, so a second click cannot start a second creation; it
        // is re-enabled after every path, including early returns.
        OkKnopf.IsEnabled = false;
        await Meldung.SicherAsync(async () =>
        {
            int projektId;
            decimal? festbetrag = null, prozent = null;
            if (_art == Belegart.Abschlagsrechnung)
            {
                festbetrag = Festbetrag.IsChecked == true ? Zahl(BetragWert.Text) : null;
                prozent = Prozent.IsChecked == true ? Zahl(ProzentWert.Text) : null;
                // A checked option with unparsable text stops before anything is saved; if neither
                // option is checked, both values stay null.
                if (Festbetrag.IsChecked == true && festbetrag is null) { Meldung.Info("Bitte einen Betrag eingeben."); return; }
                if (Prozent.IsChecked == true && prozent is null) { Meldung.Info("Bitte einen Prozentsatz eingeben."); return; }
            }

            if (NeuesProjekt.IsChecked == true)
            {
                if (Kunden.SelectedItem is not Kunde kunde)
                {
                    Meldung.Info("Bitte einen Kunden wählen.");
                    return;
                }

                // The project is stored before the invoice is created, and its new Id is used for
                // it; an unparsable Auftragssumme is saved as null.
                projektId = (await _daten.SpeichernAsync(new Projekt
                {
                    Nummer = Nummer.Text.Trim(),
                    Bezeichnung = Bezeichnung.Text.Trim(),
                    KundeId = kunde.Id,
                    AuftragssummeNetto = Zahl(Auftragssumme.Text),
                })).Id;
            }
            else if (Projekte.SelectedItem is Projektzeile vorhanden)
                projektId = vorhanden.Id;
            else
            {
                Meldung.Info("Bitte einen Auftrag wählen oder einen neuen anlegen.");
                return;
            }

            if (_art == Belegart.Abschlagsrechnung)
            {
                Ergebnis = await _daten.AbschlagAnlegenAsync(new Abschlagauftrag(projektId, festbetrag, prozent,
                    (Steuersaetze.SelectedItem as Steuersatz)?.Id));
            }
            else
            {
                // The flag is true only for a Teilschlussrechnung.
                Ergebnis = await _daten.SchlussrechnungAnlegenAsync(projektId, _art == Belegart.Teilschlussrechnung);
            }

            // Ergebnis is already set here, so the caller can read it once ShowDialog returns
            // true.
            DialogResult = true;
        });
        OkKnopf.IsEnabled = true;
    }
}
