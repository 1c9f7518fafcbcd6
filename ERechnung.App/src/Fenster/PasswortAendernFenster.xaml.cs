/*
 * Lets the signed-in user enter a new password twice and store it through PasswortSetzenAsync,
 * closing with true only when saving succeeds.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Setzt das Passwort des angemeldeten Benutzers neu.
/// </summary>
public partial class PasswortAendernFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;

    public PasswortAendernFenster(IDatenzugriff daten)
    {
        InitializeComponent();
        _daten = daten;
        Loaded += (_, _) => Neu1.Focus();
    }

    private async void Speichern(object sender, RoutedEventArgs e)
    {
        if (Neu1.Password != Neu2.Password)
        {
            Meldung.Info("Die beiden Passwörter stimmen nicht überein.");
            return;
        }
        if (await Meldung.SicherAsync(() =>
            _daten.PasswortSetzenAsync(_daten.Benutzer.Id, Neu1.Password)))
        {
            // This flag is cleared on the in-memory user only after saving succeeded, so a failed
            // attempt leaves it set.
            _daten.Benutzer.PasswortAendern = false;
            DialogResult = true;
        }
    }
}
