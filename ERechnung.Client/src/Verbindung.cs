using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using ERechnung.Anwendung;
using ERechnung.Anwendung.Netz;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.Client;

/// <summary>Ergebnis eines <see cref="Fernverbindung.PruefenAsync"/> – Inhalt der Startdialog-Anzeige.</summary>
public sealed record Verbindungstest(Serverinfo Info, string? Fingerabdruck);

/// <summary>
/// Verbindung eines Arbeitsplatzes zur Hauptinstanz (Startdialog). Direkten Datenbankzugriff gibt es hier
/// nicht; statt dessen wird <see cref="Fernzugriff"/> gereicht, das <see cref="IDatenzugriff"/> per HTTPS spiegelt.
/// Die Verbindung ist verschlüsselt und mit dem ersten Zertifikat (Trust on First Use – SSH-Prinzip) authentifiziert.
/// </summary>
public sealed class Fernverbindung : IDisposable
{
    private readonly HttpClient _http;
    private string? _token;

    public string Host { get; }
    public int Port { get; }
    public string? Fingerabdruck { get; }
    public string Adresse => $"{Host}:{Port}";

    private Fernverbindung(string host, int port, string? fingerabdruck, TimeSpan timeout)
    {
        Host = host; Port = port; Fingerabdruck = fingerabdruck;
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            // Vertrauensbasis: kein CA-Zwang, dafür genau das Zertifikat mit diesem Fingerabdruck
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null && Normalisiert(Fp(cert.GetRawCertData())) == Normalisiert(fingerabdruck)
            }
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{(host.Contains(':') ? "[" + host + "]" : host)}:{port}"),
            Timeout = timeout
        };
    }

    private static string Fp(byte[] roh) =>
        string.Join(":", SHA256.HashData(roh).Select(b => b.ToString("X2")));

    private static string Normalisiert(string? fp) => (fp ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();

    /// <summary>Erreichbarkeits- und Versionsprüfung ohne Anmeldung. Akzeptiert vorerst jedes Zertifikat
    /// (Vertrauensaufnahme im Startdialog) und liefert dessen Fingerabdruck.</summary>
    public static async Task<Verbindungstest> PruefenAsync(string host, int port, CancellationToken ct = default)
    {
        string? fp = null;
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) => { fp = cert is null ? null : Fp(cert.GetRawCertData()); return cert is not null; }
            }
        };
        using var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        try
        {
            var info = await http.GetFromJsonAsync<Serverinfo>($"https://{(host.Contains(':') ? "[" + host + "]" : host)}:{port}/api/info", Rpc.Json, ct)
                ?? throw new NetzwerkException("Die Gegenstelle ist keine AVO-Kontor-Hauptinstanz.");
            if (info.Protokollversion != Rpc.Protokollversion)
                throw new NetzwerkException($"Die Programmversionen sind nicht kompatibel (Hauptinstanz {info.Programmversion}, " +
                    $"dieser Arbeitsplatz {Rpc.Programmversion}). Bitte auf allen Rechnern dieselbe Version installieren.");
            return new Verbindungstest(info, fp);
        }
        catch (Exception ex) when (ex is not NetzwerkException) { throw Uebersetzen(ex, host, port); }
    }

    /// <summary>Anmeldung eines Arbeitsplatzes am Hauptinstanz-Server. Bei unbekanntem/deaktiviertem Benutzer und
    /// falschem Passwort wird <c>null</c> geliefert.</summary>
    public static async Task<IDatenzugriff?> AnmeldenAsync(string host, int port, string? fingerabdruck, string benutzer, string passwort, CancellationToken ct = default, string? client = null)
    {
        var v = new Fernverbindung(host, port, fingerabdruck, TimeSpan.FromMinutes(5));
        try
        {
            using var antwort = await v._http.PostAsJsonAsync("/api/anmelden",
                new Anmeldeanfrage(benutzer.Trim(), passwort, client ?? Environment.MachineName, Rpc.Protokollversion, Rpc.Programmversion), Rpc.Json, ct);
            if (antwort.StatusCode == HttpStatusCode.Unauthorized) { v.Dispose(); return null; }
            if (!antwort.IsSuccessStatusCode)
            {
                var nachricht = (await LeseAntwortAsync(antwort, ct))?.Meldung ?? $"Anmeldung abgelehnt ({(int)antwort.StatusCode}).";
                throw new NetzwerkException(nachricht);
            }
            var erg = await antwort.Content.ReadFromJsonAsync<Anmeldeantwort>(Rpc.Json, ct)
                ?? throw new NetzwerkException("Leere Antwort der Hauptinstanz.");
            v._token = erg.Token;
            v._http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", erg.Token);
            return Fernzugriff.Erzeugen(v, erg.Benutzer);
        }
        catch (Exception ex) when (ex is not NetzwerkException) { v.Dispose(); throw Uebersetzen(ex, host, port); }
        catch { v.Dispose(); throw; }
    }

    private static async Task<Antwort?> LeseAntwortAsync(HttpResponseMessage r, CancellationToken ct)
    {
        try { return await r.Content.ReadFromJsonAsync<Antwort>(Rpc.Json, ct); }
        catch (JsonException) { return null; }
    }

    /// <summary>Ein Aufruf gegen die Hauptinstanz. Liefert den Wert der Antwort; eine Ablehnung kommt als Ausnahme ihres Fehlertyps.</summary>
    internal async Task<JsonElement?> RufenAsync(Aufruf a, CancellationToken ct)
    {
        HttpResponseMessage antwort;
        try { antwort = await _http.PostAsJsonAsync(Rpc.Pfad, a, Rpc.Json, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { throw Uebersetzen(ex, Host, Port); }
        using (antwort)
        {
            if (antwort.StatusCode == HttpStatusCode.Unauthorized)
                throw new SitzungAbgelaufenException();             // Hauptinstanz neu gestartet o. Ä.
            var ergebnis = await LeseAntwortAsync(antwort, ct);
            if (!antwort.IsSuccessStatusCode)
                throw new NetzwerkException(ergebnis?.Meldung ?? $"Von der Hauptinstanz abgelehnt ({(int)antwort.StatusCode}).");
            if (ergebnis is { Ok: false })
                throw ergebnis.Fehlertyp switch
                {
                    Fehlertypen.Eingabe => new EingabeFehlerException(ergebnis.Fehler ?? [ergebnis.Meldung ?? ""]),
                    Fehlertypen.Pruefung => new PruefungFehlgeschlagenException(ergebnis.Pruefung ?? []),
                    Fehlertypen.Berechtigung => new KeineBerechtigungException(ergebnis.Meldung ?? ""),
                    Fehlertypen.Sitzung => new SitzungAbgelaufenException(),
                    _ => new NetzwerkException(ergebnis.Meldung ?? "Die Hauptinstanz meldet einen Fehler."),
                };
            return ergebnis?.Wert;
        }
    }

    /// <summary>Netzfehler ins Deutsche übersetzen.
    /// Geprüft wird auch, ob er in einem inneren Ausnahmeobjekt des .NET-HTTP-Stacks steckt.</summary>
    public static NetzwerkException Uebersetzen(Exception ex, string host, int port)
    {
        var kern = ex;
        while (kern.InnerException is not null && kern is not SocketException and not AuthenticationException) kern = kern.InnerException;
        var msg = kern switch
        {
            SocketException s when s.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain =>
                $"Der Rechner „{host}“ wurde nicht gefunden. Bitte Hostname bzw. IP-Adresse prüfen.",
            SocketException { SocketErrorCode: SocketError.ConnectionRefused } =>
                $"„{host}“ ist erreichbar, aber auf Port {port} antwortet keine Hauptinstanz. " +
                "Ist dort „Zugriff durch Clients erlauben“ eingeschaltet und der Port richtig?",
            SocketException { SocketErrorCode: SocketError.HostUnreachable or SocketError.AddressNotAvailable or SocketError.NetworkUnreachable or SocketError.TimedOut } =>
                $"Keine Antwort von {host}:{port}. Der Rechner ist ausgeschaltet oder die Windows-Firewall der Hauptinstanz blockiert Port {port}.",
            AuthenticationException =>
                "Die verschlüsselte Verbindung wurde abgelehnt: Das Zertifikat der Hauptinstanz stimmt nicht mit dem " +
                "gespeicherten Fingerabdruck überein. Wurde die Hauptinstanz neu eingerichtet, die Verbindung im Startdialog " +
                "neu herstellen.",
            TaskCanceledException or TimeoutException =>
                $"Zeitüberschreitung bei der Verbindung zu {host}:{port}. Bitte Netzwerk und Firewall prüfen.",
            HttpRequestException { StatusCode: { } sc } =>
                $"Die Hauptinstanz meldet einen Fehler ({(int)sc}).",
            _ => $"Verbindung zu {host}:{port} fehlgeschlagen: {kern.Message}"
        };
        return new NetzwerkException(msg, ex);
    }

    public async Task AbmeldenAsync()
    {
        if (_token is null) return;
        try { using var r = await _http.PostAsync("/api/abmelden", null); }
        catch { /* best effort */ }
        _token = null;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// <see cref="DispatchProxy"/>: implementiert <see cref="IDatenzugriff"/> als dünne RPC-Hülle gegen die Hauptinstanz.
/// </summary>
public class Fernzugriff : DispatchProxy
{
    /// <summary>Die zugrunde liegende Verbindung (für den Abmeldeweg beim Beenden).</summary>
    public Fernverbindung? Verbindung => _v;

    private Fernverbindung _v = null!;
    private Benutzer _benutzer = null!;

    public static IDatenzugriff Erzeugen(Fernverbindung v, Benutzer b)
    {
        var p = DispatchProxy.Create<IDatenzugriff, Fernzugriff>();
        var f = (Fernzugriff)p!;
        f._v = v; f._benutzer = b;
        return p;
    }

    protected override object? Invoke(MethodInfo? m, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Name == "get_Benutzer") return _benutzer;            // am Handle bekannt, kein Rundruf

        args ??= Array.Empty<object?>();
        var haupt = m.IsGenericMethod ? m.GetGenericMethodDefinition() : m;
        var ps = m.GetParameters();
        var ct = CancellationToken.None;
        var zugesandt = new List<JsonElement>();
        for (var i = 0; i < ps.Length; i++)
        {
            if (ps[i].ParameterType == typeof(CancellationToken))
                ct = args[i] is CancellationToken c ? c : default;
            else
                zugesandt.Add(JsonSerializer.SerializeToElement(args[i], ps[i].ParameterType, Rpc.Json));
        }
        var aufruf = new Aufruf(Rpc.Schluessel(haupt),
                                m.IsGenericMethod ? m.GetGenericArguments()[0].Name : null,
                                zugesandt.ToArray());
        var resultat = Rpc.Ergebnistyp(m);
        return resultat is null
            ? OhneErgebnisAsync(aufruf, ct)
            : RufeMitErgebnis.MakeGenericMethod(resultat).Invoke(this, [aufruf, ct])!;
    }

    private static readonly MethodInfo RufeMitErgebnis =
        typeof(Fernzugriff).GetMethod(nameof(MitErgebnisAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private async Task OhneErgebnisAsync(Aufruf a, CancellationToken ct) => await _v.RufenAsync(a, ct);

    private async Task<T> MitErgebnisAsync<T>(Aufruf a, CancellationToken ct)
    {
        var e = await _v.RufenAsync(a, ct);
        return e is { } el ? JsonSerializer.Deserialize<T>(el, Rpc.Json)! : default!;
    }
}
