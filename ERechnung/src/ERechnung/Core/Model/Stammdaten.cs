/*
 * Master data for the invoicing model: bank accounts, customer contacts, tax rates, articles,
 * payment terms and text blocks, each deriving from Entitaet. Most types carry the same Standard
 * and Aktiv flags. Steuersatz also decides on its own whether it applies on a given day and which
 * revenue account belongs to a chart of accounts.
 */
namespace ERechnung.Core.Model;

public class Bankkonto : Entitaet
{
    public string Bezeichnung { get; set; } = "";
    public string Iban { get; set; } = "";
    public string? Bankname { get; set; }
    public string? Bic { get; set; }
    public bool Standard { get; set; }
    public bool Aktiv { get; set; } = true;

    /// <summary>
    /// Uses Bankname when Bezeichnung is blank or whitespace. If both are missing, the null
    /// concatenates as empty and the result starts with the dash, followed by the IBAN.
    /// </summary>
    public string Anzeige => (string.IsNullOrWhiteSpace(Bezeichnung) ? Bankname : Bezeichnung) + " – " + Iban;
}

public class Ansprechpartner : Entitaet
{
    public int KundeId { get; set; }
    public string? Anrede { get; set; }
    public string? Vorname { get; set; }
    public string Nachname { get; set; } = "";
    public string? Funktion { get; set; }
    public string? Email { get; set; }
    public string? Telefon { get; set; }
    public bool IstRechnungsempfaenger { get; set; }
}

/// <summary>
/// Steuersatz mit Gültigkeit. Für steuerbefreite Sätze werden Code und
/// Text des Befreiungsgrunds geführt.
/// </summary>
public class Steuersatz : Entitaet
{
    public string Bezeichnung { get; set; } = "";
    public decimal Prozent { get; set; }
    public Steuerkategorie Kategorie { get; set; }
    public string? BefreiungsgrundCode { get; set; }
    public string? BefreiungsgrundText { get; set; }
    /// <summary>Hinweistext am Beleg.</summary>
    public string? Hinweistext { get; set; }
    public DateOnly? GueltigAb { get; set; }
    public DateOnly? GueltigBis { get; set; }
    public string Land { get; set; } = "DE";
    public bool Standard { get; set; }
    public bool Aktiv { get; set; } = true;

    /// <summary>
    /// Erlöskonto je Kontenrahmen.
    /// </summary>
    public int? ErloeskontoSkr03 { get; set; }
    /// <summary>
    /// Read through Erloeskonto(Kontenrahmen) when the chart of accounts is SKR04.
    /// </summary>
    public int? ErloeskontoSkr04 { get; set; }
    /// <summary>DATEV-BU-Schlüssel.</summary>
    public int? BuSchluessel { get; set; }

    /// <summary>
    /// Both bounds are inclusive and a null bound leaves that side open. A date equal to GueltigBis
    /// still counts as valid, as does any date at all when both bounds are null. Land is not
    /// checked here.
    /// </summary>
    public bool IstGueltigAm(DateOnly datum) =>
        (GueltigAb is null || datum >= GueltigAb) &&
        (GueltigBis is null || datum <= GueltigBis);

    /// <summary>
    /// Any chart of accounts other than SKR04 falls back to the SKR03 account. The result is null
    /// when the matching account field is unset.
    /// </summary>
    public int? Erloeskonto(Kontenrahmen rahmen) =>
        rahmen == Kontenrahmen.SKR04 ? ErloeskontoSkr04 : ErloeskontoSkr03;
}

/// <summary>Artikel mit Preis, Steuersatz und Einheit.</summary>
public class Artikel : Entitaet
{
    /// <summary>Sachkonto für die Erlöse.</summary>
    public int? Erloeskonto { get; set; }
    public string? Artikelnummer { get; set; }
    public string Bezeichnung { get; set; } = "";
    public string? Langtext { get; set; }
    public decimal PreisNetto { get; set; }
    public int? SteuersatzId { get; set; }
    public Steuersatz? Steuersatz { get; set; }
    public string Einheit { get; set; } = "H87";   // UN/ECE Rec 20: Stück
    public string? Gruppe { get; set; }
}

public class Zahlungsbedingung : Entitaet
{
    public string Bezeichnung { get; set; } = "";
    /// <summary>
    /// Days until payment is due; the optional Skonto fields below pair a percentage with its own
    /// day limit.
    /// </summary>
    public int ZielTage { get; set; }
    public decimal? Skonto1Prozent { get; set; }
    public int? Skonto1Tage { get; set; }
    public decimal? Skonto2Prozent { get; set; }
    public int? Skonto2Tage { get; set; }
    public string? Text { get; set; }
    public bool Standard { get; set; }
    public bool Aktiv { get; set; } = true;
}

public class Textbaustein : Entitaet
{
    public string Bezeichnung { get; set; } = "";
    public Textbausteinart Art { get; set; } = Textbausteinart.Frei;
    public string Text { get; set; } = "";
    public Belegart? Belegart { get; set; }
    public bool Standard { get; set; }
    public bool Aktiv { get; set; } = true;
}
