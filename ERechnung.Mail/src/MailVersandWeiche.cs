namespace ERechnung.Mail;

/// <summary>
/// Wählt den Weg je nach Anbieter:
/// <list type="bullet">
/// <item><description><b>Microsoft</b> – Microsoft Graph (OAuth);</description></item>
/// <item><description><b>Gmail</b> – die Gmail-Schnittstelle (OAuth);</description></item>
/// <item><description><b>Posteo, Strato, web.de, 1&amp;1, GMX, ...</b> – SMTP (Passwort).</description></item>
/// </list>
/// </summary>
public sealed class MailVersandWeiche : IMailVersand
{
    private readonly IMailVersand _smtp;
    private readonly IMailVersand _microsoft;
    private readonly IMailVersand _google;

    public MailVersandWeiche(IMailVersand? smtp = null, IMailVersand? microsoft = null, IMailVersand? google = null)
    {
        _smtp = smtp ?? new SmtpMailVersand();
        _microsoft = microsoft ?? new GraphMailVersand(
            (k, ct) => MicrosoftAnmeldung.TokenAsync(k.MicrosoftClientId ?? "", k.MicrosoftKonto, ct));
        _google = google ?? new GmailVersand(
            (k, ct) => GoogleAnmeldung.Standard.TokenAsync(k.GoogleClientId, k.GoogleClientSecret, ct));
    }

    public Task<string> SendenAsync(MailKonto konto, Nachricht nachricht, Action<string>? hinweis = null, CancellationToken ct = default) =>
        (konto.Art switch
        {
            Versandart.Microsoft => _microsoft,
            Versandart.Google => _google,
            _ => _smtp,
        }).SendenAsync(konto, nachricht, hinweis, ct);
}
