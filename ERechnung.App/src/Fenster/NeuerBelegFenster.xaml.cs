/*
 * Opens a dialog where the user picks a document type and one of the active customers. The dialog
 * hands both back to the caller through Belegart and KundeId once DialogResult is set to true.
 */
using System.Windows;
using System.Windows.Controls;
using ERechnung.Anwendung;
using ERechnung.Core.Model;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Legt einen neuen Beleg an: die Belegart und der Kunde.
/// </summary>
public partial class NeuerBelegFenster : FluentWindow
{
    public Belegart Belegart { get; private set; } = Belegart.Rechnung;
    /// <summary>Der ausgewählte Kunde; null, wenn noch keiner gewählt ist.</summary>
    public int? KundeId { get; private set; }

    public NeuerBelegFenster(IDatenzugriff daten)
    {
        InitializeComponent();
        // Beim Start aus allen aktiven Kunden wählen.
        Loaded += async (_, _) =>
        {
            // Customers load asynchronously after the window appears, so the list is empty until
            // the query returns.
            Kunden.ItemsSource = (await daten.ListeAsync<Kunde>())
                .Where(k => k.Aktiv).OrderBy(k => k.Anzeigename).ToList();
            Kunden.Focus();
        };
    }

    private void Anlegen(object sender, RoutedEventArgs e)
    {
        // The first checked option in this order wins, and Rechnung is used when none is checked.
        Belegart = Abschlag.IsChecked == true ? Belegart.Abschlagsrechnung
            : Schluss.IsChecked == true ? Belegart.Schlussrechnung
            : Teilschluss.IsChecked == true ? Belegart.Teilschlussrechnung
            : Angebot.IsChecked == true ? Belegart.Angebot
            : Auftrag.IsChecked == true ? Belegart.Auftragsbestaetigung
            : Lieferschein.IsChecked == true ? Belegart.Lieferschein
            : Gutschrift.IsChecked == true ? Belegart.Gutschrift
            : Belegart.Rechnung;
        // This is null when no customer is selected, and the dialog still closes with true.
        KundeId = (Kunden.SelectedItem as Kunde)?.Id;
        DialogResult = true;
    }
}
