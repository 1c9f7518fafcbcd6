using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ERechnung.Mail;

/// <summary>
/// Anmeldung am Google-Konto des Sachbearbeiters („Mit Google anmelden“). Die App öffnet die
/// Google-Anmeldeseite im Browser; Google leitet den Bestätigungsschlüssel an einen kurzlebigen
/// lokalen Rückkehrpfad der App weiter (Loopback-Weiterleitung, RFC 8252). Der Erneuerungsschlüssel
/// wird für den aktuellen Windows-Benutzer geschützt gespeichert (DPAPI).
/// </summary>
public sealed class GoogleAnmeldung
{
    /// <summary>Google-Anmeldeadresse im Browser (OAuth 2.0, Erweiterung PKCE).</summary>
    public const string AnmeldeAdresse = "https://accounts.google.com/o/oauth2/v2/auth";
    /// <summary>Google-Schlüsselstelle (Austausch des Bestätigungsschlüssels und Auffrischung des Zugriffs).</summary>
    public const string TokenAdresse = "https://oauth2.googleapis.com/token";
    /// <summary>Widerruf der Anmeldung (<c>POST</c>); Google beendet die erteilte Zustimmung.</summary>
    public const string WiderrufAdresse = "https://oauth2.googleapis.com/revoke";
    /// <summary>Verlangter Zugriff: das Pseudonym der Anmeldung plus die eingeschränkte Verschickungsberechtigung (kein Lesen, kein Ändern, kein Löschen).</summary>
    public const string Berechtigungen = "openid email https://www.googleapis.com/auth/gmail.send";

