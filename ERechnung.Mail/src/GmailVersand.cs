/*
 * Sends a finished mail through Gmail's upload endpoint as raw RFC 5322 data instead of over SMTP.
 * SendenAsync first checks the recipients and the total attachment size. It then builds the
 * message with Erstelle, which fills in the Google account as sender when no sender address is set
 * and hands off to SmtpMailVersand.Erstelle. Next it fetches an access token through the injected
 * delegate, serialises the message into memory and posts it with a Bearer header. Success returns
 * the built message's Message-ID; network errors and rejected status codes become a
 * VersandFehlerException with a user-facing German text.
 */
using System.Net;
using System.Net.Http.Headers;
using MimeKit;
using MimeKit.Utils;

namespace ERechnung.Mail;

/// <summary>
/// Lässt die Mail über die Gmail-Programmierschnittstelle senden statt über SMTP.
/// </summary>
/// <remarks>
/// Die fertig aufgebaute Mail wird mit dem Zugriffstoken der Google-Anmeldung an
/// <c>users.messages.send</c> gegeben. Ist keine Absenderadresse eingetragen, wird die Adresse des
/// angemeldeten Google-Kontos genommen (AbsenderAdresse → GoogleKonto).
/// </remarks>
public sealed class GmailVersand : IMailVersand
{
    /// <summary>Die Einspeiseadresse von Gmail.</summary>
    /// <remarks>
    /// Mit „uploadType=media“ wird die vollständige Mail (RFC 5322) als Rohdaten hochgeladen.
    /// </remarks>
    public const string Adresse =
        "https://gmail.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=media";

    /// <summary>Obergrenze für die Anhänge zusammen (25 MB).</summary>
    public const int MaxAnhangBytes = 25 * 1024 * 1024;

    /// <summary>
    /// Receives the account and cancellation token and returns the access token for the Bearer
    /// header; it is called once per send, after the checks and the message build.
    /// </summary>
    private readonly Func<MailKonto, CancellationToken, Task<string>> _token;
    /// <summary>
    /// When set, each send wraps this handler in a new HttpClient without disposing it, so the
    /// caller keeps ownership and can reuse it across sends.
    /// </summary>
    private readonly HttpMessageHandler? _handler;

    public GmailVersand(
        Func<MailKonto, CancellationToken, Task<string>> token,
        HttpMessageHandler? handler = null)
    {
        _token = token;
        _handler = handler;
    }

    public async Task<string> SendenAsync(
        MailKonto konto, Nachricht n,
        Action<string>? hinweis = null, CancellationToken ct = default)
    {
        // The three lists are counted together, so a mail with only one Bcc address still passes.
        if (n.An.Count + n.Cc.Count + n.Bcc.Count == 0)
            throw new VersandFehlerException("Es ist kein Empfänger angegeben.");

        // Summing as long avoids int overflow with many large files; the limit is 26,214,400 bytes
        // of raw content, so encoding overhead can still push the upload past Google's limit and
        // end in the 413 branch.
        if (n.Anhaenge.Sum(a => (long)a.Inhalt.Length) > MaxAnhangBytes)
            throw new VersandFehlerException(
                "Die Anhänge sind zusammen größer als 25 MB – das lässt Gmail nicht zu. " +
                "Bitte Anhänge verkleinern.");

        var mime = Erstelle(konto, n);
        // The token is requested only after the local checks and the build, so an invalid mail
        // never triggers a token request.
        var zugriff = await _token(konto, ct);

        using var puffer = new MemoryStream();
        await mime.WriteToAsync(puffer, ct);

        // The five-minute timeout applies only to the self-created client; with an injected
        // handler the HttpClient default timeout applies.
        using var http = _handler is { }
            ? new HttpClient(_handler, disposeHandler: false)
            : new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        using var anfrage = new HttpRequestMessage(HttpMethod.Post, Adresse)
        {
            Content = new ByteArrayContent(puffer.ToArray())
        };
        anfrage.Content.Headers.ContentType = new MediaTypeHeaderValue("message/rfc822");
        anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", zugriff);

        HttpResponseMessage antwort;
        try
        {
            // Only HttpRequestException is translated; cancellation and timeouts surface as
            // TaskCanceledException and propagate unchanged.
            antwort = await http.SendAsync(anfrage, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new VersandFehlerException(
                "Google ist nicht erreichbar. Bitte Internetverbindung prüfen.", ex);
        }

        using (antwort)
        {
            // Returns the Message-ID from the locally built message, or an empty string if it has
            // none; Gmail's response body is not read on success.
            if (antwort.IsSuccessStatusCode)
                return mime.MessageId ?? "";

            var inhalt = await antwort.Content.ReadAsStringAsync(ct);
            // For unmapped codes the body is cut to 300 characters, e.g. a 500-character error
            // body yields its first 300 characters plus " …".
            var grund = antwort.StatusCode switch
            {
                HttpStatusCode.Unauthorized =>
                    "Die Google-Anmeldung ist abgelaufen. Bitte unter „E-Mail“ erneut „Mit Google " +
                    "anmelden“.",
                HttpStatusCode.Forbidden =>
                    "Das Google-Konto darf über OBVOLIN-Kontor keine Mails senden (Berechtigung nicht " +
                    "erteilt oder vom Workspace-Administrator gesperrt). Bitte erneut anmelden.",
                HttpStatusCode.RequestEntityTooLarge =>
                    "Die Mail ist für den Versand über Gmail zu groß (Anhänge verkleinern).",
                HttpStatusCode.TooManyRequests =>
                    "Google begrenzt gerade die Anzahl der Mails. Bitte später erneut senden.",
                _ => "Google hat den Versand abgelehnt (" + (int)antwort.StatusCode + "): " +
                     (inhalt.Length <= 300 ? inhalt : inhalt[..300] + " …")
            };

            throw new VersandFehlerException(grund);
        }
    }

    /// <summary>Baut die Mail wie beim SMTP-Versand; ohne Absenderadresse gilt die Google-Adresse.</summary>
    public static MimeMessage Erstelle(MailKonto konto, Nachricht n)
    {
        // Fehlt die Absenderadresse, wird das angemeldete Google-Konto als Absender eingesetzt.
        var adresse = string.IsNullOrWhiteSpace(konto.AbsenderAdresse)
            ? konto.GoogleKonto ?? ""
            : konto.AbsenderAdresse;

        // The with-copy leaves the caller's account unchanged; if both addresses are empty, an
        // empty sender address is passed on.
        return SmtpMailVersand.Erstelle(konto with { AbsenderAdresse = adresse }, n);
    }
}
