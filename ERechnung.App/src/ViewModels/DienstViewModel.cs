/*
 * Sets up and removes the Windows service that runs the main instance. LadenAsync takes the
 * database path and port from the local network control when it exists, and otherwise from the
 * stored service configuration. It then builds a status text from whether the service is installed
 * and running. Setup follows a fixed order: confirm, optionally move the database into the
 * protected folder, read the fingerprint, switch off the local instance, and start the elevated
 * setup. It then waits for the service, writes the network start configuration and restarts the
 * program. Removal also ends in a restart.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Client;
using ERechnung.Data;
using ERechnung.Server;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.App.ViewModels;

/// <summary>Sicherung/Dienst: Hauptinstanz als Windows-Dienst einrichten – nur für Administratoren.</summary>
public partial class DienstViewModel(Netzsteuerung? netz) : ObservableObject, ISeite
{
    [ObservableProperty] public partial string Status { get; set; } = "";
    [ObservableProperty] public partial string Datenbank { get; set; } = "";
    [ObservableProperty] public partial bool Eingerichtet { get; set; }
    [ObservableProperty] public partial bool KannEinrichten { get; set; }
    /// <summary>
    /// The port starts at the default port until LadenAsync reads the configured one.
    /// </summary>
    [ObservableProperty] public partial string Port { get; set; } = Anwendung.Netz.Rpc.StandardPort.ToString();

    /// <summary>Der geschützte Datenordner des Dienstes (empfohlener Zielort).</summary>
    public string Datenordner => Dienstkonfiguration.Datenordner;

    public async Task LadenAsync()
    {
        var (eingerichtet, laeuft) = Dienstbetrieb.Status();
        var konfig = Dienstkonfiguration.Laden();
        Eingerichtet = eingerichtet;
        // Setup needs a local network control, which supplies the database and fingerprint, and it
        // needs Windows.
        KannEinrichten = netz != null && OperatingSystem.IsWindows();

        if (netz is not null)
        {
            await using var db = await netz.Factory.CreateDbContextAsync();
            // DataSource may be relative, so it is made absolute. The service setup and the
            // protected-folder prefix check both work with this path.
            Datenbank = Path.GetFullPath(db.Database.GetDbConnection().DataSource);
            var (_, port) = await netz.EinstellungAsync();
            Port = port.ToString();
        }
        else
        {
            Datenbank = konfig?.Datenbank ?? "";
        }

        // The checks run in order: non-Windows first, then not installed, then installed but not
        // running. Only the last branch reads the port and database from the service
        // configuration.
        Status = !OperatingSystem.IsWindows() ? "Der Windows-Dienst ist nur unter Windows verfügbar."
            : !eingerichtet ? "Der Dienst ist nicht eingerichtet – die Hauptinstanz läuft nur, solange dieses Programm geöffnet ist."
            : !laeuft ? ("Der Dienst ist eingerichtet, läuft aber nicht. Bitte in der Windows-Dienstverwaltung („services.msc“) „OBVOLIN-Kontor Hauptinstanz“ starten bzw. das Protokoll "
                         + @"%ProgramData%\AVO-Kontor\dienst.log prüfen – oder den Dienst unten entfernen.")
            : $"Der Dienst läuft (Datenbank {konfig?.Datenbank}, Port {konfig?.Port}). Arbeitsplätze und dieses Programm verbinden sich mit ihm über das Netzwerk.";
    }

    [RelayCommand]
    private async Task EinrichtenAsync()
    {
        // A port text that is not an integer, such as "abc", makes the command return without a
        // message.
        if (netz is null || !int.TryParse(Port, out var port)) return;
        if (!Meldung.Frage("Die Hauptinstanz als Windows-Dienst einrichten?\n\n"
            + "• Der Dienst startet mit Windows, auch ohne angemeldeten Benutzer. Die Arbeitsplätze können dann jederzeit arbeiten.\n"
            + "• Dieses Programm verbindet sich danach – wie ein Arbeitsplatz – mit dem Dienst (Anmeldung mit Ihrem Benutzer).\n"
            + "• Windows fragt nach Administratorrechten.\n\nFortfahren?")) return;

        // The prefix check is case-insensitive, so a database already inside the data folder,
        // written in any casing, skips the offer to move.
        var ziel = Datenbank;
        // Umzug in den geschützten Datenordner, falls noch nicht dort.
        if (!ziel.StartsWith(Datenordner, StringComparison.OrdinalIgnoreCase)
            && Meldung.Frage("Empfohlen: Datenbank und Archiv in den geschützten Datenordner des Dienstes umziehen\n"
                + Datenordner + "\n\nDort haben nur der Dienst und Administratoren Zugriff; alle Benutzer arbeiten über das Netzwerk mit ihren Rechten. "
                + "Die bisherige Datenbank bleibt als Kopie liegen und wird als „umgezogen“ gekennzeichnet.\n\nJetzt umziehen?"))
        {
            // If the move fails, setup stops here. If it succeeds, ziel becomes the new database
            // path inside the data folder.
            if (!await Meldung.SicherAsync(async () => ziel = await Datensicherung.UmziehenAsync(netz.Factory, Datenordner, Environment.UserName))) return;
        }

        var fingerabdruck = "";
        // The fingerprint is read while the local instance is still running, and it is later
        // written into the start configuration.
        if (!await Meldung.SicherAsync(async () => fingerabdruck = await netz.FingerabdruckAsync())) return;

        await netz.AusschaltenAsync(false);   // der Dienst übernimmt; Wettlauf zweier Hauptinstanzen verhindern
        // The database path and port are passed as arguments to the elevated process.
        if (!Dienststeuerung.Erhoeht($"--dienst-einrichten \"{ziel}\" {port}"))
        {
            await netz.AutostartAsync();             // Programmstart fehlgeschlagen → Datenbank wieder freigeben
            return;
        }

        // Auf den Dienst warten, dann auf die Fernverbindung umstellen.
        var bereit = false;
        // The loop tries at most 40 times with 750 ms pauses after each failure, so it waits about
        // 30 seconds plus the time the probes take.
        for (var i = 0; i < 40 && !bereit; i++)
        {
            try { await Fernverbindung.PruefenAsync("localhost", port); bereit = true; }
            catch { await Task.Delay(750); }
        }
        var k = StartKonfig.Laden();
        // The network settings are saved even when the service has not answered yet, so the
        // restart always tries the network connection.
        k.NetzwerkHost = "localhost"; k.NetzwerkPort = port; k.NetzwerkFingerabdruck = fingerabdruck; k.NetzwerkZuletzt = true; k.Speichern();
        Meldung.Info((bereit ? "Der Dienst läuft." : "Der Dienst ist eingerichtet, antwortet aber noch nicht – ggf. einen Moment warten.")
            + "\n\nOBVOLIN-Kontor startet jetzt neu und verbindet sich mit der Hauptinstanz (Anmeldung mit Ihrem Benutzer).");
        Neustarten();
    }

    [RelayCommand]
    private void Entfernen()
    {
        var ziel = Dienststeuerung.Entfernen(StartKonfig.Laden());
        // A null result ends the command without a restart.
        if (ziel is null) return;
        Meldung.Info($"Der Dienst ist entfernt. OBVOLIN-Kontor startet jetzt neu und öffnet die Datenbank direkt.");
        Neustarten();
    }

    private static void Neustarten()
    {
        // A new instance of the same executable is started first, and then the current application
        // shuts down.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        Application.Current.Shutdown();
    }
}
