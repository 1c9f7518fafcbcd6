using System.Diagnostics;
using ERechnung.Anwendung.Netz;
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Server;

/// <summary>
/// Die Netzsteuerung der Hauptinstanz: schaltet den <see cref="Netzwerkdienst"/> für die Arbeitsplätze ein und aus.
/// Schalter, Port und Zertifikat stehen in der Datenbank (Einstellungen „Netz.*“, über den Datenzugriff nicht
/// lesbar) und ziehen so mit ihr um – der Fingerabdruck bleibt für die Arbeitsplätze derselbe.
/// </summary>
public sealed class Netzsteuerung(IDbContextFactory<ERechnungDbContext> factory, string firmenname) : IAsyncDisposable
{
    private const string Eingeschaltet = "Netz.Eingeschaltet";
    private const string Portschluessel = "Netz.Port";
    private const string Zertifikatschluessel = "Netz.Zertifikat";
    private const string Zertifikatpasswort = "Netz.ZertifikatPasswort";

    public IDbContextFactory<ERechnungDbContext> Factory => factory;

    /// <summary>Der laufende Dienst, sonst <c>null</c>.</summary>
    public Netzwerkdienst? Dienst { get; private set; }

    public bool Laeuft => Dienst?.Laeuft == true;

    /// <summary>Startet den Dienst am Port und merkt sich Schalter und Port für den nächsten Start.</summary>
    public async Task EinschaltenAsync(int port)
    {
        await StoppenAsync();
        (byte[] pfx, string passwort) = await ZertifikatAsync();
        Netzwerkdienst dienst = new(factory, Zertifikat.Laden(pfx, passwort), port, firmenname);
        await dienst.StartenAsync();
        Dienst = dienst;
        await SetzenAsync(Eingeschaltet, "1");
        await SetzenAsync(Portschluessel, port.ToString());
    }

    /// <summary>Hält den Dienst an. <paramref name="gemerkt"/>: vom Benutzer ausgeschaltet, bleibt aus; sonst nur
    /// für den Moment (der Windows-Dienst übernimmt).</summary>
    public async Task AusschaltenAsync(bool gemerkt)
    {
        await StoppenAsync();
        if (gemerkt) await SetzenAsync(Eingeschaltet, null);
    }

    /// <summary>Startet den Dienst, wenn er eingeschaltet war. Liefert den Fehlertext, wenn das nicht gelingt.</summary>
    public async Task<string?> AutostartAsync()
    {
        try
        {
            if (await LesenAsync(Eingeschaltet) != "1") return null;
            (_, int port) = await EinstellungAsync();
            await EinschaltenAsync(port);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Rechnername und Port, unter denen die Arbeitsplätze die Hauptinstanz erreichen.</summary>
    public async Task<(string, int)> EinstellungAsync() =>
        (Environment.MachineName, int.TryParse(await LesenAsync(Portschluessel), out int port) ? port : Rpc.StandardPort);

    /// <summary>Der Fingerabdruck des Zertifikats – zum Vergleich auf den Arbeitsplätzen.</summary>
    public async Task<string> FingerabdruckAsync()
    {
        (byte[] pfx, string passwort) = await ZertifikatAsync();
        using var zertifikat = Zertifikat.Laden(pfx, passwort);
        return Zertifikat.Fingerabdruck(zertifikat);
    }

    /// <summary>Eingehende TCP-Regel für den Port (Domänen- und private Netzwerke) über ein erhöhtes netsh.
    /// Lehnt der Benutzer die Administratorrechte ab, kommt eine <see cref="System.ComponentModel.Win32Exception"/>.</summary>
    public static void FirewallRegelAnlegen(int port)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Die Firewall-Regel lässt sich nur unter Windows anlegen.");
        using Process netsh = Process.Start(new ProcessStartInfo("netsh",
            $"advfirewall firewall add rule name=\"OBVOLIN-Kontor (TCP {port})\" dir=in action=allow protocol=TCP localport={port} profile=domain,private")
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
        })!;
        netsh.WaitForExit();
        if (netsh.ExitCode != 0)
            throw new InvalidOperationException($"netsh hat die Firewall-Regel nicht angelegt (Code {netsh.ExitCode}).");
    }

    public async ValueTask DisposeAsync() => await StoppenAsync();

    private async Task StoppenAsync()
    {
        if (Dienst is null) return;
        await Dienst.DisposeAsync();
        Dienst = null;
    }

    /// <summary>Das Zertifikat der Datenbank; beim ersten Bedarf wird es erzeugt und gespeichert.</summary>
    private async Task<(byte[] Pfx, string Passwort)> ZertifikatAsync()
    {
        if (await LesenAsync(Zertifikatschluessel) is { } pfx && await LesenAsync(Zertifikatpasswort) is { } passwort)
            return (Convert.FromBase64String(pfx), passwort);
        (byte[] Pfx, string Passwort) neu = Zertifikat.Erzeugen(Environment.MachineName);
        await SetzenAsync(Zertifikatschluessel, Convert.ToBase64String(neu.Pfx));
        await SetzenAsync(Zertifikatpasswort, neu.Passwort);
        return neu;
    }

    private async Task<string?> LesenAsync(string schluessel)
    {
        await using ERechnungDbContext db = await factory.CreateDbContextAsync();
        return await db.Einstellungen.AsNoTracking().Where(e => e.Schluessel == schluessel).Select(e => e.Wert).SingleOrDefaultAsync();
    }

    private async Task SetzenAsync(string schluessel, string? wert)
    {
        await using ERechnungDbContext db = await factory.CreateDbContextAsync();
        Einstellung? eintrag = await db.Einstellungen.SingleOrDefaultAsync(e => e.Schluessel == schluessel);
        if (wert is null) { if (eintrag is not null) db.Einstellungen.Remove(eintrag); }
        else if (eintrag is null) db.Einstellungen.Add(new Einstellung { Schluessel = schluessel, Wert = wert });
        else eintrag.Wert = wert;
        await db.SaveChangesAsync();
    }
}
