/*
 * Shows the Pruefpflicht text; the confirm button is enabled only while the checkbox is ticked.
 */
using System.Windows;
using ERechnung.Anwendung;

namespace ERechnung.App.Fenster;

/// <summary>Bestätigung der Prüfpflicht.</summary>
public partial class PruefpflichtFenster : Wpf.Ui.Controls.FluentWindow
{
    public PruefpflichtFenster()
    {
        InitializeComponent();
        Hinweistext.Text = Pruefpflicht.Text;
        HakenText.Text = "Ich habe die Hinweise gelesen. Ich prüfe meine Belege vor dem Versand selbst und akzeptiere die Haftungsregelung.";
    }

    private void HakenGeklickt(object sender, RoutedEventArgs e) => Bestaetigen.IsEnabled = Haken.IsChecked == true;

    /// <summary>
    /// Checks the tick again, so the result is true only if it is ticked.
    /// </summary>
    private void BestaetigenGeklickt(object sender, RoutedEventArgs e) => DialogResult = Haken.IsChecked == true;

    private void Ablehnen(object sender, RoutedEventArgs e) => DialogResult = false;
}
