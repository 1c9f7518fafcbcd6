/*
 * Sends a message as the signed-in user through Microsoft Graph's sendMail endpoint over HTTPS.
 * SendenAsync first checks the recipients and the total attachment size. It then gets an access
 * token from the injected delegate and posts the JSON built by Json with a Bearer header. Failure
 * status codes become German VersandFehlerException messages. Json adds the account's Bcc copy
 * address and an optional reply-to, and embeds attachments as Base64.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ERechnung.Mail;

/// <summary>
/// Schickt die E-Mail über Microsoft Graph (<c>POST https://graph.microsoft.com/v1.0/me/sendMail</c>)
/// – für Postfächer bei Microsoft (Outlook.com, Hotmail, Live) und beliebige Microsoft-365-Konten.
/// Der Versand läuft über HTTPS statt SMTP.
/// </summary>
public sealed class GraphMailVersand : IMailVersand
{
    /// <summary>Versendet als der angemeldete Benutzer.</summary>
    public const string Adresse = "https://graph.microsoft.com/v1.0/me/sendMail";

    /// <summary>Graph legt alle Anhänge einer Mail in einen 4-MB-Request; als Rest-Puffer bleiben hier 3 MB
    /// (durch Base64 werden es ~4 Mio. Zeichen).</summary>
    public const int MaxAnhangBytes = 3 * 1024 * 1024;

    /// <summary>Liefert ein gültiges Access-Token zu einem Konto (aus dem Cache oder per Anmeldung).</summary>
    private readonly Func<MailKonto, CancellationToken, Task<string>> _token;
    /// <summary>
    /// Optional handler for the HTTP pipeline; when it is null, each send creates a plain
    /// HttpClient.
    /// </summary>
    private readonly HttpMessageHandler? _handler;

    public GraphMailVersand(Func<MailKonto, CancellationToken, Task<string>> token, HttpMessageHandler? handler = null)
    {
        _token = token;
        _handler = handler;
    }

    public async Task<string> SendenAsync(MailKonto konto, Nachricht n, Action<string>? hinweis = null, CancellationToken ct = default)
    {
        if (n.An.Count + n.Cc.Count + n.Bcc.Count == 0)
            throw new VersandFehlerException("Es ist kein Empfänger angegeben.");
        // Summing as long keeps many large attachments from overflowing int. The limit applies to
        // raw bytes, so 3,145,729 bytes is rejected before any token is requested.
        if (n.Anhaenge.Sum(a => (long)a.Inhalt.Length) > MaxAnhangBytes)
            throw new VersandFehlerException(
                "Die Anhänge sind zusammen größer als 3 MB – das ist beim Versand über Microsoft nicht möglich. Bitte Anhänge verkleinern.");

        // The token is fetched only after both checks, so an invalid message never triggers a
        // sign-in.
        string token = await _token(konto, ct);

        // Passing false for disposeHandler keeps an injected handler alive after the per-call
        // client is disposed, so it can be reused.
        using var http = _handler == null ? new HttpClient() : new HttpClient(_handler, false);
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, Adresse)
        {
            Content = new StringContent(Json(konto, n), Encoding.UTF8, "application/json"),
        };
        anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage antwort;
        // Only HttpRequestException is translated; cancellation and other exceptions pass through
        // unchanged.
        try { antwort = await http.SendAsync(anfrage, ct); }
        catch (HttpRequestException e)
        {
            throw new VersandFehlerException("Microsoft ist nicht erreichbar. Bitte Internetverbindung prüfen.", e);
        }
        using (antwort)
        {
            // Graph antwortet bei Erfolg mit 202 ohne Inhalt.
            if (antwort.IsSuccessStatusCode) return "";

            // The response body is read only on failure, where the default case quotes it.
            string inhalt = await antwort.Content.ReadAsStringAsync(ct);
            string meldung = antwort.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized =>
                    "Die Microsoft-Anmeldung ist abgelaufen. Bitte unter „E-Mail“ erneut „Mit Microsoft anmelden“.",
                System.Net.HttpStatusCode.Forbidden =>
                    "Das Microsoft-Konto darf keine Mails senden (Berechtigung „Mail.Send“ fehlt oder Postfach ohne Exchange-Lizenz).",
                System.Net.HttpStatusCode.RequestEntityTooLarge =>
                    "Die Mail ist für den Versand über Microsoft zu groß (Anhänge verkleinern).",
                System.Net.HttpStatusCode.TooManyRequests =>
                    "Microsoft begrenzt gerade die Anzahl der Mails. Bitte in einigen Minuten erneut senden.",
                _ => $"Microsoft hat den Versand abgelehnt ({(int)antwort.StatusCode}): {Kurz(inhalt)}",
            };
            throw new VersandFehlerException(meldung);
        }
    }

    /// <summary>
    /// Caps the quoted error body at 300 characters, so a 500-character body becomes its first 300
    /// characters plus " …".
    /// </summary>
    private static string Kurz(string s) => s.Length <= 300 ? s : s[..300] + " …";

    /// <summary>Der JSON-Inhalt der Anfrage – die Anhänge werden Base64 eingelegt.</summary>
    public static string Json(MailKonto konto, Nachricht n)
    {
        var bcc = n.Bcc.ToList();
        if (!string.IsNullOrWhiteSpace(konto.BccKopie) && !bcc.Contains(konto.BccKopie, StringComparer.OrdinalIgnoreCase))
            bcc.Add(konto.BccKopie!);

        // Wraps each address as {"emailAddress":{"address":…}}, the recipient shape used for to,
        // cc, bcc and replyTo.
        object[] Empfaenger(IEnumerable<string> liste) => liste
            .Select(a => (object)new { emailAddress = new { address = a } })
            .ToArray();

        var bausatz = new Dictionary<string, object?>
        {
            ["subject"] = n.Betreff,
            ["body"] = new { contentType = "Text", content = n.Text },
            ["toRecipients"] = Empfaenger(n.An),
            ["ccRecipients"] = Empfaenger(n.Cc),
            ["bccRecipients"] = Empfaenger(bcc),
            ["attachments"] = n.Anhaenge.Select(a => new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = a.Dateiname,
                ["contentType"] = a.MimeTyp,
                ["contentBytes"] = Convert.ToBase64String(a.Inhalt),
            }).ToArray(),
        };
        // replyTo is set only when Antwortadresse has non-whitespace content; otherwise the key is
        // left out entirely.
        if (!string.IsNullOrWhiteSpace(konto.Antwortadresse))
            bausatz["replyTo"] = Empfaenger([konto.Antwortadresse!]);
        // saveToSentItems true asks Graph to keep a copy in the sender's Sent Items.
        return JsonSerializer.Serialize(new { message = bausatz, saveToSentItems = true });
    }
}
