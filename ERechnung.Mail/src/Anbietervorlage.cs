/*
 * Holds a fixed list of mail provider presets (SMTP host, port, encryption, IMAP host and port,
 * sign-in hint) and maps a typed SMTP server name to one of them. ZumServer looks for an exact
 * host match and, failing that, falls back to the kasserver.com preset. AnmeldeHinweis turns the
 * match into a hint paragraph, or an empty string when no preset fits.
 */
namespace ERechnung.Mail;

/// <summary>
/// Vorlage mit den Servereinstellungen bekannter E-Mail-Anbieter.
/// </summary>
public sealed record Anbietervorlage(
    string Name,
    string Server,
    int Port,
    Verschluesselung Verschluesselung,
    string? ImapServer,
    int ImapPort,
    string Hinweis)
{
    /// <summary>Alle bekannten Anbieter.</summary>
    public static IReadOnlyList<Anbietervorlage> Alle { get; } =
    [
        new Anbietervorlage("IONOS (1&1)", "smtp.ionos.de", 587, Verschluesselung.StartTls,
            "imap.ionos.de", 993, "Benutzername ist die vollständige E-Mail-Adresse, Passwort das Passwort des Postfachs."),
        new Anbietervorlage("STRATO", "smtp.strato.de", 465, Verschluesselung.SslTls,
            "imap.strato.de", 993, "Benutzername ist die vollständige E-Mail-Adresse."),
        new Anbietervorlage("ALL-INKL.COM", "", 465, Verschluesselung.SslTls,
            null, 993, "Den Servernamen (z. B. w0123456.kasserver.com) finden Sie im KAS unter E-Mail → Postfach. Benutzername ist der Postfachname oder die E-Mail-Adresse."),
        new Anbietervorlage("Telekom (T-Online)", "securesmtp.t-online.de", 465, Verschluesselung.SslTls,
            "secureimap.t-online.de", 993, "Es wird das E-Mail-Passwort benötigt (nicht das Login-Passwort) – einrichten im Telekom Kundencenter unter E-Mail-Einstellungen."),
        new Anbietervorlage("GMX", "mail.gmx.net", 587, Verschluesselung.StartTls,
            "imap.gmx.net", 993, "In den GMX-Einstellungen unter „POP3 & IMAP“ den Zugriff über externe Programme aktivieren."),
        new Anbietervorlage("WEB.DE", "smtp.web.de", 587, Verschluesselung.StartTls,
            "imap.web.de", 993, "In den WEB.DE-Einstellungen unter „POP3/IMAP Abruf“ den Zugriff über externe Programme aktivieren."),
        new Anbietervorlage("Gmail (Google)", "smtp.gmail.com", 587, Verschluesselung.StartTls,
            "imap.gmail.com", 993, "Google verlangt ein App-Passwort (Google-Konto → Sicherheit → Bestätigung in zwei Schritten → App-Passwörter). Einfacher: Versandart „Gmail / Google Workspace (Anmeldung über den Browser)“."),
        new Anbietervorlage("Posteo", "posteo.de", 587, Verschluesselung.StartTls,
            "posteo.de", 993, "Benutzername ist die E-Mail-Adresse."),
        new Anbietervorlage("mailbox.org", "smtp.mailbox.org", 465, Verschluesselung.SslTls,
            "imap.mailbox.org", 993, "Benutzername ist die E-Mail-Adresse."),
        new Anbietervorlage("freenet", "mx.freenet.de", 587, Verschluesselung.StartTls,
            "mx.freenet.de", 993, "In den freenet-Mail-Einstellungen den Zugriff über externe Programme (POP3/IMAP/SMTP) aktivieren."),
        new Anbietervorlage("iCloud (Apple)", "smtp.mail.me.com", 587, Verschluesselung.StartTls,
            "imap.mail.me.com", 993, "Apple verlangt ein app-spezifisches Passwort (appleid.apple.com → Anmeldung und Sicherheit)."),
        new Anbietervorlage("Microsoft 365 über SMTP", "smtp.office365.com", 587, Verschluesselung.StartTls,
            "outlook.office365.com", 993, "Microsoft hat die Anmeldung mit Passwort per SMTP weitgehend abgeschaltet. Empfohlen: Versandart „Microsoft 365 / Outlook.com (Anmeldung über den Browser)“."),
    ];

    /// <summary>
    /// Sucht eine Vorlage zum eingegebenen SMTP-Server.
    /// </summary>
    public static Anbietervorlage? ZumServer(string? server)
    {
        // Null, empty or whitespace-only input ends the lookup with null, so the trimmed value
        // used below is never empty.
        if (string.IsNullOrWhiteSpace(server))
        {
            return null;
        }

        // Only the trimmed input is compared, and case is ignored, so " SMTP.GMX.NET " matches the
        // GMX preset. Presets with an empty Server are skipped here, which keeps ALL-INKL.COM out
        // of exact matching. The first preset in list order wins.
        var v = Alle.FirstOrDefault(a => a.Server.Length > 0 && server.Trim()
            .Equals(a.Server, StringComparison.OrdinalIgnoreCase));
        // The fallback runs only when no exact match was found, and it checks the untrimmed input
        // for the substring anywhere, so "w0123456.kasserver.com" also qualifies.
        if (v is null && server.Contains("kasserver.com", StringComparison.OrdinalIgnoreCase))
        {
            // First throws if no name starts with "ALL-INKL"; the list has exactly one such entry,
            // "ALL-INKL.COM".
            v = Alle.First(a => a.Name.StartsWith("ALL-INKL"));
        }
        return v;
    }

    /// <summary>Erzeugt den Hinweistext zum Anbieter des eingegebenen Servers.</summary>
    public static string AnmeldeHinweis(string? server)
    {
        var v = ZumServer(server);
        // The two leading line breaks set the hint apart as its own paragraph when appended to
        // other text, and an unknown server yields "" so appending it changes nothing.
        return v is null ? "" : $"\n\nHinweis für {v.Name}: {v.Hinweis}";
    }
}
