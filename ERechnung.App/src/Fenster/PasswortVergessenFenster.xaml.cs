/*
 * Offers two recovery paths for a forgotten password, both running through Kontozugang with the
 * DbContext factory. The first resets the password with the personal recovery key. The second
 * generates a request text for the manufacturer and then applies the answer. While a call runs,
 * the window disables itself, and it closes with true only when Meldung.SicherAsync reports
 * success. After a key reset, the newly issued key is shown at once in SchluesselFenster, which
 * also receives the database name.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Sicherheit;
using Microsoft.EntityFrameworkCore;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Zwei Wege, wenn das Passwort vergessen wurde: mit dem persönlichen
/// Wiederherstellungsschlüssel oder mit der Antwort des Herstellers.
/// </summary>
public partial class PasswortVergessenFenster : FluentWindow
{
    private readonly IDbContextFactory<ERechnung.Data.ERechnungDbContext> _factory;
    private readonly string _datenbank;

    public PasswortVergessenFenster(
        IDbContextFactory<ERechnung.Data.ERechnungDbContext> factory, string datenbank)
    {
        InitializeComponent();
        _factory = factory; _datenbank = datenbank;
        // Den Anfragetext erst erzeugen, wenn der zweite Weg aufgeklappt wird.
        Wege.SelectionChanged += async (_, _) =>
        {
            // Index 1 is the second path, and its request is generated only the first time it is
            // opened while the text is empty. AnfrageErzeugen regenerates it on demand.
            if (Wege.SelectedIndex == 1 && string.IsNullOrEmpty(Anfrage.Text))
                await AnfrageNeuAsync();
        };
    }

    private async Task AnfrageNeuAsync() =>
        await Meldung.SicherAsync(async () => Anfrage.Text = await Kontozugang.HerstellerAnfrageAsync(_factory));

    private async void AnfrageErzeugen(object sender, RoutedEventArgs e) => await AnfrageNeuAsync();

    private void AnfrageKopieren(object sender, RoutedEventArgs e)
    {
        // An empty text is skipped, so nothing reaches the clipboard before a request exists.
        if (Anfrage.Text.Length > 0) Clipboard.SetText(Anfrage.Text);
    }

    private async void MitSchluessel(object sender, RoutedEventArgs e)
    {
        if (Neu1.Password != Neu2.Password)
        {
            Meldung.Info("Die beiden neuen Passwörter stimmen nicht überein.");
            return;
        }
        // Disabling the window blocks repeated clicks while awaiting, and finally re-enables it
        // even when the call fails.
        IsEnabled = false;
        try
        {
            string neuerSchluessel = null;
            // Both a true result and a returned key are required. If no key comes back, the window
            // stays open without a message.
            if (await Meldung.SicherAsync(async () => neuerSchluessel = await Kontozugang.MitSchluesselZuruecksetzenAsync(
                _factory, Schluessel.Text, AdminSchluessel.Text, Neu1.Password)) && neuerSchluessel != null)
            {
                Meldung.Info("Das Passwort wurde neu gesetzt. Der alte Wiederherstellungsschlüssel ist damit verbraucht – bitte den neuen Schlüssel sicher aufbewahren.");
                // Der neue Schlüssel wird sofort gezeigt.
                var sf = new SchluesselFenster(neuerSchluessel, _datenbank) { Owner = this };
                sf.ShowDialog();
                DialogResult = true;
            }
        }
        finally { IsEnabled = true; }
    }

    /// <summary>Setzt mit der Antwort des Herstellers zurück.</summary>
    private async void MitAntwort(object sender, RoutedEventArgs e)
    {
        IsEnabled = false;
        try
        {
            Herstelleraktion? aktion = null;
            // An empty field is passed as null rather than as an empty password.
            var neuesPasswort = string.IsNullOrEmpty(Neu3.Password) ? null : Neu3.Password;
            if (await Meldung.SicherAsync(async () => aktion = await Kontozugang.HerstellerAntwortAsync(
                _factory, Antwort.Text, AdminHersteller.Text, neuesPasswort)))
            {
                // The returned action selects the message, and any other value, including null,
                // falls to the trial-reset text.
                var meldung = aktion switch
                {
                    Herstelleraktion.AdminPasswortZuruecksetzen =>
                        "Das Administrator-Passwort wurde neu gesetzt. Bitte jetzt anmelden und unter „Benutzer“ einen neuen Wiederherstellungsschlüssel erzeugen.",
                    Herstelleraktion.Werkseinstellungen =>
                        "Formulare, Mahn- und Mailvorlagen wurden auf die Werkseinstellungen zurückgesetzt. Belege und Archiv sind unverändert.",
                    _ => "Die Testphase wurde zurückgesetzt.",
                };
                Meldung.Info(meldung);
                DialogResult = true;
            }
        }
        finally { IsEnabled = true; }
    }
}
