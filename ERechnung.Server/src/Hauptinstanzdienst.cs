/*
 * Runs the main instance as a hosted background service. On start it checks the database file,
 * opens the workspace, reads the first company name and switches on network control at the
 * configured port. It then repeats a round of license check, subscription billing and backup, by
 * default every six hours. Netz and Bereit expose the startup state to other code. StopAsync
 * disposes network control only after the base stop has ended ExecuteAsync.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ERechnung.Server;

/// <summary>
/// Die Hauptinstanz als Windows-Dienst: sie öffnet den Arbeitsbereich, schaltet die
/// Netzsteuerung am eingestellten Port ein und führt im Takt die Aufgaben und die
/// Datensicherung aus.
/// </summary>
public sealed class Hauptinstanzdienst(ILogger<Hauptinstanzdienst> log, Dienstkonfiguration konfig, TimeSpan? takt = null) : BackgroundService
{
    private Netzsteuerung? _netz;
    public Netzsteuerung? Netz => _netz;
    public bool Bereit { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        if (!File.Exists(konfig.Datenbank))
        {
            // Returning here ends only this method, so the host keeps running with Bereit false
            // and no network control.
            log.LogError("Datenbank {Pfad} nicht gefunden – der Dienst wartet. Bitte unter „Netzwerk“ neu einrichten.", konfig.Datenbank);
            return;
        }
        Dienstbetrieb.ZugriffPruefen(konfig.Datenbank);
        IDbContextFactory<ERechnungDbContext> fabrik = await Arbeitsbereich.OeffnenAsync(konfig.Datenbank, stop);
        string firma;
        // The first company name becomes the instance name; with no company row it falls back to
        // "SelvoNix". The context is disposed before networking starts.
        await using (ERechnungDbContext daten = await fabrik.CreateDbContextAsync(stop))
            firma = await daten.Firmen.AsNoTracking().Select(f => f.Name).FirstOrDefaultAsync(stop) ?? "SelvoNix";

        _netz = new Netzsteuerung(fabrik, firma);
        await _netz.EinschaltenAsync(konfig.Port);
        log.LogInformation("Hauptinstanz „{Firma}“ gestartet: {Pfad}, Port {Port}", firma, konfig.Datenbank, konfig.Port);
        // Set only after the port is open, so true means the network control is reachable.
        Bereit = true;

        LokalerDatenzugriff zugriff = new(fabrik, Dienstbenutzer);
        using PeriodicTimer zeitgeber = new(takt ?? TimeSpan.FromHours(6));
        // The do-while runs the first round immediately. A cancelled stop token makes
        // WaitForNextTickAsync throw, which ends the loop.
        do
        {
            await AufgabenAsync(zugriff, stop);
            await SichernAsync(fabrik, stop);
        } while (await zeitgeber.WaitForNextTickAsync(stop).ConfigureAwait(false));
    }

    /// <summary>
    /// Tägliche Datensicherung nach dem Aufgaben-Takt – kein eigener Takt:
    /// jede Aufgaben-Runde bringt sie mit. Liegt die letzte Sicherung weniger als
    /// 20 Stunden zurück, endet die Runde als „schon erledigt“.
    /// </summary>
    public static string Sicherungsordner => Path.Combine(Dienstkonfiguration.Ordner, "Sicherungen");

    public async Task SichernAsync(IDbContextFactory<ERechnungDbContext> factory, CancellationToken stop = default)
    {
        try
        {
            (DateTime Zeit, string Benutzer)? letzte = await Datensicherung.LetzteAsync(factory, stop);
            // With a last backup 19 hours ago the round skips it; at 21 hours a new one is
            // written.
            if (letzte is { } s && DateTime.Now - s.Zeit < TimeSpan.FromHours(20)) return;
            string datei = await Datensicherung.ErstellenAsync(factory, Sicherungsordner, Dienstbenutzer.Anmeldename, stop);
            // Retention sorts the zip files by last write time, newest first, and deletes all but
            // 30. With 32 files the two oldest go.
            log.LogInformation("Datensicherung erstellt: {Datei}", datei);
            // Aufbewahrung: die letzten 30 Sicherungen
            foreach (FileInfo alt in new DirectoryInfo(Sicherungsordner).GetFiles("*.zip").OrderByDescending(f => f.LastWriteTimeUtc).Skip(30))
                alt.Delete();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Errors are only logged so the timer loop survives. Cancellation passes through.
            log.LogWarning(ex, "Datensicherung fehlgeschlagen");
        }
    }

    /// <summary>Benutzer, unter dem der Dienst seine Aufgaben und Sicherungen ausführt.</summary>
    public static Benutzer Dienstbenutzer { get; } = new() { Anmeldename = "dienst", Anzeigename = "Windows-Dienst", Rolle = Benutzerrolle.Administrator, Aktiv = true };

    /// <summary>Einmal je Lauf: Lizenz gegen den gespiegelten Stand abgleichen,
    /// fällige Abos abrechnen – die Geschäftsregeln liegen in Datenzugriff.</summary>
    public async Task AufgabenAsync(IDatenzugriff daten, CancellationToken stop = default)
    {
        try
        {
            var stand = await daten.LizenzAutomatischAbgleichenAsync(stop);
            log.LogInformation("Lizenz: {Text}", stand.Text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Online-Abgleich der Lizenz fehlgeschlagen");
        }

        // A separate try block, so a failed license check does not stop billing.
        try
        {
            // A LizenzFehlerException from billing is swallowed without any log entry.
            var ergebnis = await daten.AboRechnungenErzeugenAsync(ct: stop);
            if (ergebnis.Belege.Count > 0) log.LogInformation("{Anzahl} Abo-Rechnung(en) erzeugt", ergebnis.Belege.Count);
            foreach (string m in ergebnis.Meldungen) log.LogWarning("Abo: {Meldung}", m);
        }
        catch (LizenzFehlerException) { }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Abo-Rechnungen konnten nicht erzeugt werden");
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        // The base stop cancels the token and waits for ExecuteAsync before the network control is
        // disposed.
        await base.StopAsync(ct);
        if (_netz is not null) await _netz.DisposeAsync();
        log.LogInformation("Hauptinstanz beendet");
    }
}
