using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace ERechnung.Anwendung;

/// <summary>
/// HTTP-Seite der Online-Lizenzprüfung: sendet die Anfrage als JSON an den Lizenzserver und gibt
/// dessen Antwort zurück.
/// </summary>
public sealed class HttpLizenzserver : ILizenzserver, IDisposable
{
    private readonly HttpClient _http;

    /// <param name="adresse">Wurzel des Dienstes – der Pfad <c>api/v1/abgleich</c> wird angehängt.</param>
    /// <param name="handler">Test-Schnittstelle: ohne Angabe der übliche Übertragungsweg.</param>
    public HttpLizenzserver(Uri adresse, HttpMessageHandler? handler = null)
    {
        _http = new HttpClient(handler ?? new HttpClientHandler(), handler is null)
        {
            BaseAddress = adresse,
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("OBVOLIN-Kontor", typeof(HttpLizenzserver).Assembly.GetName().Version?.ToString(3) ?? "0") } },
        };
    }

    public async Task<string> AbgleichenAsync(string anfrageJson, CancellationToken ct = default)
    {
        using var antwort = await _http.PostAsync("api/v1/abgleich",
            new StringContent(anfrageJson, Encoding.UTF8, "application/json"), ct);
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadAsStringAsync(ct);
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Zugang zur Online-Lizenzprüfung im Prozess: hält den einmal aufgebauten Lizenzserver.
/// </summary>
public static class Onlinelizenz
{
    // Die gemeinsame Kundenadresse des Diensts; die Entwicklungsinstanz weicht per OBVOLIN_LIZENZSERVER ab.
    public const string StandardAdresse = "https://lizenz.hersteller.example/";

    /// <summary>Adresse des Kundencenters.</summary>
    public const string Kundencenter = "https://hersteller.example/kundencenter";

    /// <summary>Der eingeschaltete Lizenzserver, sonst null.</summary>
    public static ILizenzserver? Standard { get; set; }

    /// <summary>Die Herkunftsadresse des Serverdienstes – in der Entwicklung weicht sie per Umgebungsvariable ab.</summary>
    public static Uri Adresse => Uri.TryCreate(Environment.GetEnvironmentVariable("OBVOLIN_LIZENZSERVER"), UriKind.Absolute, out var u)
        ? u
        : new Uri(StandardAdresse);

    /// <summary>Baut den Lizenzserver einmalig auf; weitere Aufrufe bleiben wirkungslos.</summary>
    public static void Einschalten()
    {
        if (Standard is not null) return;
        Standard = new HttpLizenzserver(Adresse);
    }
}

/// <summary>
/// Die Gerätekennung für die Online-Lizenzprüfung: ein SHA-256-Fingerabdruck eines Hostmerkmals.
/// Der Server sieht nur diesen Fingerabdruck, nie das Merkmal.
/// </summary>
public static class Installationskennung
{
    /// <summary>Die aktuelle Kennung.</summary>
    public static string Aktuell => _aktuell.Value;

    /// <summary>Stabile Hostkennung: auf Windows die Maschinen-ID aus der Registry, sonst <c>machine-id</c>
    /// und zuletzt der Rechnername.</summary>
    private static readonly Lazy<string> _aktuell = new(Ermitteln);

    private static string Ermitteln()
    {
        string? merkmal = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64);
                using var schluessel = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                merkmal = schluessel?.GetValue("MachineGuid") as string;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // Wert nicht lesbar – der Rechnername bleibt unten als letzter Anker.
            }
        }
        else if (File.Exists("/etc/machine-id"))
        {
            merkmal = File.ReadAllText("/etc/machine-id");
        }

        return AusMerkmal(string.IsNullOrWhiteSpace(merkmal) ? "rechner:" + Environment.MachineName : merkmal);
    }

    /// <summary>Der Fingerabdruck zu einem geladenen Hostmerkmal.</summary>
    public static string AusMerkmal(string merkmal) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("OBVOLIN-Kontor|Installation|v1|" + merkmal.Trim().ToLowerInvariant()))).ToLowerInvariant();
}
