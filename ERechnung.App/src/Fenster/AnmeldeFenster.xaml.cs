/*
 * Shows a login dialog that passes the entered user name and password to the supplied login
 * delegate and, on success, closes with DialogResult true and exposes the data access through
 * Ergebnis. If that user must first replace a one-time password, a PasswortAendernFenster dialog
 * has to succeed, or the result is discarded. The trimmed name of each successful login is saved
 * in the start configuration, which prefills the name field next time. Choosing another database
 * closes with false and sets AndereDatenbank, so callers can tell it apart from a plain cancel.
 */
using System.Windows;
using System.Windows.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Anmeldung mit eigener Oberfläche: zeigt die geöffnete Datenbank, fragt
/// Benutzername und Passwort ab und bietet "Passwort vergessen" sowie den
/// Wechsel zu einer anderen Datenbank.
/// </summary>
public partial class AnmeldeFenster : FluentWindow
{
    private readonly StartKonfig _konfig;
    private readonly Func<string, string, Task<IDatenzugriff?>> _anmelden;
    private readonly Func<Window?>? _vergessen;

    public IDatenzugriff? Ergebnis { get; private set; }

    /// <summary>Der Nutzer möchte eine andere Datenbank öffnen.</summary>
    public bool AndereDatenbank { get; private set; }

    public AnmeldeFenster(
        string beschreibung,
        StartKonfig konfig,
        Func<string, string, Task<IDatenzugriff?>> anmelden,
        Func<Window?>? vergessen = null)
    {
        InitializeComponent();
        _konfig = konfig;
        _anmelden = anmelden;
        _vergessen = vergessen;
        // The forgot-password link is hidden when no factory for its window is supplied.
        Vergessen.Visibility = vergessen is null ? Visibility.Collapsed : Visibility.Visible;
        Datenbank.Text = beschreibung;
        Datenbank.ToolTip = beschreibung;
        Benutzername.Text = konfig.LetzterBenutzer ?? "";
        // Focus is set on Loaded: the password box gets it when a last user was prefilled,
        // otherwise the name box.
        Loaded += (_, _) =>
        {
            if (Benutzername.Text.Length > 0)
            {
                Passwort.Focus();
            }
            else
            {
                Benutzername.Focus();
            }
        };
    }

    private void PasswortTaste(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter in the password box runs the same handler as the login button.
            Anmelden(sender, e);
        }
    }

    private async void Anmelden(object sender, RoutedEventArgs e)
    {
        Fehler.Visibility = Visibility.Collapsed;
        // Disabling the window blocks a second submit while the login is running; the finally
        // block re-enables it on every path.
        IsEnabled = false;
        try
        {
            await Meldung.SicherAsync(async () =>
            {
                Ergebnis = await _anmelden(Benutzername.Text, Passwort.Password);
                // Null means the login was rejected; the password is cleared for the next try.
                if (Ergebnis is null)
                {
                    Fehler.Visibility = Visibility.Visible;
                    Passwort.Password = "";
                    return;
                }
                // Einmalpasswort: erst ein eigenes festlegen, dann weiter.
                if (Ergebnis.Benutzer.PasswortAendern)
                {
                    var neues = new PasswortAendernFenster(Ergebnis) { Owner = this };
                    if (neues.ShowDialog() != true)
                    {
                        // Resetting Ergebnis keeps a declined password change from leaving a
                        // usable data access behind.
                        Ergebnis = null;
                        Passwort.Password = "";
                        return;
                    }
                }
                _konfig.LetzterBenutzer = Benutzername.Text.Trim();
                _konfig.Speichern();
                // Setting DialogResult closes the modal window.
                DialogResult = true;
            });
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void PasswortVergessen(object sender, RoutedEventArgs e)
    {
        var fenster = _vergessen?.Invoke();
        if (fenster is not null)
        {
            fenster.Owner = this;
            fenster.ShowDialog();
        }
    }

    private void Andere(object sender, RoutedEventArgs e)
    {
        AndereDatenbank = true;
        // False closes the dialog, and the flag tells the caller to offer another database.
        DialogResult = false;
    }
}
