using System.Net;
using System.Net.Sockets;
using ERechnung.Anwendung;
using ERechnung.Core.Lizenzierung;
using ERechnung.Server;
using ERechnung.Tests.Anwendung;

namespace ERechnung.Tests.Netz;

/// <summary>Eine eingerichtete Datenbank in der Testphase, deren Hauptinstanz das Netz auf einem freien Port einschaltet;
/// die Arbeitsplätze verbinden sich mit 127.0.0.1.</summary>
public abstract class Netzbetrieb : Arbeitsplatz, IAsyncLifetime
{
    protected const string Host = "127.0.0.1";
    protected Netzsteuerung Netz = null!;
    protected IDatenzugriff Daten = null!;
    protected int Port;

    public async Task InitializeAsync()
    {
        var (factory, daten) = await EinrichtenAsync();
        // Die Testphase wie bei den Demodaten: drei Arbeitsplätze und Belege, unabhängig vom Beta-Ende.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        await daten.TestphaseStartenAsync(Testcode.Fuer(heute.Year, Testcode.Halbjahr(heute).haelfte));
        (Daten, Port, Netz) = (daten, FreierPort(), new Netzsteuerung(factory, "Muster GmbH"));
        await Netz.EinschaltenAsync(Port);
    }

    public async Task DisposeAsync() => await Netz.DisposeAsync();

    protected static int FreierPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Wiederholt den Versuch höchstens 20 Sekunden lang, bis er gelingt.</summary>
    protected static async Task<T> WartenAsync<T>(Func<Task<T>> versuch)
    {
        for (int i = 0; ; i++)
        {
            try { return await versuch(); }
            catch when (i < 100) { await Task.Delay(200); }
        }
    }
}
