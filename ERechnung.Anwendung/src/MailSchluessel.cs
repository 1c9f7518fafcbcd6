/*
 * Supplies the keys under which the mail settings are stored, all beginning with "Mail.". Template
 * keys are built per Belegart, so each document kind has its own subject and text entry. The
 * remaining keys are fixed strings for the sender, the server connection, the sign-in and the copy
 * in the Sent folder.
 */
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>
/// Die Schlüssel der Einstellungen für die Mailausgabe.
/// </summary>
public static class MailSchluessel
{
    /// <summary>Der Inhalt je Belegart.</summary>
    public static string VorlageBetreff(Belegart art) => $"Mail.Vorlage.{art}.Betreff";
    /// <summary>
    /// Like VorlageBetreff, this interpolates the enum member's name, so renaming a Belegart member
    /// changes its keys and values saved under the old name no longer match.
    /// </summary>
    public static string VorlageText(Belegart art) => $"Mail.Vorlage.{art}.Text";

    // Absender, der Versand selbst und die Ablage der Kopie im Ordner Gesendete.
    public const string AbsenderName = "Mail.AbsenderName";
    /// <summary>
    /// These strings are the stored keys themselves; changing one leaves values already saved under
    /// the old key unreachable.
    /// </summary>
    public const string AbsenderAdresse = "Mail.AbsenderAdresse";
    public const string Antwortadresse = "Mail.Antwortadresse";
    public const string Server = "Mail.Server";
    public const string Port = "Mail.Port";
    public const string Verschluesselung = "Mail.Verschluesselung";
    public const string Benutzer = "Mail.Benutzer";
    public const string Passwort = "Mail.Passwort";
    public const string BccKopie = "Mail.BccKopie";
    public const string ImapAblegen = "Mail.ImapAblegen";
    public const string ImapServer = "Mail.ImapServer";
    public const string ImapPort = "Mail.ImapPort";
    public const string Art = "Mail.Art";
    public const string MicrosoftClientId = "Mail.MicrosoftClientId";
    public const string MicrosoftKonto = "Mail.MicrosoftKonto";
    public const string GoogleClientId = "Mail.GoogleClientId";
    public const string GoogleClientSecret = "Mail.GoogleClientSecret";
    public const string GoogleKonto = "Mail.GoogleKonto";
    public const string Weg = "Mail.Weg";
}
