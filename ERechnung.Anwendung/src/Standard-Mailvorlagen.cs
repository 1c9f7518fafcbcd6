/*
 * Supplies the settings keys for mail delivery and the default subject and body per document type.
 * Fixed keys cover sender, server, encryption, IMAP and the OAuth accounts. Template keys are
 * built from the document type's name, so each type stores its own subject and body.
 * Standardvorlagen.Fuer returns the default texts, with {…} placeholders and optional [[…]]
 * segments.
 */
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>
/// Die Einstellungsschlüssel der Mail-Zustellung.
/// </summary>
public static class MailSchluessel
{
    /// <summary>
    /// These strings are the stored keys themselves, so changing one means values saved under the
    /// old string are no longer found.
    /// </summary>
    public const string AbsenderName = "Mail.AbsenderName";
    public const string AbsenderAdresse = "Mail.AbsenderAdresse";
    public const string Antwortadresse = "Mail.Antwortadresse";
    public const string Server = "Mail.Server";
    public const string Port = "Mail.Port";
    public const string Verschluesselung = "Mail.Verschluesselung";
    public const string Benutzer = "Mail.Benutzer";
    public const string Passwort = "Mail.Passwort";
    public const string BccKopie = "Mail.BccKopie";
    public const string KopieArt = "Mail.KopieArt";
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

    /// <summary>
    /// Jede Belegart braucht ihre eigene Vorlage: in einer Bestell­bestätigung
    /// stehen die Wörter „Zahlbetrag“ und „ZUGFeRD-PDF“ nicht.
    /// </summary>
    public static string VorlageBetreff(Belegart a) => $"Mail.Vorlage.{a}.Betreff";
    /// <summary>
    /// The key comes from the enum member's name, so Belegart.Angebot gives
    /// "Mail.Vorlage.Angebot.Text". Renaming a member moves its stored templates to a new key, and
    /// an undefined numeric value puts the number into the key.
    /// </summary>
    public static string VorlageText(Belegart a) => $"Mail.Vorlage.{a}.Text";
}

/// <summary>
/// Die Standardtexte je Belegart. <c>[[…]]</c> entfällt bei fehlendem Feld.
///
/// Für die Rechnung steht dort ausdrücklich das ZUGFeRD-PDF – der Kunde soll
/// wissen, dass die Rechnung eingelesen werden kann. Für das Angebot nicht:
/// dort steht es nicht darin.
/// </summary>
public static class Standardvorlagen
{
    /// <summary>
    /// Warenausgang and Bestellung share one template that names the type through {Beleg.Art}, and
    /// Mahnung has its own reminder wording. The discard arm catches Rechnung and every type not
    /// listed, so a newly added Belegart gets the payment amount and the ZUGFeRD paragraph until it
    /// has its own arm. Each call returns a new Mailvorlage.
    /// </summary>
    public static Mailvorlage Fuer(Belegart art) => art switch
    {
        Belegart.Angebot => new Mailvorlage(
            "Angebot {Beleg.Nummer}[[ – {Beleg.Bestellnummer}]]",
            "Sehr geehrte Damen und Herren,\n\nvielen Dank für Ihre Anfrage. Anbei erhalten Sie unser Angebot {Beleg.Nummer} vom {Beleg.Datum}[[, gültig bis zum {Beleg.GueltigBis}]].\n\nFür Rückfragen stehen wir Ihnen gerne zur Verfügung.\n\nMit freundlichen Grüßen\n{Firma.Name}"),
        Belegart.Warenausgang or Belegart.Bestellung => new Mailvorlage(
            "{Beleg.Art} {Beleg.Nummer}",
            "Sehr geehrte Damen und Herren,\n\nanbei erhalten Sie unsere {Beleg.Art} {Beleg.Nummer} vom {Beleg.Datum}.\n\nMit freundlichen Grüßen\n{Firma.Name}"),
        Belegart.Mahnung => new Mailvorlage(
            "Zahlungserinnerung {Beleg.Nummer}",
            "Sehr geehrte Damen und Herren,\n\nanbei erhalten Sie unsere Zahlungserinnerung {Beleg.Nummer} vom {Beleg.Datum}.\n\nMit freundlichen Grüßen\n{Firma.Name}"),
        _ => new Mailvorlage( // Rechnung und alle übrigen Belegarten
            "{Beleg.Art} {Beleg.Nummer}[[ – Ihre Bestellung {Beleg.Bestellnummer}]]",
            "Sehr geehrte Damen und Herren,\n\nanbei erhalten Sie unsere {Beleg.Art} {Beleg.Nummer} vom {Beleg.Datum} über {Zahlbetrag}.[[ Bitte begleichen Sie den Betrag bis zum {Faellig.Datum}.]]\n\nDie Rechnung liegt als ZUGFeRD-PDF bei: ein normales PDF mit eingebetteter elektronischer Rechnung nach EN 16931, die Ihre Buchhaltungssoftware automatisch einlesen kann.\n\nMit freundlichen Grüßen\n{Firma.Name}"),
    };
}
