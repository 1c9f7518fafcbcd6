/*
 * Builds a MIME message from an account and a Nachricht, sends it over SMTP with MailKit, and can
 * then store a copy in the IMAP sent folder. SendenAsync first checks the account and the
 * recipient count, builds the message with Erstelle, connects using the security mode chosen by
 * Optionen, and authenticates only when a user name is set. Every failure except cancellation is
 * turned into a VersandFehlerException by Uebersetze. An IMAP failure after a successful send does
 * not throw; it is reported through the hinweis callback. The generated Message-ID is returned.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace ERechnung.Mail;

/// <summary>
/// Versendet E-Mails über einen SMTP-Server (MailKit).
/// </summary>
public sealed class SmtpMailVersand : IMailVersand
{
    /// <summary>Zeitlimit für Verbindung und SMTP-Befehle.</summary>
    public TimeSpan Zeitlimit { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Baut die Mail: Absender/Empfänger, Betreff, Text, Antwortadresse und Anhänge.
    /// Erstellungsdatum wird auf jetzt gesetzt; die Message-ID wird neu erzeugt.
    /// </summary>
    public static MimeMessage Erstelle(MailKonto konto, Nachricht n)
    {
        // MailboxAddress.Parse throws on reply-to or recipient text it cannot parse.
        var m = new MimeMessage();
        m.From.Add(new MailboxAddress(konto.AbsenderName, konto.AbsenderAdresse));
        if (!string.IsNullOrWhiteSpace(konto.Antwortadresse))
            m.ReplyTo.Add(MailboxAddress.Parse(konto.Antwortadresse));
        foreach (var t in n.An) m.To.Add(MailboxAddress.Parse(t));
        foreach (var c in n.Cc) m.Cc.Add(MailboxAddress.Parse(c));
        foreach (var b in n.Bcc) m.Bcc.Add(MailboxAddress.Parse(b));
        if (!string.IsNullOrWhiteSpace(konto.BccKopie) &&
            !m.Bcc.Mailboxes.Any(x => x.Address.Equals(konto.BccKopie, StringComparison.OrdinalIgnoreCase)))
            m.Bcc.Add(MailboxAddress.Parse(konto.BccKopie));
        m.Subject = n.Betreff;
        m.Date = DateTimeOffset.Now;
        m.MessageId = MimeUtils.GenerateMessageId(konto.AbsenderAdresse.Split('@').LastOrDefault() ?? "localhost");

        // The body is plain text only; each attachment gets its name, content and parsed MIME
        // type, and ContentType.Parse throws on an invalid type string.
        var teile = new BodyBuilder { TextBody = n.Text };
        foreach (var a in n.Anhaenge)
            teile.Attachments.Add(a.Dateiname, a.Inhalt, ContentType.Parse(a.MimeTyp));
        m.Body = teile.ToMessageBody();
        return m;
    }

    public async Task<string> SendenAsync(MailKonto konto, Nachricht nachricht,
        Action<string>? hinweis = null, CancellationToken ct = default)
    {
        // Pruefe returns the missing account settings; all of them are reported together, one per
        // line.
        var fehlt = konto.Pruefe();
        if (fehlt.Count > 0)
            throw new VersandFehlerException("Das E-Mail-Konto ist unvollständig eingerichtet:\n" + string.Join("\n", fehlt));
        // Recipients in To, Cc and Bcc all count, so a mail with only Bcc recipients is allowed.
        if (nachricht.An.Count + nachricht.Cc.Count + nachricht.Bcc.Count == 0)
            throw new VersandFehlerException("Es ist kein Empfänger angegeben.");

        var m = Erstelle(konto, nachricht);
        // MailKit expects milliseconds; the default of 60 seconds becomes 60000.
        using var smtp = new SmtpClient { Timeout = (int)Zeitlimit.TotalMilliseconds };
        try
        {
            await smtp.ConnectAsync(konto.Server, konto.Port, Optionen(konto.Verschluesselung, konto.Port), ct);
            // Without a user name the server is used without authentication, and a null password
            // is sent as an empty string.
            if (!string.IsNullOrWhiteSpace(konto.Benutzer))
                await smtp.AuthenticateAsync(konto.Benutzer, konto.Passwort ?? "", ct);
            await smtp.SendAsync(m, ct);
            await smtp.DisconnectAsync(true, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw Uebersetze(ex, konto);
        }

        // The copy is only stored when storing is enabled and an IMAP server is set; the mail has
        // already gone out at this point.
        if (konto.ImapAblegen && !string.IsNullOrWhiteSpace(konto.ImapServer))
        {
            try { await ImapAblegenAsync(konto, m, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The IMAP error is translated only to reuse its readable message, and the send
                // still counts as successful.
                hinweis?.Invoke("Die Mail wurde versendet, konnte aber nicht im Ordner „Gesendet“ abgelegt werden: "
                    + Uebersetze(ex, konto).Message);
            }
        }
        // Erstelle always sets a Message-ID, so the empty-string fallback only covers a null
        // value.
        return m.MessageId ?? "";
    }

    /// <summary>
    /// Sends to one recipient without attachments; the body records the send time, the server with
    /// port and encryption, and the sender.
    /// </summary>
    public Task<string> TestmailAsync(MailKonto konto, string an, CancellationToken ct = default)
        => SendenAsync(konto, new Nachricht(new[] { an }, Array.Empty<string>(), Array.Empty<string>(),
            "OBVOLIN-Kontor – Testmail",
            $"Diese Testmail wurde am {DateTime.Now:dd.MM.yyyy} um {DateTime.Now:HH:mm} Uhr von OBVOLIN-Kontor gesendet.\n\n"
            + $"Server: {konto.Server}:{konto.Port} ({konto.Verschluesselung})\nAbsender: {konto.AbsenderName} <{konto.AbsenderAdresse}>",
            Array.Empty<Anhang>()), ct: ct);

    /// <summary>
    /// An explicit choice maps directly. Any other value is decided by the port: 465 uses TLS from
    /// the start, and otherwise STARTTLS is used when the server offers it, for example on 587.
    /// </summary>
    private static SecureSocketOptions Optionen(Verschluesselung v, int port) => v switch
    {
        Verschluesselung.SslTls => SecureSocketOptions.SslOnConnect,
        Verschluesselung.StartTls => SecureSocketOptions.StartTls,
        Verschluesselung.Keine => SecureSocketOptions.None,
        _ => port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable
    };

    /// <summary>Legt die gesendete Mail im IMAP-Ordner „Gesendet" ab (ohne Bcc-Kopien).</summary>
    private static async Task ImapAblegenAsync(MailKonto konto, MimeMessage m, CancellationToken ct)
    {
        using var imap = new ImapClient();
        // Port 993 uses TLS from the start; any other port upgrades with STARTTLS when the server
        // offers it.
        await imap.ConnectAsync(konto.ImapServer, konto.ImapPort,
            konto.ImapPort == 993 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, ct);
        // Reuses the SMTP user name and password for IMAP.
        if (!string.IsNullOrWhiteSpace(konto.Benutzer))
            await imap.AuthenticateAsync(konto.Benutzer, konto.Passwort ?? "", ct);
        IMailFolder? gesendet = null;
        // With SPECIAL-USE or XLIST the server names its sent folder itself; otherwise the search
        // falls back to folder names.
        if ((imap.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
            gesendet = imap.GetFolder(SpecialFolder.Sent);
        // Only the direct subfolders of the first personal namespace are searched, in server
        // order, for the listed names; if none matches it throws, and SendenAsync reports that as
        // a warning.
        gesendet ??= (await imap.GetFolder(imap.PersonalNamespaces[0]).GetSubfoldersAsync(cancellationToken: ct))
            .FirstOrDefault(o => o.Name is "Sent" or "Gesendet" or "Gesendete Elemente" or "Sent Items" or "Sent Messages")
            ?? throw new InvalidOperationException("Ordner „Gesendet“ nicht gefunden.");
        // Clearing changes the message object itself, which is only harmless because the SMTP send
        // has already finished.
        m.Bcc.Clear();   // Bcc gehört nicht in die archivierte Kopie
        // The copy is stored as already read.
        await gesendet.AppendAsync(m, MessageFlags.Seen, ct);
        await imap.DisconnectAsync(true, ct);
    }

    /// <summary>Übersetzt technische Ausnahmen von MailKit und System.Net in verständliche Meldungen.</summary>
    private static VersandFehlerException Uebersetze(Exception ex, MailKonto k)
    {
        // An exception that is already a VersandFehlerException is returned as it is, so its
        // message is not wrapped twice.
        if (ex is VersandFehlerException v) return v;
        // Cases are tested from top to bottom. MailKit's AuthenticationException and the TLS
        // AuthenticationException are different types. The two specific SMTP error codes must come
        // before the general SmtpCommandException case, and anything not matched gets the generic
        // message with the original text.
        return ex switch
        {
            System.Net.Sockets.SocketException
                => new VersandFehlerException($"Der Mailserver {k.Server}:{k.Port} ist nicht erreichbar. " +
                    "Bitte Servername, Port und Internetverbindung prüfen.", ex),
            SslHandshakeException
                => new VersandFehlerException("Die verschlüsselte Verbindung zum Mailserver ist fehlgeschlagen " +
                    "(Zertifikat oder Verschlüsselungsart prüfen, z. B. SSL/TLS für Port 465, STARTTLS für Port 587).", ex),
            AuthenticationException
                => new VersandFehlerException("Die Anmeldung am Mailserver ist fehlgeschlagen. Bitte Benutzername und Passwort prüfen."
                    + Anbietervorlage.AnmeldeHinweis(k.Server), ex),
            System.Security.Authentication.AuthenticationException
                => new VersandFehlerException("Die verschlüsselte Verbindung zum Mailserver ist fehlgeschlagen (TLS).", ex),
            SmtpCommandException s when s.ErrorCode == SmtpErrorCode.RecipientNotAccepted
                => new VersandFehlerException($"Der Mailserver hat den Empfänger {s.Mailbox?.Address} abgelehnt: {s.Message}", ex),
            SmtpCommandException s when s.ErrorCode == SmtpErrorCode.SenderNotAccepted
                => new VersandFehlerException($"Der Mailserver hat die Absenderadresse abgelehnt: {s.Message}", ex),
            SmtpCommandException s
                => new VersandFehlerException($"Der Mailserver hat den Versand abgelehnt ({(int)s.StatusCode}): {s.Message}", ex),
            SmtpProtocolException
                => new VersandFehlerException("Fehler in der Kommunikation mit dem Mailserver: " + ex.Message, ex),
            TimeoutException or IOException
                => new VersandFehlerException("Zeitüberschreitung bzw. Verbindungsabbruch beim Mailserver " + k.Server +
                    ". Bitte später erneut versuchen.", ex),
            _ => new VersandFehlerException("Die E-Mail konnte nicht gesendet werden: " + ex.Message, ex)
        };
    }
}
