/*
 * Runs the service entry point through its exit codes: 2 when the config file is missing, 1 when
 * the database cannot be opened, and 0 after it is cancelled while serving. In between, a
 * workstation connects and the service writes a backup on its own. Settings that the run changes
 * for the whole process are restored in finally, and only then is the log checked for each stage.
 */
using ERechnung.Anwendung;
using ERechnung.Client;
using ERechnung.Server;
using ERechnung.Tests.Anwendung.Versand;
using Lizenzserver;
using Microsoft.AspNetCore.Builder;

namespace ERechnung.Tests.Netz;

/// <summary>Der Dienst schaltet Zeitmarke und Lizenzserver für den ganzen Prozess ein: läuft allein.</summary>
[Collection(nameof(Onlinelizenzlauf))]
public class DienstbetriebTests : Netzbetrieb
{
    [Fact]
    public async Task Dienst_oeffnet_die_Datenbank_bedient_Arbeitsplaetze_und_sichert_in_seiner_Aufgabenrunde()
    {
        await Netz.AusschaltenAsync(false);                          // der Dienst übernimmt die Datenbank
        // The config folder is saved and pointed at the test folder, and finally puts it back.
        string vorher = Dienstkonfiguration.Ordner;
        Dienstkonfiguration.Ordner = Path.Combine(Ordner, "Dienst");
        string protokoll = Dienstbetrieb.Protokolldatei;
        // Port 0 lets the OS choose a free port. Once the server has started, Urls.Single() gives
        // the real address, and the environment variable points the service at it.
        await using WebApplication lizenzserver = Abgleichstelle.Erstellen("http://127.0.0.1:0");
        await lizenzserver.StartAsync();
        Environment.SetEnvironmentVariable("OBVOLIN_LIZENZSERVER", lizenzserver.Urls.Single() + "/");
        // The 60-second limit caps the whole run if the service never stops; Cancel at 114 is the
        // normal way to end it.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            Assert.Equal(2, await Dienstbetrieb.AusfuehrenAsync([], stop.Token));   // ohne dienst.json
            // Eingeschaltet wie beim Programmstart; die Zeitmarke des Tests liegt in seinem Ordner.
            Assert.NotNull(Onlinelizenz.Standard);
            Assert.NotNull(Zeitmarke.Ordner);
            // The first run set this folder, so it is moved into the test folder, where the check
            // at 132 finds zeitmarke.dat.
            Zeitmarke.Ordner = Path.Combine(Ordner, "Zeitmarke");
            string kaputt = Path.Combine(Ordner, "kaputt.avokontor");
            // Text that is not SQLite makes opening fail, which gives exit code 1 and "file is not
            // a database" in the log.
            File.WriteAllText(kaputt, "kein SQLite");
            new Dienstkonfiguration(kaputt, Port).Speichern();
            Assert.Equal(1, await Dienstbetrieb.AusfuehrenAsync([], stop.Token));   // Datenbank nicht zu öffnen
            new Dienstkonfiguration(Pfad, Port).Speichern();
            // This task is not awaited here; it keeps serving until the token is cancelled.
            Task<int> dienst = Dienstbetrieb.AusfuehrenAsync([], stop.Token);

            // The check is retried until the service is listening.
            Verbindungstest test = await WartenAsync(() => Fernverbindung.PruefenAsync(Host, Port));
            Assert.Equal(await Netz.FingerabdruckAsync(), test.Fingerabdruck);   // das Zertifikat zieht mit der Datenbank
            IDatenzugriff daten = (await Fernverbindung.AnmeldenAsync(Host, Port, test.Fingerabdruck, "admin", Passwort))!;
            Assert.Equal("Muster GmbH", (await daten.FirmaAsync()).Name);
            // The wait ends only once exactly one zip file is in the backup folder.
            await WartenAsync(() => Task.FromResult(Directory.GetFiles(Hauptinstanzdienst.Sicherungsordner, "*.zip").Single()));

            stop.Cancel();
            Assert.Equal(0, await dienst);
        }
        finally
        {
            // If an assertion fails, this still stops the running service task before the shared
            // state is reset.
            stop.Cancel();
            Dienstkonfiguration.Ordner = vorher;
            (Zeitmarke.Ordner, Zeitmarke.MitRegistry) = (null, false);
            (Onlinelizenz.Standard as IDisposable)?.Dispose();
            Onlinelizenz.Standard = null;
            Environment.SetEnvironmentVariable("OBVOLIN_LIZENZSERVER", null);
        }
        string log = File.ReadAllText(protokoll);
        Assert.Contains("Keine Dienstkonfiguration", log);
        Assert.Contains("file is not a database", log);
        Assert.Contains("Hauptinstanz „Muster GmbH“ gestartet", log);
        Assert.Contains("Datensicherung erstellt", log);
        Assert.Contains("Online-Abgleich der Lizenz fehlgeschlagen", log);   // die Attrappe lehnt ab
        Assert.True(File.Exists(Path.Combine(Ordner, "Zeitmarke", "zeitmarke.dat")));
    }
}
