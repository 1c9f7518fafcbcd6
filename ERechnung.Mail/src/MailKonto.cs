/*
 * Immutable send settings whose init-only properties are changed only through with-copies. Pruefe
 * returns German problem messages, and an empty list means ready to send. The mail-program route
 * is not checked at all. The Microsoft and Google kinds check only the client ID and the optional
 * addresses, and every other kind is checked as SMTP.
 */
namespace ERechnung.Mail;

/// <summary>
/// Wie eine erzeugte Rechnungsdatei per E-Mail verschickt wird.
/// </summary>
public sealed record MailKonto
{
    public Versandweg Weg { get; init; }

    public string AbsenderName { get; init; } = "";
    public string AbsenderAdresse { get; init; } = "";

    /// <summary>Antwortadresse (Reply-To), falls sie von der Absenderadresse abweicht.</summary>
    public string? Antwortadresse { get; init; }

    // --- SMTP ---
    public string Server { get; init; } = "";
    /// <summary>
    /// Pruefe accepts values from 1 to 65535 for this port.
    /// </summary>
    public int Port { get; init; } = 587;
    public Verschluesselung Verschluesselung { get; init; }
    public string? Benutzer { get; init; }
    public string? Passwort { get; init; }

    /// <summary>Jede verschickte Mail als Durchschlag an sich selbst.</summary>
    public string? BccKopie { get; init; }

    /// <summary>Nach dem Versand in den „Gesendet“-Ordner des Postfachs kopieren.</summary>
    public bool ImapAblegen { get; init; }

    public string? ImapServer { get; init; }
    public int ImapPort { get; init; } = 993;

    // --- Graph und Postfach ---
    public Versandart Art { get; init; }

    public string? MicrosoftClientId { get; init; }

    public string? MicrosoftKonto { get; init; }

    // --- Gmail ---
    public string? GoogleClientId { get; init; }

    public string? GoogleClientSecret { get; init; }

    public string? GoogleKonto { get; init; }

    /// <summary>Was an dieser Einstellung noch nicht stimmt (leer: versandbereit).</summary>
    public IReadOnlyList<string> Pruefe()
    {
        var probleme = new List<string>();

        // This returns before Art is looked at, so no setting is checked for the mail-program
        // route.
        if (Weg == Versandweg.Mailprogramm) return probleme;

        // In this branch neither server nor sender address is checked; for Google, GmailVersand
        // falls back to GoogleKonto when the sender address is blank.
        if (Art is Versandart.Microsoft or Versandart.Google)
        {
            if (Art == Versandart.Microsoft && !MicrosoftAnmeldung.IstEingerichtet(MicrosoftClientId))
                probleme.Add("Für die Microsoft-Anmeldung fehlt die Anwendungs-ID (Client-ID).");
            if (Art == Versandart.Google && !GoogleAnmeldung.IstEingerichtet(GoogleClientId))
                probleme.Add("Für die Google-Anmeldung fehlt die Client-ID.");
            // Optional addresses are only validated when non-blank, so null, empty or whitespace
            // counts as not set.
            if (!string.IsNullOrWhiteSpace(Antwortadresse) && !Adressen.IstGueltig(Antwortadresse))
                probleme.Add("Die Antwortadresse ist ungültig.");
            if (!string.IsNullOrWhiteSpace(BccKopie) && !Adressen.IstGueltig(BccKopie))
                probleme.Add("Die BCC-Kopie-Adresse ist ungültig.");
            return probleme;
        }

        if (string.IsNullOrWhiteSpace(Server)) probleme.Add("SMTP-Server fehlt.");
        // For example 0 or 70000 is reported, while 25 or 465 passes.
        if (Port is < 1 or > 65535) probleme.Add("Der SMTP-Port ist ungültig.");
        // Unlike the optional addresses, this is checked even when blank, so an empty sender
        // address is reported as invalid.
        if (!Adressen.IstGueltig(AbsenderAdresse)) probleme.Add("Die Absenderadresse ist ungültig.");
        if (!string.IsNullOrWhiteSpace(Antwortadresse) && !Adressen.IstGueltig(Antwortadresse))
            probleme.Add("Die Antwortadresse ist ungültig.");
        if (!string.IsNullOrWhiteSpace(BccKopie) && !Adressen.IstGueltig(BccKopie))
            probleme.Add("Die BCC-Kopie-Adresse ist ungültig.");
        // Only the server's presence is checked; ImapPort is not validated.
        if (ImapAblegen && string.IsNullOrWhiteSpace(ImapServer))
            probleme.Add("Für die Ablage in „Gesendet“ ist ein IMAP-Server nötig.");

        return probleme;
    }
}
