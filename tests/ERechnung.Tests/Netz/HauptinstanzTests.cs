/*
 * Checks that the main instance's network switch outlives the program. Disposing keeps it on, so a
 * new Netzsteuerung autostarts on the same port, while a second instance on that port returns the
 * error as text. Switching off with false keeps the switch for the next autostart; with true it
 * stays off, so autostart does nothing.
 */
using ERechnung.Anwendung.Netz;
using ERechnung.Client;
using ERechnung.Server;

namespace ERechnung.Tests.Netz;

public class HauptinstanzTests : Netzbetrieb
{
    [Fact]
    public async Task Hauptinstanz_schaltet_das_Netz_ein_und_aus_und_der_Autostart_folgt_dem_Schalter()
    {
        Assert.True(Netz.Laeuft);
        await Netz.DisposeAsync();                                   // Programm beendet: der Schalter bleibt an
        await using var zweite = new Netzsteuerung(Netz.Factory, "Muster GmbH");
        // Null means the start succeeded; a failure would come back as text.
        Assert.Null(await zweite.AutostartAsync());
        Assert.Equal(Port, zweite.Dienst!.Port);
        Assert.Equal(await zweite.FingerabdruckAsync(), (await Fernverbindung.PruefenAsync(Host, Port)).Fingerabdruck);

        // Eine zweite Hauptinstanz auf demselben Port meldet den Fehler als Text.
        await using (var doppelt = new Netzsteuerung(Netz.Factory, "Muster GmbH"))
            Assert.NotNull(await doppelt.AutostartAsync());

        await zweite.AusschaltenAsync(false);                        // an den Windows-Dienst übergeben: Schalter bleibt
        // After the handover with false the switch is still on, so autostart starts the network
        // again.
        Assert.Null(await zweite.AutostartAsync());
        Assert.True(zweite.Laeuft);

        await zweite.AusschaltenAsync(true);                         // vom Benutzer ausgeschaltet
        Assert.False(zweite.Laeuft);
        // With the network off, nothing answers on the port any more.
        await Assert.ThrowsAsync<NetzwerkException>(() => Fernverbindung.PruefenAsync(Host, Port));
        await using var dritte = new Netzsteuerung(Netz.Factory, "Muster GmbH");
        Assert.Null(await dritte.AutostartAsync());
        Assert.False(dritte.Laeuft);
    }
}