    /// <summary>Optionaler Handler für die Verbindungen zu Google (z. B. im Test).</summary>
    public HttpMessageHandler Handler { get; init; }
    /// <summary>Geheime Stelle der Anmeldung je Rechner (DPAPI-geschützt).</summary>
    public string Datei { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AVO-Kontor", "google-anmeldung.bin");
    /// <summary>Öffnet den Browser mit der Google-Anmeldeadresse (vorgabemäßig <see cref="Process.Start(ProcessStartInfo)"/>).</summary>
    public Func<string, Task> BrowserOeffnen { get; init; } = static adresse =>
    {
        Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
        return Task.CompletedTask;
    };
    /// <summary>Schutz der gespeicherten Anmeldung (vorgabemäßig DPAPI für den aktuellen Windows-Benutzer; austauschbar).</summary>
    public Func<byte[], byte[]> Schuetzen { get; init; } = DpapiSchuetzen;
    /// <summary>Rückumsetzung des Schutzes (siehe <see cref="Schuetzen"/>).</summary>
    public Func<byte[], byte[]> Entschuetzen { get; init; } = DpapiEntschuetzen;
    /// <summary>Wie lange auf die Rückkehr von Google gewartet wird (vorgabemäßig fünf Minuten).</summary>
    public TimeSpan Wartezeit { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Gemeinsame Google-Sitzung der Anmeldung (eine Anmeldung zur selben Zeit).</summary>
    public static GoogleAnmeldung Standard { get; } = new();

    private readonly SemaphoreSlim _sperre = new(1, 1);
    private static readonly byte[] Entropie = "ERechnung.Google.v1"u8.ToArray();
    private (string ClientId, string Zugriff, DateTimeOffset Ablauf)? _zugriff; // gültiger Google-Zugriff in der gemeinsamen Sitzung

    private sealed record Gespeichert(string ClientId, string Konto, string RefreshToken);

    /// <summary>Eine Google-Anmeldung ist möglich, wenn eine Client-ID in der Form einer Google-OAuth-Client-ID vorhanden ist.</summary>
    public static bool IstEingerichtet(string clientId)
        => !string.IsNullOrWhiteSpace(clientId)
           && clientId.Trim().EndsWith(".apps.googleusercontent.com", StringComparison.OrdinalIgnoreCase)
           && clientId.Trim().Length > ".apps.googleusercontent.com".Length;

    /// <summary>PKCE-Schlüsselpaar (RFC 7636): der <c>code_verifier</c> bleibt im Speicher, die <c>code_challenge</c> geht an Google.</summary>
    public static (string Verifier, string Challenge) Pkce()
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        return (verifier, Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
    }

    /// <summary>Base64URL ohne Auffüllung (Standard für OAuth).</summary>
    public static string Base64Url(byte[] daten)
        => Convert.ToBase64String(daten).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Führt die Anmeldung am Google-Konto durch: öffnet den Browser, wartet auf die Rückkehr, tauscht den Bestätigungsschlüssel gegen Erneuerungs- und Zugriffsschlüssel und merkt sich beides. Gibt die verbundene Adresse zurück.</summary>
    public async Task<string> AnmeldenAsync(string clientId, string clientSecret,
        string? kontoHinweis = null, CancellationToken ct = default)
    {
        if (!IstEingerichtet(clientId))
            throw new VersandFehlerException("Für die Google-Anmeldung fehlt die Client-ID (OAuth-Client vom Typ „Desktop-App“ in der Google Cloud Console).");
        clientId = clientId.Trim();

        // Nicht gleichzeitig: eine zweite Anmeldung wartet, bis die erste beendet ist.
        await _sperre.WaitAsync(ct);
        try
        {
            var (pruefwert, herausforderung) = Pkce();
            var state = Base64Url(RandomNumberGenerator.GetBytes(16));
            var rueckleitung = $"http://{IPAddress.Loopback}:{FreierPort()}/"; // feste IP statt localhost (IPv4/IPv6)
            using var lauscher = new HttpListener();
            lauscher.Prefixes.Add(rueckleitung);
            try { lauscher.Start(); }
            catch (HttpListenerException e)
            {
                throw new VersandFehlerException("Die Google-Anmeldung konnte nicht gestartet werden (lokaler Port belegt). Bitte erneut versuchen.", e);
            }

            var anmeldung = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["redirect_uri"] = rueckleitung,
                ["response_type"] = "code",
                ["scope"] = Berechtigungen,
                ["code_challenge"] = herausforderung,
                ["code_challenge_method"] = "S256",
                ["state"] = state,
                ["access_type"] = "offline", // liefert einen Erneuerungsschlüssel, damit die Anmeldung nicht jedes Mal gefordert wird
                ["prompt"] = "consent select_account",
            };
            if (!string.IsNullOrWhiteSpace(kontoHinweis))
                anmeldung["login_hint"] = kontoHinweis.Trim();
            await BrowserOeffnen(AnmeldeAdresse + "?" + Abfrage(anmeldung));

            var code = await AntwortAbwartenAsync(lauscher, state, ct);
            var antwort = await TokenAnfrageAsync(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientId,
                // Google verlangt auch bei Desktop-Apps den Clientschlüssel.
                ["client_secret"] = clientSecret?.Trim() ?? "",
                ["redirect_uri"] = rueckleitung,
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = pruefwert,
            }, ct);

            var refresh = Text(antwort, "refresh_token")
                ?? throw new VersandFehlerException("Google hat keine dauerhafte Anmeldung erteilt. Bitte erneut anmelden und alle Berechtigungen bestätigen.");
            // Ohne Verschickungsberechtigung scheitert später jeder Versand; daher hier sofort melden.
            var erteilt = Text(antwort, "scope");
            if (erteilt != null && !erteilt.Split(' ').Contains("https://www.googleapis.com/auth/gmail.send"))
                throw new VersandFehlerException("Die Berechtigung „E-Mails in Ihrem Namen senden“ wurde nicht erteilt. Bitte erneut anmelden und das Häkchen dafür setzen.");
            var konto = EmailAusIdToken(Text(antwort, "id_token")) ?? kontoHinweis?.Trim() ?? "";

            Speichern(new Gespeichert(clientId, konto, refresh));
            _zugriff = (clientId, Text(antwort, "access_token") ?? "", Ablauf(antwort));
            return konto;
        }
        finally { _sperre.Release(); }
    }

    /// <summary>Die verbundene Google-Adresse (oder <c>null</c>, wenn keine Anmeldung zu dieser Client-ID besteht).</summary>
    public string? Konto(string clientId)
    {
        var gespeichert = Laden();
        return gespeichert != null && string.Equals(gespeichert.ClientId, clientId?.Trim(), StringComparison.Ordinal)
            ? gespeichert.Konto : null;
    }

