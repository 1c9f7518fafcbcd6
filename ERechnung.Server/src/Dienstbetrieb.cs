using System.Diagnostics;
using System.ServiceProcess;
using ERechnung.Anwendung;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ERechnung.Server;

/// <summary>
/// Die Hauptinstanz als Windows-Dienst „OBVOLIN-Kontor Hauptinstanz“: ausführen (<c>--dienst</c>), einrichten und
/// entfernen (erhöhter Programmstart) und den Zustand abfragen. Dienstverwaltung und Ordnerrechte gibt es nur unter
/// Windows; anderswo läuft <see cref="AusfuehrenAsync"/> als gewöhnlicher Konsolenprozess.
/// </summary>
public static class Dienstbetrieb
{
    public const string Dienstname = "OBVOLIN-Kontor Hauptinstanz";

    /// <summary>Das Protokoll des Dienstes.</summary>
    public static string Protokolldatei => Path.Combine(Dienstkonfiguration.Ordner, "dienst.log");

    /// <summary>Führt den Dienst aus, bis Windows ihn anhält (oder <paramref name="stop"/> auslöst); liefert den Exitcode.</summary>
    public static async Task<int> AusfuehrenAsync(string[] args, CancellationToken stop = default)
    {
        // Wie der Programmstart: Zeitmarke und Online-Lizenzprüfung einschalten.
        Zeitmarke.Einschalten();
        Onlinelizenz.Einschalten();
        Dateiprotokoll protokoll = new(Protokolldatei);
        Dienstkonfiguration? konfig = Dienstkonfiguration.Laden();
        if (konfig is null)
        {
            protokoll.LogError("Keine Dienstkonfiguration in {Datei} – bitte den Dienst neu einrichten.", Dienstkonfiguration.Datei);
            return 2;
        }
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = Dienstname);
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(protokoll);
        builder.Services.AddSingleton(konfig);
        builder.Services.AddHostedService<Hauptinstanzdienst>();
        using IHost host = builder.Build();
        Hauptinstanzdienst dienst = host.Services.GetServices<IHostedService>().OfType<Hauptinstanzdienst>().Single();
        await host.RunAsync(stop);
        // Ist der Dienst an einem Fehler gescheitert, sieht Windows es am Exitcode.
        return dienst.ExecuteTask is { IsFaulted: true } ? 1 : 0;
    }

    /// <summary>Richtet den Dienst ein (Autostart) und startet ihn. Nur erhöht unter Windows.</summary>
    public static void Einrichten(string exe, string datenbank, int port)
    {
        NurWindows();
        new Dienstkonfiguration(Path.GetFullPath(datenbank), port).Speichern();
        // Der Datenordner gehört nur dem Dienst (LocalSystem) und den Administratoren.
        Directory.CreateDirectory(Dienstkonfiguration.Datenordner);
        Ausfuehren("icacls", $"\"{Dienstkonfiguration.Datenordner}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /T");
        Ausfuehren("sc.exe", $"create \"{Dienstname}\" binPath= \"\\\"{exe}\\\" --dienst\" start= auto DisplayName= \"{Dienstname}\"");
        if (OperatingSystem.IsWindows())
            using (ServiceController dienst = new(Dienstname)) dienst.Start();
    }

    /// <summary>Hält den Dienst an, entfernt ihn und gibt <paramref name="benutzer"/> („DOMÄNE\Name“) wieder Zugriff
    /// auf den Ordner der Datenbank.</summary>
    public static void Entfernen(string? benutzer)
    {
        NurWindows();
        if (OperatingSystem.IsWindows())
            using (ServiceController dienst = new(Dienstname))
                if (dienst.Status != ServiceControllerStatus.Stopped)
                {
                    dienst.Stop();
                    dienst.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
        Ausfuehren("sc.exe", $"delete \"{Dienstname}\"");
        if (benutzer is not null && Dienstkonfiguration.Laden()?.Datenbank is { } db && Path.GetDirectoryName(db) is { } ordner && Directory.Exists(ordner))
            Ausfuehren("icacls", $"\"{ordner}\" /grant \"{benutzer}:(OI)(CI)M\" /T");
    }

    /// <summary>Ob der Dienst eingerichtet ist und läuft; außerhalb von Windows (false, false).</summary>
    public static (bool registriert, bool laeuft) Status()
    {
        if (!OperatingSystem.IsWindows()) return (false, false);
        ServiceController[] dienste = ServiceController.GetServices();
        ServiceController? dienst = dienste.FirstOrDefault(d => d.ServiceName == Dienstname);
        (bool, bool) status = (dienst is not null, dienst?.Status == ServiceControllerStatus.Running);
        foreach (ServiceController d in dienste) d.Dispose();
        return status;
    }

    /// <summary>Prüft, dass das Dienstkonto Datenbank und Ordner lesen und schreiben darf (SQLite legt sein Journal daneben an).</summary>
    public static void ZugriffPruefen(string datenbank)
    {
        string ordner = Path.GetDirectoryName(Path.GetFullPath(datenbank))!;
        try
        {
            using (new FileStream(datenbank, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { }
            string probe = Path.Combine(ordner, $".zugriff-{Environment.ProcessId}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new UnauthorizedAccessException(
                $"Der Dienst ({Environment.UserName}) darf die Datenbank „{datenbank}“ oder ihren Ordner „{ordner}“ nicht lesen und schreiben. " +
                "Bitte dem Dienstkonto Vollzugriff auf den Ordner geben oder die Datenbank in den Datenordner des Dienstes umziehen.", ex);
        }
    }

    private static void NurWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Der Windows-Dienst ist nur unter Windows verfügbar.");
    }

    /// <summary>Ein Werkzeug von Windows aufrufen; bei einem Fehler kommt seine Ausgabe als Meldung.</summary>
    private static void Ausfuehren(string datei, string argumente)
    {
        using Process prozess = Process.Start(new ProcessStartInfo(datei, argumente)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        string ausgabe = prozess.StandardOutput.ReadToEnd() + prozess.StandardError.ReadToEnd();
        prozess.WaitForExit();
        if (prozess.ExitCode != 0)
            throw new InvalidOperationException($"{datei} {argumente}\n{ausgabe.Trim()}");
    }

    /// <summary>Schreibt die Meldungen des Dienstes zeilenweise in <c>dienst.log</c>.</summary>
    private sealed class Dateiprotokoll(string datei) : ILoggerProvider, ILogger
    {
        private readonly object _sperre = new();

        public ILogger CreateLogger(string kategorie) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel stufe) => stufe >= LogLevel.Information;

        public void Log<TState>(LogLevel stufe, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            if (!IsEnabled(stufe)) return;
            string zeile = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {stufe,-11} {format(state, ex)}{(ex is null ? "" : Environment.NewLine + ex)}{Environment.NewLine}";
            lock (_sperre)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
                File.AppendAllText(datei, zeile);
            }
        }

        public void Dispose() { }
    }
}
