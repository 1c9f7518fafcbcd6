/*
 * Posts licence requests to the server over HTTP and derives a hashed installation ID.
 * Onlinelizenz.Einschalten creates one shared HttpLizenzserver at the address from the environment
 * or the default. AbgleichenAsync sends the JSON to a fixed relative path and returns the raw
 * response text. Installationskennung reads the machine ID once per process and exposes only its
 * SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ERechnung.Anwendung;

/// <summary>Der Lizenzserver als HTTP-Dienst. Liefert den Antwort-Text, oder wirft, wenn der Server nicht erreichbar ist oder einen Fehler meldet – der Aufrufer entscheidet über den Ersatzweg.</summary>
public sealed class HttpLizenzserver : ILizenzserver, IDisposable
{
    private readonly HttpClient _http;
    public HttpLizenzserver(Uri adresse, HttpMessageHandler? handler = null)
    {
        // The client disposes the handler only when it created the handler itself, so a handler
        // passed in remains the caller's to dispose. Requests time out after 20 seconds. The
        // User-Agent carries the assembly version to three parts, or "0" when none is set.
        _http = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: handler is null)
        {
            BaseAddress = adresse,
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { UserAgent = { new System.Net.Http.Headers.ProductInfoHeaderValue("SOLVAREN-Kontor", typeof(HttpLizenzserver).Assembly.GetName().Version?.ToString(3) ?? "0") } },
        };
    }
    public async Task<string> AbgleichenAsync(string anfrageJson, CancellationToken ct = default)
    {
        using var antwort = await _http.PostAsync("api/v1/abgleich", new StringContent(anfrageJson, Encoding.UTF8, "application/json"), ct);
        // A non-success status throws HttpRequestException here, so an error body never reaches
        // the caller as if it were a valid answer.
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadAsStringAsync(ct);
    }
    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Der Lizenzserver der Anwendung.
///
/// Die Adresse lässt sich über die Umgebungsvariable <c>SOLVAREN_LIZENZSERVER</c> überschreiben.
/// </summary>
public static class Onlinelizenz
{
    /// <summary>Die voreingestellte Adresse des Lizenzservers.</summary>
    public const string StandardAdresse = "https://lizenz.solvaren.example/";
    public const string Kundencenter = "https://solvaren.example/kundencenter";
    /// <summary>Der eingeschaltete Server; <c>null</c>, solange er nicht eingeschaltet ist.</summary>
    public static ILizenzserver? Standard { get; set; }
    /// <summary>
    /// The variable is read on every access, and an unset, relative or malformed value falls back
    /// to the default. The override needs a trailing slash, because without one the relative
    /// request path replaces the address's last segment.
    /// </summary>
    public static Uri Adresse => Uri.TryCreate(Environment.GetEnvironmentVariable("SOLVAREN_LIZENZSERVER"), UriKind.Absolute, out var u) ? u : new Uri(StandardAdresse);
    /// <summary>
    /// A server assigned to Standard beforehand is kept, and repeated calls create nothing new.
    /// </summary>
    public static void Einschalten() => Standard ??= new HttpLizenzserver(Adresse);
}

/// <summary>
/// Die Kennung dieser Installation, abgeleitet aus der Maschinenkennung des Rechners.
///
/// <para>Die Maschinenkennung selbst wird nicht weitergegeben, nur ihr SHA‑256-Hash.</para>
/// </summary>
public static class Installationskennung
{
    /// <summary>Die Kennung dieses Rechners, beim ersten Zugriff einmal ermittelt.</summary>
    public static string Aktuell => _aktuell.Value;

    /// <summary>Bildet aus einem Merkmal die Kennung: SHA-256, hexadezimal in Kleinbuchstaben.</summary>
    public static string AusMerkmal(string merkmal)
    {
        // Trimming and lowercasing make " ABC\n" and "abc" hash alike, which absorbs the line
        // break at the end of a machine-id file and differences in GUID case. The fixed prefix
        // keeps this hash from matching a plain SHA-256 of the same input.
        var rein = Encoding.UTF8.GetBytes("SOLVAREN-Kontor|Installation|v1|" + merkmal.Trim().ToLowerInvariant());
        // The 32-byte hash becomes 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(rein)).ToLowerInvariant();
    }

    private static string Ermitteln()
    {
        string? maschine = null;
        if (OperatingSystem.IsWindows())
        {
            // Die 64-Bit-Ansicht der Registry, damit auch ein 32-Bit-Prozess den MachineGuid findet.
            try
            {
                using var lan = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var stempel = lan.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or a value that is not a string leaves maschine null.
                maschine = stempel?.GetValue("MachineGuid") as string;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        }
        else if (File.Exists("/etc/machine-id"))
            maschine = File.ReadAllText("/etc/machine-id");

        // A blank or missing machine ID falls back to the computer name, and the "rechner:" prefix
        // keeps that input apart from an identical machine ID.
        return AusMerkmal(string.IsNullOrWhiteSpace(maschine) ? "rechner:" + Environment.MachineName : maschine);
    }

    /// <summary>
    /// Lazy computes the value once on first access to Aktuell, even when several threads arrive
    /// together.
    /// </summary>
    private static readonly Lazy<string> _aktuell = new(Ermitteln);
}
