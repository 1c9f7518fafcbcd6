using ERechnung.Core.Model;

namespace ERechnung.Core.Lizenzierung;

/// <summary>
/// Hilft beim ersten Ausprobieren: ein angelegter Kunde, an den Belege geschrieben werden können –
/// erkennbar am MUSTERRECHNUNG-Wasserzeichen, am Hinweistext und daran, dass die
/// Musterbankverbindung eigene Nummern bekommt (MUSTER-…) und nirgends exportiert wird.
/// Für den Musterkunden gelten verschiedene Restriktionen; u. a. werden Wasserzeichen benutzt.
/// </summary>
public static class Musterkunde
    {
    public const string Firmenname = "Musterkunde GmbH";
    public const string Strasse = "Musterstraße 1";
    public const string Plz = "12345";
    public const string Ort = "Musterstadt";
    /// <summary>Das Wasserzeichen auf gedruckten und archivierten Musterbelegen.</summary>
    public const string Wasserzeichen = "MUSTERRECHNUNG";
    /// <summary>Die Musterbankverbindung – bewusst eine offensichtliche Musterkontonummer.</summary>
    public const string Iban = "DE12345678901234567890";
    public const string Bankname = "Musterbank";

    /// <summary>Der angelegte Kunde mit der laufenden Nummer <paramref name="kundennummer" /> (vom Anlegen vergeben, wie auch bei anderen angelegten Kunden).</summary>
    public static Kunde Erstellen(string kundennummer) => new()
        {
        Kundennummer = kundennummer,
        Debitorennummer = long.Parse(kundennummer, System.Globalization.CultureInfo.InvariantCulture),
        Firmenname = Firmenname,
        Strasse = Strasse,
        Plz = Plz,
        Ort = Ort,
        Land = "DE",
        IstUnternehmer = true,
        IstMuster = true,
        Notiz = "Zum Ausprobieren: Belege an den Musterkunden sind Musterbelege – Wasserzeichen „Musterrechnung“, Musterbankverbindung, eigene Nummern (MUSTER-…), kein Export."
        };

    /// <summary>Hat der Anwender den (angezeigten) Musterkunden unverändert gelassen?</summary>
    public static bool IstUnveraendert(Kunde k) =>
        k.Firmenname == Firmenname && k.Strasse == Strasse && k.Plz == Plz && k.Ort == Ort
        && string.IsNullOrEmpty(k.Vorname) && string.IsNullOrEmpty(k.Nachname);
    }
