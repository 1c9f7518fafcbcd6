/*
 * Start dialog that either picks a local database file or connects to a main instance over the
 * network. A local file can be new, chosen through a file dialog, or taken from the recent list,
 * and it is refused if it lies on a network drive. A network connection needs a valid host and
 * port, a successful connection test and a confirmed certificate fingerprint, and it is then saved
 * in StartKonfig. Both outcomes set DialogResult to true: a local choice fills GewaehlteDatenbank,
 * and a network choice sets Netzwerkbetrieb. If a service is installed, a card offers to remove it
 * and continue with its database.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ERechnung.App.Infrastruktur;
using ERechnung.Data;
using ERechnung.Server;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Startfenster vor der Anmeldung: erst entscheiden, welche Datenbank verwendet wird.
/// </summary>
public partial class StartFenster : FluentWindow
{
    private readonly StartKonfig _konfig;
    private const string Filter = "OBVOLIN-Kontor-Datenbank (*.avokontor; *.erechnung)|*.avokontor;*.erechnung|Alle Dateien (*.*)|*.*";
    /// <summary>Pfad der gewählten Datenbank, oder null wenn abgebrochen wurde.</summary>
    public string? GewaehlteDatenbank { get; private set; }

    public StartFenster(StartKonfig konfig)
    {
        InitializeComponent();
        _konfig = konfig;
        // Recent entries whose file no longer exists are only hidden here; the list in the
        // configuration is left unchanged.
        Zuletzt.ItemsSource = konfig.Zuletzt.Where(File.Exists).ToList();
        Zuletzt.Visibility = Zuletzt.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Host.Text = konfig.NetzwerkHost ?? "";
        Port.Text = konfig.NetzwerkPort.ToString();
        DienstAnzeigen();
    }

    /// <summary>Blendet die Dienst-Karte nur ein, wenn tatsächlich ein Dienst
    /// eingerichtet ist.</summary>
    private void DienstAnzeigen()
    {
        var (eingerichtet, laeuft) = Dienstbetrieb.Status();
        DienstKarte.Visibility = eingerichtet ? Visibility.Visible : Visibility.Collapsed;
        if (!eingerichtet) return;
        // Laden may return null, and then the status text ends with a period instead of the path.
        var pfad = Dienstkonfiguration.Laden()?.Datenbank;
        DienstStatus.Text = (laeuft
                ? "Der Dienst „OBVOLIN-Kontor Hauptinstanz“ läuft auf diesem Rechner."
                : "Der Dienst „OBVOLIN-Kontor Hauptinstanz“ ist eingerichtet, läuft aber nicht.")
            + " Entfernen und die Datenbank wieder direkt mit diesem Programm öffnen" + (pfad == null ? "." : ": " + pfad);
    }

    /// <summary>Dienst entfernen und mit dem Pfad der Dienst-Konfiguration sofort
    /// weiterarbeiten.</summary>
    private void DienstEntfernen(object sender, RoutedEventArgs e)
    {
        // Entfernen yields null when cancelled, an empty string when the service was removed but
        // its database was not found, and otherwise the database path.
        var datenbank = Dienststeuerung.Entfernen(_konfig);
        if (datenbank == null) return; // abgebrochen
        if (datenbank.Length == 0)
        {
            Meldung.Info("Der Dienst ist entfernt. Die Datenbank des Dienstes wurde nicht gefunden – bitte die Datenbank über „2. Vorhandene Datenbank öffnen“ wählen.");
            // The service is gone now, so refreshing the status collapses the card.
            DienstAnzeigen();
            return;
        }
        Meldung.Info("Der Dienst ist entfernt. OBVOLIN-Kontor öffnet jetzt die Datenbank direkt:\n" + datenbank);
        Fertig(datenbank);
    }

    /// <summary>true wenn der Pfad auf dem eigenen Rechner liegt. Eine Datenbank auf
    /// einem Netzlaufwerk wäre als direkter Mehrbenutzerbetrieb verlockend – bei zwei
    /// gleichzeitigen Zugriffen droht jedoch Datenverlust; der Netzbetrieb ist dafür gedacht.</summary>
    private static bool LokalerPfadOk(string pfad)
    {
        if (!Datenbank.LiegtAufNetzlaufwerk(pfad)) return true;
        Meldung.Info("Die Datenbankdatei darf nicht auf einem Netzlaufwerk liegen – bei gleichzeitigem Zugriff droht Datenverlust.\n\nBitte die Datenbank auf einer lokalen Festplatte des Hauptrechners anlegen und die anderen Arbeitsplätze über „3. Über das Netzwerk mit einer Hauptinstanz verbinden“ anbinden.");
        return false;
    }

    private void NeueDatenbank(object sender, RoutedEventArgs e)
    {
        var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBVOLIN-Kontor");
        Directory.CreateDirectory(ordner);
        var d = new SaveFileDialog { Filter = Filter, InitialDirectory = ordner, FileName = "Rechnungen.avokontor", OverwritePrompt = true };
        // Cancelling the dialog or choosing a network-drive path returns without closing the start
        // window.
        if (d.ShowDialog(this) != true || !LokalerPfadOk(d.FileName)) return;
        // OverwritePrompt lets the user confirm an existing name, but such a file is still
        // refused, so only a path that does not exist yet is handed on as a new database.
        if (File.Exists(d.FileName))
        {
            Meldung.Info("Die Datei existiert bereits. Bitte einen neuen Namen wählen oder „Vorhandene Datenbank öffnen“ verwenden.");
            return;
        }
        Fertig(d.FileName);
    }

    private void DatenbankOeffnen(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = Filter, CheckFileExists = true };
        if (d.ShowDialog(this) == true && LokalerPfadOk(d.FileName)) Fertig(d.FileName);
    }

    private void ZuletztOeffnen(object sender, RoutedEventArgs e)
    {
        // With nothing selected, SelectedItem is not a string and the click does nothing.
        if (Zuletzt.SelectedItem is string pfad && LokalerPfadOk(pfad)) Fertig(pfad);
    }

    private void NetzwerkUmschalten(object sender, RoutedEventArgs e) =>
        Netzwerk.Visibility = Netzwerk.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private (string Host, int Port)? Eingabe()
    {
        // Examples that are rejected: a blank host, a port of "abc", "0" or "70000". The host is
        // trimmed only in the returned value.
        if (string.IsNullOrWhiteSpace(Host.Text) || !int.TryParse(Port.Text, out var port) || port is < 1 or > 65535)
        {
            Meldung.Info("Bitte Hostname/IP-Adresse und einen gültigen Port (1–65535) angeben.");
            return null;
        }
        return (Host.Text.Trim(), port);
    }

    /// <summary>Prüft die Erreichbarkeit der Hauptinstanz.</summary>
    private async System.Threading.Tasks.Task<Client.Verbindungstest?> TestAsync((string Host, int Port) z)
    {
        NetzStatus.Text = $"Verbinde mit {z.Host}:{z.Port} …";
        try
        {
            // Any exception other than NetzwerkException is not caught here and passes to the
            // async void caller.
            var test = await Client.Fernverbindung.PruefenAsync(z.Host, z.Port);
            NetzStatus.Text = $"Hauptinstanz „{test.Info.Name}“ erreichbar (Version {test.Info.Programmversion}).";
            return test;
        }
        catch (Anwendung.Netz.NetzwerkException ex)
        {
            NetzStatus.Text = ex.Message;
            return null;
        }
    }

    private async void Testen(object sender, RoutedEventArgs e)
    {
        // The test result is discarded; the user only sees the outcome in NetzStatus.
        if (Eingabe() is { } z) await TestAsync(z);
    }

    private async void Verbinden(object sender, RoutedEventArgs e)
    {
        // Invalid input has already shown a message, and a failed test has set NetzStatus, so both
        // simply return.
        if (Eingabe() is not { } z || await TestAsync(z) is not { } test) return;

        // Trust-on-first-use: weicht der Fingerabdruck von einer früheren, bestätigten
        // Verbindung ab (oder ist er neu), muss er einmalig per Vergleich bestätigt
        // werden – erst danach wird er gemerkt.
        if (_konfig.NetzwerkHost != z.Host || _konfig.NetzwerkPort != z.Port
                || _konfig.NetzwerkFingerabdruck != test.Fingerabdruck)
        {
            // The warning appears only for the same host and port with a different stored
            // fingerprint. Example: stored A:5000 with fingerprint X, now A:5000 reports Y, so
            // "ACHTUNG". Connecting to B:5000, or having no stored fingerprint, counts as a first
            // connection.
            var frage = (_konfig.NetzwerkHost == z.Host && _konfig.NetzwerkPort == z.Port && _konfig.NetzwerkFingerabdruck != null
                             ? "ACHTUNG: Das Zertifikat der Hauptinstanz hat sich geändert!\n\n"
                             : "Erste Verbindung zu dieser Hauptinstanz.\n\n")
                + $"Fingerabdruck des Zertifikats:\n{test.Fingerabdruck}\n\n"
                + "Bitte mit dem Fingerabdruck vergleichen, der in der Hauptinstanz unter „Netzwerk“ angezeigt wird. Stimmt er überein?";
            if (!Meldung.Frage(frage))
            {
                NetzStatus.Text = "Verbindung nicht bestätigt.";
                return;
            }
        }

        // This point is reached when the connection is unchanged or was confirmed. Saving the
        // fingerprint means the next connection to the same host and port with the same
        // certificate is not asked again.
        _konfig.NetzwerkHost = z.Host;
        _konfig.NetzwerkPort = z.Port;
        _konfig.NetzwerkFingerabdruck = test.Fingerabdruck;
        _konfig.NetzwerkZuletzt = true;
        _konfig.Speichern();
        // GewaehlteDatenbank stays null, so the caller must check Netzwerkbetrieb to recognise
        // this outcome.
        Netzwerkbetrieb = true;
        DialogResult = true;
    }

    /// <summary>true: keine eigene Datenbank, sondern eine Verbindung zu einer Hauptinstanz.</summary>
    public bool Netzwerkbetrieb { get; private set; }

    private void Fertig(string pfad)
    {
        // Netzwerkbetrieb stays false on this path, so a non-null GewaehlteDatenbank marks a local
        // choice.
        GewaehlteDatenbank = pfad;
        DialogResult = true;
    }
}
