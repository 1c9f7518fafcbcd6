using ERechnung.Anwendung;
using Lizenzserver;
using Microsoft.AspNetCore.Builder;

namespace ERechnung.Tests.Anwendung.Versand;

/// <summary>Der Lizenzserver gilt für den ganzen Prozess (Onlinelizenz.Standard): diese Tests laufen allein.</summary>
[CollectionDefinition(nameof(Onlinelizenzlauf), DisableParallelization = true)]
public sealed class Onlinelizenzlauf;

/// <summary>
/// Online-Abgleich gegen die Lizenzserver-Attrappe (stubs/Lizenzserver, lehnt immer ab) auf 127.0.0.1 mit freiem Port;
/// OBVOLIN_LIZENZSERVER zeigt darauf, eingeschaltet wie beim Programmstart (Onlinelizenz.Einschalten).
/// </summary>
[Collection(nameof(Onlinelizenzlauf))]
public sealed class OnlinelizenzTests : Arbeitsplatz, IAsyncLifetime
{
    private readonly WebApplication _server = Abgleichstelle.Erstellen("http://127.0.0.1:0");

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        Environment.SetEnvironmentVariable("OBVOLIN_LIZENZSERVER", _server.Urls.Single() + "/");
        Onlinelizenz.Einschalten();
    }

    public async Task DisposeAsync()
    {
        (Onlinelizenz.Standard as IDisposable)?.Dispose();
        Onlinelizenz.Standard = null;
        Environment.SetEnvironmentVariable("OBVOLIN_LIZENZSERVER", null);
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task Abgleich_wird_abgelehnt_und_der_automatische_wartet_danach()
    {
        var (_, daten) = await EinrichtenAsync();
        var vorher = await daten.LizenzstandAsync();

        // Der erste automatische Abgleich fragt den Server; dessen Antwort ist nicht signiert und wird verworfen.
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => daten.LizenzAutomatischAbgleichenAsync());
        Assert.Equal("Die Antwort des Lizenzservers ist ungültig und wurde verworfen.", fehler.Message);
        // Innerhalb von 20 Stunden nach dem Versuch fragt der automatische Abgleich nicht erneut.
        var stand = await daten.LizenzAutomatischAbgleichenAsync();
        Assert.Equal((vorher.Zustand, vorher.Lizenz, (string?)null), (stand.Zustand, stand.Lizenz, stand.Onlinehinweis));

        await Assert.ThrowsAsync<InvalidOperationException>(() => daten.LizenzOnlineAbgleichenAsync());
        await _server.StopAsync();
        var weg = await Assert.ThrowsAsync<InvalidOperationException>(() => daten.LizenzOnlineAbgleichenAsync());
        Assert.StartsWith("Der Lizenzserver ist nicht erreichbar.", weg.Message);
    }
}
