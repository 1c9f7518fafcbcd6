/*
 * Runs an HTTPS endpoint through which workstations log in and call data-access methods remotely.
 * StartenAsync builds a Kestrel app with four routes. A login checks credentials through
 * Arbeitsbereich, enforces a per-address failure limit and the licensed seat count, then stores a
 * session under a random bearer token. Each /api/rpc call looks up that session and passes the
 * request to AusfuehrenAsync, which finds the method by name in Rpc.Methoden, deserializes its
 * arguments and serializes the task's result. Sessions and failure counters live in concurrent
 * dictionaries shared by all requests, and StoppenAsync discards every session.
 */
using System.Collections.Concurrent;
using ERechnung.Anwendung;
using ERechnung.Anwendung.Netz;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Mail;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ERechnung.Server;

/// <summary>Der zweite Betriebsmodus: der auf dem Rechner der *Hauptinstanz* laufende HTTPS-Dienst. Er
/// meldet Benutzer an, führt deren Aufrufe mit dem jeweiligen Rollenrecht gegen die Datenbank aus und verschickt
/// E-Rechnungen wie die Hauptinstanz selbst. Die Datenverwaltung der Instanz bedient ihn über einen Loopback-Zugriff –
/// GDPdU, Änderungsprotokoll und Rechnungsnummern bleiben dadurch vollständig.</summary>
public sealed class Netzwerkdienst : IAsyncDisposable
{
    private readonly IDbContextFactory<ERechnungDbContext> _fabrik;
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _zertifikat;
    private readonly string _name;
    /// <summary>
    /// Keyed by bearer token. Each entry owns the IDatenzugriff that was created at login and is
    /// used for every call made with that token.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sitzung> _sitzungen = new();
    /// <summary>
    /// Keyed by remote IP string, or "?" when unknown. Holds the failure count and the time until
    /// which a reached limit blocks. An entry is removed only by a successful login from that
    /// address.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Anzahl, DateTime Bis)> _fehlversuche = new();
    /// <summary>
    /// Non-null exactly while the app has started successfully and has not been stopped. Laeuft and
    /// the early returns in StartenAsync and StoppenAsync rely on this.
    /// </summary>
    private WebApplication? _app;

    public Netzwerkdienst(IDbContextFactory<ERechnungDbContext> factory,
        System.Security.Cryptography.X509Certificates.X509Certificate2 zertifikat, int port, string name)
    {
        _fabrik = factory;
        _zertifikat = zertifikat;
        _name = name;
        Port = port;
        Fingerabdruck = Zertifikat.Fingerabdruck(zertifikat);
    }

    public int Port { get; }
    public bool Laeuft => _app != null;
    public string Fingerabdruck { get; }

    public IReadOnlyList<Sitzunginfo> Sitzungen
    {
        get
        {
            // Expired sessions are purged first, so the snapshot shows only sessions that
            // AufrufAsync would still accept. The list is ordered by login time.
            Aufraeumen();
            return _sitzungen.Values.Select(s => new Sitzunginfo(
                    s.Zugriff.Benutzer.Anzeigename, Rechte.Bezeichnung(s.Zugriff.Benutzer.Rolle),
                    s.Client, s.Adresse, s.Angemeldet, s.LetzteAktivitaet, s.Aufrufe))
                .OrderBy(s => s.Angemeldet).ToList();
        }
    }

