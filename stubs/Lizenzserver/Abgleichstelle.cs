// Stand-in for the maker's licence server, which the online licence check of ERechnung.Anwendung (Onlinelizenz.2.cs,
// HttpLizenzserver) reaches under OBVOLIN_LIZENZSERVER. It always refuses: every check is answered
// "gesperrt", and the answer carries no signature, since the stand-in holds no key of the maker.
using System.Text;
using System.Text.Json;
using ERechnung.Core.Lizenzierung;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Lizenzserver;

/// <summary>Der Endpunkt <c>api/v1/abgleich</c>, der jeden Abgleich ablehnt.</summary>
public static class Abgleichstelle
{
    /// <summary>Die Meldung der Ablehnung.</summary>
    private const string Ablehnung = "Lizenzserver-Attrappe: Der Abgleich wird abgelehnt.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Der Dienst unter <paramref name="adresse"/> (z. B. http://127.0.0.1:0 für einen freien Port).</summary>
    public static WebApplication Erstellen(string adresse)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(adresse);
        var app = builder.Build();
        app.MapPost("/api/v1/abgleich", async (HttpRequest anfrage) =>
        {
            using var leser = new StreamReader(anfrage.Body, Encoding.UTF8);
            if (Abgleich.AnfrageLesen(await leser.ReadToEndAsync()) is not { } a)
                return Results.BadRequest();
            // In der Form einer signierten Antwortzeile (JSON in Base64, ein Punkt, die Signatur) – ohne Signatur.
            var antwort = new Abgleichantwort(a.Installation, a.Nonce, Abgleichstatus.Gesperrt, DateTime.UtcNow,
                default, a.Lizenznummer, null, Ablehnung);
            return Results.Text(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(antwort, Json)) + ".");
        });
        return app;
    }
}