    /// <summary>Meldet das Google-Konto ab: widerruft die erteilte Zustimmung und löscht die lokale Stelle — auch dann, wenn Google nicht erreichbar ist.</summary>
    public async Task AbmeldenAsync(CancellationToken ct = default)
    {
        await _sperre.WaitAsync(ct);
        try
        {
            var gespeichert = Laden();
            if (gespeichert != null)
            {
                try
                {
                    using var http = Http();
                    using var _ = await http.PostAsync(WiderrufAdresse,
                        new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = gespeichert.RefreshToken }), ct);
                }
                catch (HttpRequestException) { /* Google nicht erreichbar: die lokale Anmeldung wird trotzdem gelöscht */ }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* Zeitüberschreitung: die lokale Anmeldung wird trotzdem gelöscht */ }
            }
            if (File.Exists(Datei)) File.Delete(Datei);
            _zugriff = null;
        }
        finally { _sperre.Release(); }
    }

    /// <summary>Liefert einen gültigen Zugriffsschlüssel zu der mit <paramref name="clientId"/> verbundenen Anmeldung (bei nahem Ablauf mit dem Erneuerungsschlüssel neu geholt).</summary>
    public async Task<string> TokenAsync(string clientId, string clientSecret, CancellationToken ct = default)
    {
        await _sperre.WaitAsync(ct);
        try
        {
            var gespeichert = Laden()
                ?? throw new VersandFehlerException("Es ist kein Google-Konto angemeldet. Bitte unter „E-Mail“ auf „Mit Google anmelden“ klicken.");
            if (!string.Equals(gespeichert.ClientId, clientId?.Trim(), StringComparison.Ordinal))
                throw new VersandFehlerException("Es ist kein Google-Konto angemeldet. Bitte unter „E-Mail“ auf „Mit Google anmelden“ klicken.");

            if (_zugriff is { ClientId: var cid, Zugriff: { Length: > 0 } schon, Ablauf: var ablauf }
                && cid == gespeichert.ClientId && ablauf > DateTimeOffset.UtcNow.AddMinutes(1))
                return schon; // aus der gemeinsamen Sitzung (1 min vor Ablauf erneuert)

            var antwort = await TokenAnfrageAsync(new Dictionary<string, string>
            {
                ["client_id"] = gespeichert.ClientId,
                ["client_secret"] = clientSecret?.Trim() ?? "",
                ["refresh_token"] = gespeichert.RefreshToken,
                ["grant_type"] = "refresh_token",
            }, ct);
            var token = Text(antwort, "access_token")
                ?? throw new VersandFehlerException("Google hat kein Zugriffstoken geliefert. Bitte erneut anmelden.");
            _zugriff = (gespeichert.ClientId, token, Ablauf(antwort));
            return token;
        }
        finally { _sperre.Release(); }
    }

    private static int FreierPort()
    {
        var lauscher = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        lauscher.Start();
        try { return ((IPEndPoint)lauscher.LocalEndpoint).Port; }
        finally { lauscher.Stop(); }
    }

    /// <summary>Wartet auf die Rückkehr von Google, prüft die Antwort-Kennung (CSRF-Schutz) und zeigt dem Browser eine Abschlussseite. Gibt den Bestätigungsschlüssel zurück.</summary>
    private async Task<string> AntwortAbwartenAsync(HttpListener lauscher, string state, CancellationToken ct)
    {
        using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        zeit.CancelAfter(Wartezeit);
        using var _ = zeit.Token.Register(() => { try { lauscher.Stop(); } catch (ObjectDisposedException) { } });
        HttpListenerContext kontext;
        NameValueCollection abfrage;
        while (true)
        {
            try { kontext = await lauscher.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                ct.ThrowIfCancellationRequested();
                throw new VersandFehlerException("Die Google-Anmeldung wurde nicht rechtzeitig abgeschlossen. Bitte erneut „Mit Google anmelden“.", e);
            }
            abfrage = kontext.Request.QueryString;
            // Ein beiläufiger Browseraufruf (z. B. /favicon.ico) lässt die Anmeldung weiterlaufen; sie endet nur durch Zeitablauf, Abbruch oder ein Ergebnis.
            if (abfrage["code"] is not null || abfrage["error"] is not null) break;
            kontext.Response.StatusCode = 404;
            kontext.Response.Close();
        }

        var ok = abfrage["error"] is null && abfrage["state"] == state && !string.IsNullOrEmpty(abfrage["code"]);
        await SeiteSendenAsync(kontext.Response, ok
            ? "Die Anmeldung bei Google ist abgeschlossen. Sie können dieses Fenster schließen und zu AVO-Kontor zurückkehren."
            : "Die Anmeldung bei Google wurde nicht abgeschlossen. Sie können dieses Fenster schließen.");

        if (abfrage["error"] is { } fehler)
            throw new VersandFehlerException(fehler == "access_denied"
                ? "Die Anmeldung wurde abgebrochen bzw. der Zugriff nicht erlaubt."
                : $"Die Google-Anmeldung ist fehlgeschlagen ({fehler}).");
        if (abfrage["state"] != state)
            throw new VersandFehlerException("Die Antwort der Google-Anmeldung passt nicht zu dieser Anmeldung. Bitte erneut anmelden.");
        return abfrage["code"]!;
    }

    private static async Task SeiteSendenAsync(HttpListenerResponse r, string text)
    {
        var bytes = Encoding.UTF8.GetBytes("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>AVO-Kontor</title></head>"
            + "<body style=\"font-family:Segoe UI,sans-serif;margin:3em\"><h2>AVO-Kontor</h2><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>");
        r.ContentType = "text/html; charset=utf-8";
        r.ContentLength64 = bytes.Length;
        await r.OutputStream.WriteAsync(bytes);
        r.Close();
    }

    /// <summary>Gemeinsame Anfrage an die Google-Schlüsselstelle; übersetzt die Google-Fehlermeldung in einen lesbaren Satz.</summary>
    private async Task<JsonElement> TokenAnfrageAsync(Dictionary<string, string> felder, CancellationToken ct)
    {
        using var http = Http();
        HttpResponseMessage antwort;
        try { antwort = await http.PostAsync(TokenAdresse, new FormUrlEncodedContent(felder), ct); }
        catch (HttpRequestException e) { throw new VersandFehlerException("Google ist nicht erreichbar. Bitte Internetverbindung prüfen.", e); }
        using (antwort)
        {
            var rumpf = await antwort.Content.ReadAsStringAsync(ct);
            JsonElement daten;
            try { using var dok = JsonDocument.Parse(rumpf); daten = dok.RootElement.Clone(); }
            catch (JsonException) { throw new VersandFehlerException($"Unerwartete Antwort von Google ({(int)antwort.StatusCode})."); }

            if (antwort.IsSuccessStatusCode) return daten;
            var grund = Text(daten, "error");
            var meldung = grund switch
            {
                "invalid_grant" => "Die Google-Anmeldung ist abgelaufen oder wurde widerrufen. Bitte unter „E-Mail“ erneut „Mit Google anmelden“.",
                "invalid_client" or "unauthorized_client" => "Die Client-ID wird von Google nicht akzeptiert. Bitte Client-ID und Clientschlüssel prüfen.",
                "org_internal" or "admin_policy_enforced" => "Der Administrator Ihres Google-Workspace-Kontos hat AVO-Kontor nicht zugelassen. Bitte den Administrator bitten, die App freizugeben.",
                _ => $"Die Google-Anmeldung ist fehlgeschlagen ({grund ?? ((int)antwort.StatusCode).ToString()}): {Text(daten, "error_description")}",
            };
            throw new VersandFehlerException(meldung);
        }
    }

    private HttpClient Http() => Handler != null
        ? new HttpClient(Handler, disposeHandler: false)
        : new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    private static string Abfrage(Dictionary<string, string> p)
        => string.Join("&", System.Linq.Enumerable.Select(p, kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

    private static string? Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static DateTimeOffset Ablauf(JsonElement e)
        => DateTimeOffset.UtcNow.AddSeconds(e.TryGetProperty("expires_in", out var v) && v.TryGetInt32(out var sek) ? sek : 3600);

    /// <summary>Liest die Google-Adresse aus dem Mittelteil des ID-Tokens (<c>id_token</c>), ohne die Signatur zu prüfen.</summary>
    public static string? EmailAusIdToken(string? idToken)
    {
        var teile = idToken?.Split('.');
        if (teile == null || teile.Length != 3) return null;
        try
        {
            var mittelteil = teile[1].Replace('-', '+').Replace('_', '/');
            mittelteil = mittelteil.PadRight(mittelteil.Length + (4 - mittelteil.Length % 4) % 4, '=');
            using var nutzlast = JsonDocument.Parse(Convert.FromBase64String(mittelteil));
            return Text(nutzlast.RootElement, "email");
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    private Gespeichert? Laden()
    {
        if (!File.Exists(Datei)) return null;
        try { return JsonSerializer.Deserialize<Gespeichert>(Entschuetzen(File.ReadAllBytes(Datei))); }
        catch (Exception e) when (e is CryptographicException or JsonException) { return null; }
    }

    private void Speichern(Gespeichert g)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
        File.WriteAllBytes(Datei, Schuetzen(JsonSerializer.SerializeToUtf8Bytes(g)));
    }

    private static byte[] DpapiSchuetzen(byte[] d)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Die gespeicherte Google-Anmeldung erfordert Windows.");
        return ProtectedData.Protect(d, Entropie, DataProtectionScope.CurrentUser);
    }

    private static byte[] DpapiEntschuetzen(byte[] d)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Die gespeicherte Google-Anmeldung erfordert Windows.");
        return ProtectedData.Unprotect(d, Entropie, DataProtectionScope.CurrentUser);
    }
}