    /// <summary>Der Lebenszyklus der App – ohne Konsole, ohne Namensumleitung, mit HTTPS und je einer Instanz von
    /// <see cref="IDatenzugriff"/> pro Anmeldung, die der Dienst selbst verwaltet.</summary>
    public async Task StartenAsync()
    {
        // A second start while running is a no-op.
        if (_app != null) return;
        var builder = WebApplication.CreateSlimBuilder();
        // Removing the logging providers makes the host emit no log output at all.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // 200 << 20 is 209,715,200 bytes (200 MiB). Larger request bodies are rejected by
            // Kestrel before any handler runs.
            k.Limits.MaxRequestBodySize = 200L << 20; // E-Rechnungen als Base64 im Aufruf
            // Listens on all network interfaces, not only loopback, and only via HTTPS with the
            // supplied certificate.
            k.ListenAnyIP(Port, l =>
            {
                l.Protocols = HttpProtocols.Http1AndHttp2;
                l.UseHttps(_zertifikat);
            });
        });
        var app = builder.Build();

        app.MapGet("/api/info", () => Microsoft.AspNetCore.Http.Results.Json(
            new Serverinfo(Rpc.Protokollversion, Rpc.Programmversion, _name), Rpc.Json));

        app.MapPost("/api/anmelden", (Delegate)AnmeldenAsync);
        app.MapPost("/api/abmelden", (HttpContext h) =>
        {
            var token = Token(h);
            // Unknown or missing tokens are ignored, so logging out always answers 200.
            if (token != null) _sitzungen.TryRemove(token, out _);
            return Microsoft.AspNetCore.Http.Results.Ok();
        });
        app.MapPost("/api/rpc", (Delegate)AufrufAsync);

        // If startup fails, the half-built app is disposed and the exception rethrown. _app stays
        // null, so a later StartenAsync can try again.
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
        _app = app;
    }

    public async Task StoppenAsync()
    {
        if (_app == null) return;
        var app = _app;
        // _app is cleared before awaiting, so a concurrent or repeated stop returns early instead
        // of stopping twice. Clearing the sessions invalidates every issued token.
        _app = null;
        _sitzungen.Clear();
        await app.StopAsync();
        await app.DisposeAsync();
    }

    public async ValueTask DisposeAsync() => await StoppenAsync();

    private static string? Token(HttpContext h)
    {
        var kopf = h.Request.Headers.Authorization.ToString();
        // Requires the exact, case-sensitive "Bearer " prefix plus at least one character. A
        // header of just "Bearer " yields null.
        return kopf.Length > 7 && kopf.StartsWith("Bearer ", StringComparison.Ordinal) ? kopf[7..] : null;
    }

    private void Aufraeumen()
    {
        foreach (var (token, sitzung) in _sitzungen)
            if (DateTime.Now - sitzung.LetzteAktivitaet > Ablauf) _sitzungen.TryRemove(token, out _);
    }

    private async Task<IResult> AnmeldenAsync(HttpContext h)
    {
        var adresse = h.Connection.RemoteIpAddress?.ToString() ?? "?";
        // Blocks only once ten failures are recorded and the block time lies ahead. Because each
        // failure pushes the block time five minutes past the latest attempt, a counter at ten or
        // more re-blocks on the next failure after the wait.
        if (_fehlversuche.TryGetValue(adresse, out var vormals) && vormals.Anzahl >= 10 && vormals.Bis > DateTime.Now)
            return Microsoft.AspNetCore.Http.Results.Json(new Antwort(false, null, "Berechtigung",
                "Zu viele Fehlversuche – bitte einige Minuten warten."), Rpc.Json, statusCode: 429);
        var anfrage = await h.Request.ReadFromJsonAsync<Anmeldeanfrage>(Rpc.Json);
        if (anfrage == null) return Microsoft.AspNetCore.Http.Results.BadRequest();
        if (anfrage.Protokollversion != Rpc.Protokollversion)
            return Microsoft.AspNetCore.Http.Results.Json(new Antwort(false, null, "Allgemein",
                $"Die Programmversionen sind nicht kompatibel (Hauptinstanz {Rpc.Programmversion}, dieser " +
                $"Arbeitsplatz {anfrage.Programmversion}). Bitte auf allen Rechnern dieselbe Version installieren."),
                Rpc.Json, statusCode: 409);
        IDatenzugriff? zugriff;
        try
        {
            zugriff = await Arbeitsbereich.AnmeldenAsync(_fabrik, anfrage.Benutzer, anfrage.Passwort);
        }
        catch (Exception ex)
        {
            // Errors while checking credentials are reported as 500 with the categorized error,
            // not counted as failed attempts.
            return Microsoft.AspNetCore.Http.Results.Json(Fehlerantwort(ex), Rpc.Json, statusCode: 500);
        }
        if (zugriff == null)
        {
            _fehlversuche.AddOrUpdate(adresse, (1, DateTime.Now.AddMinutes(5)),
                (_, alt) => (alt.Anzahl + 1, DateTime.Now.AddMinutes(5)));
            // Die kurze Pause gegen das Durchprobieren von Passwörtern.
            await Task.Delay(800);
            return Microsoft.AspNetCore.Http.Results.Json(new Antwort(false, null, "Berechtigung",
                "Benutzername oder Passwort ist falsch."), Rpc.Json, statusCode: 401);
        }
        _fehlversuche.TryRemove(adresse, out _);
        Aufraeumen();
        // The client name identifies the workstation for seat counting. It falls back to the IP
        // address when the client sends none.
        var client = string.IsNullOrWhiteSpace(anfrage.Client) ? adresse : anfrage.Client.Trim();
        var arbeitsplaetze = (await zugriff.LizenzstandAsync()).Arbeitsplaetze;
        // Die Hauptinstanz selbst ist ein Arbeitsplatz – sie gehört zur Lizenz wie jeder weitere.
        var belegt = _sitzungen.Values.Select(s => s.Client)
            .Where(c => !string.Equals(c, client, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() + 1;
        if (belegt >= arbeitsplaetze)
            return Microsoft.AspNetCore.Http.Results.Json(new Antwort(false, null, "Berechtigung",
                $"Alle {arbeitsplaetze} lizenzierten Arbeitsplätze sind belegt (einschließlich der Hauptinstanz). " +
                "Bitte an einem anderen Arbeitsplatz abmelden oder weitere Arbeitsplätze zur Lizenz hinzubuchen."),
                Rpc.Json, statusCode: 403);
        // 32 random bytes from the cryptographic generator, Base64-encoded to a 44-character
        // token.
        var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _sitzungen[token] = new Sitzung(zugriff, client, adresse);
        var b = zugriff.Benutzer;
        // A fresh Benutzer carrying only the listed properties is sent back, not the session's own
        // object.
        var benutzer = new Benutzer
        {
            Id = b.Id, Anmeldename = b.Anmeldename, Anzeigename = b.Anzeigename, Email = b.Email, Rolle = b.Rolle,
            Aktiv = b.Aktiv, LetzteAnmeldung = b.LetzteAnmeldung, Version = b.Version, PasswortAendern = b.PasswortAendern
        };
        return Microsoft.AspNetCore.Http.Results.Json(new Anmeldeantwort(token, benutzer, _name), Rpc.Json);
    }

    private async Task<IResult> AufrufAsync(HttpContext h)
    {
        var token = Token(h);
        // Expiry is checked here as well, because Aufraeumen runs only on login and when sessions
        // are listed. The twelve-hour limit slides with each accepted call.
        if (token == null || !_sitzungen.TryGetValue(token, out var sitzung) || DateTime.Now - sitzung.LetzteAktivitaet > Ablauf)
            return Microsoft.AspNetCore.Http.Results.Json(new Antwort(false, null, "Sitzung",
                "Die Sitzung ist abgelaufen. Bitte neu anmelden."), Rpc.Json, statusCode: 401);
        // Activity is refreshed before the body is read, so even a call with an invalid body keeps
        // the session alive.
        sitzung.LetzteAktivitaet = DateTime.Now;
        // Aufrufe is a field rather than a property so it can be passed by ref. Interlocked keeps
        // the count correct when one session sends parallel calls.
        Interlocked.Increment(ref sitzung.Aufrufe);
        var aufruf = await h.Request.ReadFromJsonAsync<Aufruf>(Rpc.Json, h.RequestAborted);
        if (aufruf == null) return Microsoft.AspNetCore.Http.Results.BadRequest();
        return Microsoft.AspNetCore.Http.Results.Json(await AusfuehrenAsync(sitzung.Zugriff, aufruf, h.RequestAborted), Rpc.Json);
    }

    /// <summary>Führt einen Aufruf gegen den Datenzugriff aus – auch der Loopback-Zugriff der Datenverwaltung der
    /// Hauptinstanz läuft auf diesem Weg, damit GDPdU, Änderungsprotokoll und Nummernkreise denselben Wegen
    /// folgen wie beim Aufruf durch einen Arbeitsplatz.</summary>
    public static async Task<Antwort> AusfuehrenAsync(IDatenzugriff zugriff, Aufruf a, CancellationToken ct)
    {
        try
        {
            // Only methods registered in Rpc.Methoden can be invoked. Any other name yields an
            // error answer instead of an exception.
            if (!Rpc.Methoden.TryGetValue(a.Methode, out var methode))
                return new Antwort(false, null, "Allgemein", $"Unbekannte Funktion {a.Methode}.");
            if (methode.IsGenericMethodDefinition)
            {
                // Generic methods are closed only over entity types found in Rpc.Entitaetstypen
                // under the name given in a.Typ.
                if (a.Typ == null || !Rpc.Entitaetstypen.TryGetValue(a.Typ, out var t))
                    return new Antwort(false, null, "Allgemein", $"Unzulässiger Datentyp {a.Typ}.");
                methode = methode.MakeGenericMethod(t);
            }
            var parameter = methode.GetParameters();
            var argumente = new object?[parameter.Length];
            var i = 0;
            // CancellationToken parameters are filled from ct and consume no argument. All other
            // parameters take the JSON arguments in order. Example: for (string, int,
            // CancellationToken) with arguments ["\"x\"", "5"], i goes from 0 to 2 and the third
            // slot receives ct.
            for (var p = 0; p < parameter.Length; p++)
            {
                if (parameter[p].ParameterType == typeof(CancellationToken)) argumente[p] = ct;
                else
                {
                    if (i >= a.Argumente.Length) return new Antwort(false, null, "Allgemein", "Zu wenige Argumente.");
                    argumente[p] = System.Text.Json.JsonSerializer.Deserialize(a.Argumente[i++], parameter[p].ParameterType, Rpc.Json);
                }
            }
            Task task;
            try
            {
                // The invoked method is expected to return a Task. Exceptions thrown before the
                // task exists arrive wrapped by reflection.
                task = (Task)methode.Invoke(zugriff, argumente)!;
            }
            catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Unwrapping lets Fehlerantwort see the real exception type and map it to its
                // category.
                throw tie.InnerException;
            }
            await task;
            var ergebnistyp = Rpc.Ergebnistyp(methode);
            if (ergebnistyp == null) return new Antwort(true, null);
            // For a Task<T>, the value is read through the Result property, which is safe here
            // because the task has already been awaited. It is serialized with the result type
            // that Rpc declares for the method.
            var wert = task.GetType().GetProperty("Result")!.GetValue(task);
            return new Antwort(true, System.Text.Json.JsonSerializer.SerializeToElement(wert, ergebnistyp, Rpc.Json));
        }
        catch (Exception ex)
        {
            return Fehlerantwort(ex);
        }
    }

    /// <summary>
    /// Maps known exception types to the category strings the answer carries. Input errors include
    /// their field errors and failed checks include their messages. All other exceptions become
    /// "Allgemein" with just their message.
    /// </summary>
    public static Antwort Fehlerantwort(Exception ex) => ex switch
    {
        EingabeFehlerException e => new Antwort(false, null, "Eingabe", e.Message, e.Fehler.ToList()),
        PruefungFehlgeschlagenException e => new Antwort(false, null, "Pruefung", e.Message, null, e.Meldungen.ToList()),
        KeineBerechtigungException e => new Antwort(false, null, "Berechtigung", e.Message),
        _ => new Antwort(false, null, "Allgemein", ex.Message),
    };

    private static readonly TimeSpan Ablauf = TimeSpan.FromHours(12);

    private sealed class Sitzung
    {
        public Sitzung(IDatenzugriff zugriff, string client, string adresse)
        {
            Zugriff = zugriff;
            Client = client;
            Adresse = adresse;
            // Login time and last activity start at the same instant, so a new session's expiry is
            // measured from its login.
            Angemeldet = LetzteAktivitaet = DateTime.Now;
        }
        public IDatenzugriff Zugriff { get; }
        public string Client { get; }
        public string Adresse { get; }
        public DateTime Angemeldet { get; }
        public DateTime LetzteAktivitaet { get; set; }
        public int Aufrufe;
    }
}
