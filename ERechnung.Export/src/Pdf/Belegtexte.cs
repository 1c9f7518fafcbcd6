using ERechnung.Core.Model;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Deutsche Bezeichnungen des Belegkopfes; anders als die XML-Texte sind sie für den Empfänger
/// bestimmt (deshalb Umlaute).
/// </summary>
public static class Belegtexte
{
    /// <summary>"Rechnung", "2. Abschlagsrechnung" oder "2. Mahnung" nach Art, Abschlagsnummer und
    /// Mahnstufe.</summary>
    public static string Titel(Beleg b) => b.Art switch
    {
        Belegart.Rechnung => "Rechnung",
        Belegart.Abschlagsrechnung => b.AbschlagNummer is { } n ? $"{n}. Abschlagsrechnung" : "Abschlagsrechnung",
        Belegart.Schlussrechnung => "Schlussrechnung",
        Belegart.Teilschlussrechnung => "Teilschlussrechnung",
        Belegart.Rechnungskorrektur => "Rechnungskorrektur",
        Belegart.Gutschrift => "Gutschrift",
        Belegart.Angebot => "Angebot",
        Belegart.Auftragsbestaetigung => "Auftragsbestätigung",
        Belegart.Lieferschein => "Lieferschein",
        Belegart.Mahnung => b.Mahnstufe is > 0 and { } n ? $"{n}. Mahnung" : "Zahlungserinnerung",
        _ => b.Art.ToString()
    };

    /// <summary>
    /// Every type not listed, including all invoice types, falls back to "Rechnungsnummer".
    /// </summary>
    public static string Nummernbezeichnung(Belegart art) => art switch
    {
        Belegart.Angebot => "Angebotsnummer",
        Belegart.Auftragsbestaetigung => "Auftragsnummer",
        Belegart.Lieferschein => "Lieferscheinnummer",
        Belegart.Mahnung => "Mahnungsnummer",
        Belegart.Gutschrift => "Gutschriftsnummer",
        _ => "Rechnungsnummer"
    };

    /// <summary>Deutsche Kurzform einer Mengeneinheit; unbekannte Codes bleiben unverändert
    /// (die Einheit steht immer zusammen mit dem Code).</summary>
    public static string Einheit(string code) => code.ToUpperInvariant() switch
    {
        "H87" or "C62" => "Stk.",
        "HUR" => "Std.",
        "MIN" => "Min.",
        "DAY" => "Tag(e)",
        "WEE" => "Woche(n)",
        "MON" => "Monat(e)",
        "ANN" => "Jahr(e)",
        "MTR" => "m",
        "MTK" => "m²",
        "MTQ" => "m³",
        "KGM" => "kg",
        "TNE" => "t",
        "LTR" => "l",
        "KMT" => "km",
        "LS" => "pausch.",
        "SET" => "Satz",
        "PR" => "Paar",
        _ => code
    };
}
