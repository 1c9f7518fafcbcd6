/*
 * Maps each document type to a default e-mail subject and body, returned as a Mailvorlage made
 * from two strings. The placeholders in braces are left unfilled here, and each section in double
 * square brackets is optional.
 */
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>
/// Standardvorlagen für den Versand von Belegen per E-Mail, je Belegart. Abschnitte in doppelten eckigen
/// Klammern sind optional.
/// </summary>
public static class Standardvorlagen
{
    /// <summary>
    /// Order confirmations and delivery notes share one template, and the subject carries the
    /// document type through a placeholder. Every type not named here takes the last arm. That
    /// includes any new enum value, which then gets the payment sentence, the amount due and the
    /// ZUGFeRD note.
    /// </summary>
    public static Mailvorlage Fuer(Belegart art) => art switch
    {
        Belegart.Angebot => new("Angebot {Beleg.Nummer}[[ – {Beleg.Bestellnummer}]]",
            "Sehr geehrte Damen und Herren,\n\n"
          + "vielen Dank für Ihre Anfrage. Anbei erhalten Sie unser Angebot {Beleg.Nummer} "
          + "vom {Beleg.Datum}[[, gültig bis zum {Beleg.GueltigBis}]].\n\n"
          + "Für Rückfragen stehen wir Ihnen gerne zur Verfügung.\n\n"
          + "Mit freundlichen Grüßen\n{Firma.Name}"),
        Belegart.Auftragsbestaetigung or Belegart.Lieferschein => new("{Beleg.Art} {Beleg.Nummer}",
            "Sehr geehrte Damen und Herren,\n\n"
          + "anbei erhalten Sie unsere {Beleg.Art} {Beleg.Nummer} vom {Beleg.Datum}.\n\n"
          + "Mit freundlichen Grüßen\n{Firma.Name}"),
        Belegart.Mahnung => new("Zahlungserinnerung {Beleg.Nummer}",
            "Sehr geehrte Damen und Herren,\n\n"
          + "anbei erhalten Sie unsere Zahlungserinnerung {Beleg.Nummer} vom {Beleg.Datum}.\n\n"
          + "Mit freundlichen Grüßen\n{Firma.Name}"),
        _ => new("{Beleg.Art} {Beleg.Nummer}[[ – Ihre Bestellung {Beleg.Bestellnummer}]]",
            "Sehr geehrte Damen und Herren,\n\n"
          + "anbei erhalten Sie unsere {Beleg.Art} {Beleg.Nummer} vom {Beleg.Datum} über {Zahlbetrag}."
          + "[[ Bitte begleichen Sie den Betrag bis zum {Faellig.Datum}.]]\n\n"
          + "Die Rechnung liegt als ZUGFeRD-PDF bei: ein normales PDF mit eingebetteter elektronischer Rechnung "
          + "nach EN 16931, die Ihre Buchhaltungssoftware automatisch einlesen kann.\n\n"
          + "Mit freundlichen Grüßen\n{Firma.Name}"),
    };
}
