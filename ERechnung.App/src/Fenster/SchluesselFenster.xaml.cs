/*
 * Shows a newly generated recovery key and lets the user copy it to the clipboard or save it as a
 * text file together with the database path and the creation time. The finish button follows the
 * confirmation checkbox. Any attempt to close the window while that box is not ticked asks first,
 * and the window stays open if the user declines.
 */
using System;
using System.IO;
using System.Windows;
using ERechnung.App.Infrastruktur;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Zeigt den frisch erzeugten Wiederherstellungsschlüssel der als geheim markierten
/// Datenbank (Administrator-Anmeldung). Ohne ihn ist ein vergessenes
/// Administrator-Passwort nicht mehr zu retten.
/// </summary>
public partial class SchluesselFenster : FluentWindow
{
    private readonly string _datenbank;

    public SchluesselFenster(string schluessel, string datenbank)
    {
        InitializeComponent();
        Schluessel.Text = schluessel;
        _datenbank = datenbank;
        // Auch beim Schließen über X warnen, solange die Aufbewahrung nicht bestätigt ist.
        Closing += (_, e) =>
        {
            // Setting DialogResult in Schliessen raises Closing too, so the question is asked on
            // every route out of the window unless Bestaetigt is explicitly checked.
            if (Bestaetigt.IsChecked != true
                && !Meldung.Frage("Ohne aufbewahrten Schlüssel kann ein vergessenes Administrator-Passwort nur über den Hersteller-Support zurückgesetzt werden. Trotzdem schließen?"))
            {
                e.Cancel = true;
            }
        };
    }

    private void Kopieren(object sender, RoutedEventArgs e) => Clipboard.SetText(Schluessel.Text);

    private void Speichern(object sender, RoutedEventArgs e)
    {
        var f = new SaveFileDialog { FileName = "OBVOLIN-Kontor-Wiederherstellungsschluessel.txt", Filter = "Textdatei (*.txt)|*.txt" };
        if (f.ShowDialog() != true) return;
        // WriteAllText replaces any existing file at the chosen path, and the timestamp is local
        // time.
        File.WriteAllText(f.FileName,
            "OBVOLIN-Kontor – Wiederherstellungsschlüssel für das Administrator-Passwort\r\n\r\n"
          + $"Datenbank: {_datenbank}\r\n"
          + $"Erstellt am: {DateTime.Now:dd.MM.yyyy HH:mm}\r\n\r\n"
          + $"Schlüssel: {Schluessel.Text}\r\n\r\n"
          + "Verwendung: Bei der Anmeldung „Passwort vergessen?“ wählen und den Schlüssel eingeben. Danach wird ein neuer Schlüssel angezeigt.\r\n"
          + "Bitte sicher und getrennt vom Rechner aufbewahren.\r\n");
        Meldung.Info("Gespeichert: " + f.FileName + "\n\nBitte die Datei an einem sicheren Ort aufbewahren (z. B. USB-Stick im Tresor).");
    }

    /// <summary>
    /// IsChecked is nullable, so only an explicit true enables Fertig, while unchecked or
    /// indeterminate disables it.
    /// </summary>
    private void Bestaetigung(object sender, RoutedEventArgs e) =>
        Fertig.IsEnabled = Bestaetigt.IsChecked == true;

    private void Schliessen(object sender, RoutedEventArgs e) => DialogResult = true;
}
