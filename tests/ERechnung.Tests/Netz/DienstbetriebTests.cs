using ERechnung.Anwendung;
using ERechnung.Client;
using ERechnung.Server;

namespace ERechnung.Tests.Netz;

public class DienstbetriebTests : Netzbetrieb
{
    [Fact]
    public async Task Dienst_oeffnet_die_Datenbank_bedient_Arbeitsplaetze_und_sichert_in_seiner_Aufgabenrunde()
    {
        await Netz.AusschaltenAsync(false);                          // der Dienst übernimmt die Datenbank
        string vorher = Dienstkonfiguration.Ordner;
        Dienstkonfiguration.Ordner = Path.Combine(Ordner, "Dienst");
        string protokoll = Dienstbetrieb.Protokolldatei;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            Assert.Equal(2, await Dienstbetrieb.AusfuehrenAsync([], stop.Token));   // ohne dienst.json
            string kaputt = Path.Combine(Ordner, "kaputt.avokontor");
            File.WriteAllText(kaputt, "kein SQLite");
            new Dienstkonfiguration(kaputt, Port).Speichern();
            Assert.Equal(1, await Dienstbetrieb.AusfuehrenAsync([], stop.Token));   // Datenbank nicht zu öffnen
            new Dienstkonfiguration(Pfad, Port).Speichern();
            Task<int> dienst = Dienstbetrieb.AusfuehrenAsync([], stop.Token);

            Verbindungstest test = await WartenAsync(() => Fernverbindung.PruefenAsync(Host, Port));
            Assert.Equal(await Netz.FingerabdruckAsync(), test.Fingerabdruck);   // das Zertifikat zieht mit der Datenbank
            IDatenzugriff daten = (await Fernverbindung.AnmeldenAsync(Host, Port, test.Fingerabdruck, "admin", Passwort))!;
            Assert.Equal("Muster GmbH", (await daten.FirmaAsync()).Name);
            await WartenAsync(() => Task.FromResult(Directory.GetFiles(Hauptinstanzdienst.Sicherungsordner, "*.zip").Single()));

            stop.Cancel();
            Assert.Equal(0, await dienst);
        }
        finally
        {
            stop.Cancel();
            Dienstkonfiguration.Ordner = vorher;
        }
        string log = File.ReadAllText(protokoll);
        Assert.Contains("Keine Dienstkonfiguration", log);
        Assert.Contains("file is not a database", log);
        Assert.Contains("Hauptinstanz „Muster GmbH“ gestartet", log);
        Assert.Contains("Datensicherung erstellt", log);
    }
}
