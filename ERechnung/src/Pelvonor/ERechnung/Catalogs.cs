/*
 * Maps coded e-invoice values to German display text through private lookup tables and switch
 * expressions; each public method takes a raw code string and returns a label. Dictionary lookups
 * trim the code first. Units and Countries compare keys case-insensitively, while InvoiceTypes and
 * PayMeans use the default case-sensitive comparer. Each method has its own fallback for blank or
 * unknown input: an empty string, the code itself, a prefixed phrase or a generic word.
 * ProfileName and IsXRechnung instead lower-case a CustomizationID and test substrings in a fixed
 * order, and no method writes to the static tables.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Pelvonor.ERechnung;

/// <summary>
/// Klartext-Übersetzungen codierter UN/CEFACT-Werte (Einheiten, Dokumenttypen,
/// Zahlungsarten) sowie XRechnung-/ZUGFeRD-Profilbezeichnungen.
/// </summary>
public static class Catalogs
{
    // ---------------------------------------------------------------- Einheiten (UN/ECE-Rec. 20/21, gebräuchliche Codes)
    private static readonly Dictionary<string, string> Units = new(StringComparer.OrdinalIgnoreCase)
    {
        // Stückzahlen
        ["C62"] = "Stück", ["H87"] = "Stück", ["EA"] = "Stück", ["XPP"] = "Stück", ["PCE"] = "Stück",
        ["NAR"] = "Stück",
        ["PR"] = "Paar", ["NPR"] = "Paar", ["SET"] = "Set", ["DZN"] = "Dutzend", ["NMB"] = "Anzahl",
        // Zeit
        ["HUR"] = "Stunde", ["MIN"] = "Minute", ["SEC"] = "Sekunde", ["DAY"] = "Tag", ["WEE"] = "Woche",
        ["MON"] = "Monat", ["QAN"] = "Quartal", ["SAN"] = "Halbjahr", ["ANN"] = "Jahr",
        ["E49"] = "Arbeitstag", ["E48"] = "Leistungseinheit", ["LS"] = "Pauschale", ["ZZ"] = "frei vereinbart",
        ["P1"] = "Prozent", ["1I"] = "Anteil",
        // Gewicht
        ["KGM"] = "kg", ["GRM"] = "g", ["MGM"] = "mg", ["TNE"] = "t", ["LBR"] = "lb", ["ONZ"] = "oz",
        // Länge
        ["MTR"] = "m", ["CMT"] = "cm", ["MMT"] = "mm", ["KMT"] = "km", ["INH"] = "Zoll", ["FOT"] = "Fuß",
        ["YRD"] = "Yard", ["SMI"] = "Meile",
        // Fläche
        ["MTK"] = "m²", ["CMK"] = "cm²", ["MMK"] = "mm²", ["KMK"] = "km²", ["HAR"] = "ha", ["ARE"] = "a",
        // Volumen
        ["MTQ"] = "m³", ["CMQ"] = "cm³", ["LTR"] = "Liter", ["MLT"] = "ml", ["HLT"] = "hl", ["CLT"] = "cl",
        // Energie / Leistung
        ["KWH"] = "kWh", ["MWH"] = "MWh", ["GWH"] = "GWh", ["WTT"] = "Watt", ["KWT"] = "kW", ["MAW"] = "MW",
        ["KVA"] = "kVA", ["AMP"] = "Ampere", ["VLT"] = "Volt", ["HTZ"] = "Hertz", ["JOU"] = "Joule",
        ["BAR"] = "bar",
        // Verpackung
        ["BX"] = "Box", ["XBX"] = "Box",
        ["PA"] = "Packung", ["XPK"] = "Packung", ["PK"] = "Packung",
        ["CT"] = "Karton", ["XCT"] = "Karton",
        ["BG"] = "Beutel", ["XBG"] = "Beutel",
        ["SA"] = "Sack",
        ["BO"] = "Flasche", ["XBO"] = "Flasche",
        ["CA"] = "Dose", ["XCA"] = "Dose",
        ["RO"] = "Rolle", ["XRO"] = "Rolle",
        ["DR"] = "Fass", ["XDR"] = "Fass",
        ["PF"] = "Palette", ["PX"] = "Palette", ["XPX"] = "Palette", ["XPA"] = "Packung",
        ["TU"] = "Tube", ["XTU"] = "Tube",
        ["CS"] = "Kiste", ["XCS"] = "Kiste",
        ["BE"] = "Bündel", ["XBE"] = "Bündel",
        ["SX"] = "Set", ["XSX"] = "Set", ["KT"] = "Bausatz", ["AB"] = "Großpackung",
        // Buch / Papier
        ["D63"] = "Buch", ["D64"] = "Block", ["RM"] = "Ries", ["LM"] = "lfd. Meter",
        // Digital
        ["KBA"] = "kBit", ["AD"] = "Byte", ["2P"] = "kByte", ["4L"] = "MByte", ["E34"] = "GByte", ["E35"] = "TByte",
        // Temperatur / Geschwindigkeit
        ["CEL"] = "°C", ["KEL"] = "Kelvin", ["DD"] = "Grad", ["KMH"] = "km/h", ["MTS"] = "m/s",
        // Schiffsverkehr
        ["NT"] = "Netto-Tonnage", ["GT"] = "Brutto-Tonnage",
        // Lichtstrom / Sonstiges
        ["LUM"] = "Lumen", ["DPC"] = "Dutzend Stück", ["10"] = "Gruppe", ["13"] = "Fass (Barrel)",
        ["OZA"] = "fl oz", ["GLI"] = "Gallone",
    };

    // ---------------------------------------------------------------- Dokumenttypen (UNTDID 1001)
    private static readonly Dictionary<string, string> InvoiceTypes = new()
    {
        ["380"] = "Rechnung",
        ["381"] = "Gutschrift",
        ["384"] = "Korrekturrechnung",
        ["389"] = "Rechnung im Gutschriftverfahren (selbst ausgestellt)",
        ["326"] = "Teilrechnung",
        ["875"] = "Teilrechnung (Bauleistungen)",
        ["876"] = "Teilschlussrechnung (Bauleistungen)",
        ["877"] = "Schlussrechnung (Bauleistungen)",
        ["386"] = "Vorauszahlungsrechnung",
        ["325"] = "Proforma-Rechnung",
        ["383"] = "Belastungsanzeige",
        ["382"] = "Provisionsabrechnung",
        ["385"] = "Sammelrechnung",
        ["387"] = "Mietrechnung",
        ["388"] = "Steuerrechnung",
        ["390"] = "Delkredere-Rechnung",
        ["393"] = "Factoring-Rechnung",
        ["394"] = "Leasing-Rechnung",
        ["395"] = "Konsignationsrechnung",
        ["396"] = "Factoring-Gutschrift",
        ["261"] = "Selbst ausgestellte Gutschrift",
        ["262"] = "Sammel-Gutschrift",
        ["308"] = "Delkredere-Gutschrift",
        ["295"] = "Preisabweichungs-Rechnung",
        ["296"] = "Mengenabweichungs-Rechnung",
        ["80"]  = "Belastungsanzeige für Waren/Dienstleistungen",
        ["81"]  = "Gutschriftanzeige für Waren/Dienstleistungen",
        ["82"]  = "Abrechnung (Messdienste)",
        ["83"]  = "Belastungsanzeige (Preisnachlass)",
        ["84"]  = "Belastungsanzeige (Währungsdifferenz)",
        ["130"] = "Rechnungsdaten",
        ["202"] = "Zahlungsaufforderung (direkt)",
        ["203"] = "Vorläufige Rechnung",
        ["204"] = "Zahlungsaufforderung",
        ["211"] = "Zwischenzahlungsaufforderung",
        ["575"] = "Rechnung eines Versicherers",
        ["623"] = "Speditionsrechnung",
        ["780"] = "Frachtrechnung",
        ["751"] = "Rechnungsinformation für Buchhaltungszwecke",
    };

    // ---------------------------------------------------------------- Zahlungsarten (UNTDID 4461)
    private static readonly Dictionary<string, string> PayMeans = new()
    {
        ["1"]  = "Nicht definiert",
        ["2"]  = "ACH-Gutschrift",
        ["3"]  = "ACH-Lastschrift",
        ["4"]  = "Bank-Wechsel",
        ["5"]  = "Bankwechsel",
        ["6"]  = "Zahlungsanweisung",
        ["9"]  = "Zahlungsabgleich",
        ["10"] = "Barzahlung",
        ["20"] = "Scheck",
        ["30"] = "Überweisung",
        ["31"] = "Überweisung (Debit Transfer)",
        ["42"] = "Zahlung auf Bankkonto",
        ["48"] = "Kartenzahlung",
        ["49"] = "Lastschrift",
        ["54"] = "Kreditkarte",
        ["55"] = "Debitkarte",
        ["57"] = "Dauerauftrag",
        ["58"] = "SEPA-Überweisung",
        ["59"] = "SEPA-Lastschrift",
        ["97"] = "Verrechnung (Clearing)",
        ["ZZZ"] = "Gegenseitig vereinbart",
    };

    // ---------------------------------------------------------------- Länder (ISO 3166, in DE gebräuchliche Namen)
    private static readonly Dictionary<string, string> Countries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DE"] = "Deutschland",
        ["AT"] = "Österreich",
        ["CH"] = "Schweiz",
        ["FR"] = "Frankreich",
        ["IT"] = "Italien",
        ["ES"] = "Spanien",
        ["PT"] = "Portugal",
        ["NL"] = "Niederlande",
        ["BE"] = "Belgien",
        ["LU"] = "Luxemburg",
        ["DK"] = "Dänemark",
        ["SE"] = "Schweden",
        ["NO"] = "Norwegen",
        ["FI"] = "Finnland",
        ["PL"] = "Polen",
        ["CZ"] = "Tschechien",
        ["SK"] = "Slowakei",
        ["HU"] = "Ungarn",
        ["SI"] = "Slowenien",
        ["HR"] = "Kroatien",
        ["RO"] = "Rumänien",
        ["BG"] = "Bulgarien",
        ["GR"] = "Griechenland",
        ["IE"] = "Irland",
        ["GB"] = "Vereinigtes Königreich",
        ["EE"] = "Estland",
        ["LV"] = "Lettland",
        ["LT"] = "Litauen",
        ["MT"] = "Malta",
        ["CY"] = "Zypern",
        ["IS"] = "Island",
        ["LI"] = "Liechtenstein",
        ["US"] = "USA",
        ["CA"] = "Kanada",
        ["CN"] = "China",
        ["JP"] = "Japan",
        ["TR"] = "Türkei",
        ["IN"] = "Indien",
        ["TW"] = "Taiwan",
        ["HK"] = "Hongkong",
        ["AU"] = "Australien",
        ["UA"] = "Ukraine",
        ["RS"] = "Serbien",
        ["BA"] = "Bosnien und Herzegowina",
        ["AE"] = "Vereinigte Arab. Emirate",
        ["IL"] = "Israel",
        ["SG"] = "Singapur",
    };

    /// <summary>Klartextbezeichnung einer Mengeneinheit; unbekannter Code wird unverändert (getrimmt) zurückgegeben.</summary>
    public static string UnitName(string code)
    {
        // Null, empty or whitespace-only codes return an empty string, so callers can print the
        // result directly; the check also keeps code.Trim() from being called on null.
        if (string.IsNullOrWhiteSpace(code)) return "";
        // The lookup ignores case, so "kgm" gives "kg". An unknown code such as " XYZ " comes back
        // trimmed as "XYZ" with its original casing kept, so the caller always gets something
        // displayable.
        return Units.TryGetValue(code.Trim(), out var n) ? n : code.Trim();
    }

    /// <summary>Klartextbezeichnung eines Dokumenttyps (UNTDID 1001).</summary>
    public static string InvoiceTypeName(string code, bool isCreditNote = false)
    {
        // Only when no type code is given does isCreditNote decide between "Gutschrift" and
        // "Rechnung". With a code present, the flag is ignored and the table or the prefixed
        // fallback decides.
        if (string.IsNullOrWhiteSpace(code)) return isCreditNote ? "Gutschrift" : "Rechnung";
        // All keys are numeric, so the case-sensitive comparer makes no difference here. An
        // unlisted code such as "999" yields "Dokumenttyp 999" rather than an empty string.
        return InvoiceTypes.TryGetValue(code.Trim(), out var n) ? n : "Dokumenttyp " + code.Trim();
    }

    /// <summary>Klartextbezeichnung einer Zahlungsart (UNTDID 4461); sonst der mitgelieferte Text.</summary>
    public static string PaymentMeansName(string code, string given = null)
    {
        // A known code wins over the supplied text: code "58" with given "Bank transfer" returns
        // "SEPA-Überweisung". The lookup is case-sensitive, so "zzz" does not match the "ZZZ" key
        // and falls through to the later steps.
        if (!string.IsNullOrWhiteSpace(code) && PayMeans.TryGetValue(code.Trim(), out var n)) return n;
        // Free text supplied with the invoice is returned exactly as passed, without trimming,
        // whenever the code is blank or not in the table.
        if (!string.IsNullOrWhiteSpace(given)) return given;
        // Reached only with an unknown code and no usable text, e.g. code "99" gives "Zahlungsart
        // 99".
        if (!string.IsNullOrWhiteSpace(code)) return "Zahlungsart " + code.Trim();
        // Both inputs are blank, so a generic label is returned instead of an empty string.
        return "Zahlung";
    }

    /// <summary>Klartextbezeichnung einer Umsatzsteuer-Kategorie (UNCL 5305).</summary>
    public static string VatCategoryName(string c) => (c ?? "").Trim().ToUpperInvariant() switch
    {
        "S"  => "Normalsatz",
        "Z"  => "Nullsatz",
        "E"  => "Steuerbefreit",
        "AE" => "Umkehr der Steuerschuldnerschaft",
        "K"  => "Innergemeinschaftliche Lieferung",
        "G"  => "Ausfuhr (Drittland)",
        "O"  => "Nicht steuerbar",
        "L"  => "IGIC (Kanarische Inseln)",
        "M"  => "IPSI (Ceuta/Melilla)",
        "B"  => "Übertragene Steuer (Italien)",
        ""   => "",
        var x => x,
    };

    /// <summary>Ländername (DE) zum ISO-3166-ALPHA-2-Code; unbekannter Code wird großgeschrieben zurückgegeben.</summary>
    public static string CountryName(string code)
    {
        // Blank input gives an empty string, matching UnitName, so a missing country simply prints
        // nothing.
        if (string.IsNullOrWhiteSpace(code)) return "";
        // Because the lookup ignores case, "de" gives "Deutschland"; an unlisted code like " xx "
        // becomes "XX", trimmed and upper-cased.
        return Countries.TryGetValue(code.Trim(), out var n) ? n : code.Trim().ToUpperInvariant();
    }

    /// <summary>Währungssymbol (€, $, £, CHF …) oder ISO-Code bei unbekannten Codes.</summary>
    public static string CurrencySymbol(string c) => (c ?? "").ToUpperInvariant() switch
    {
        "EUR" => "€",
        "USD" => "$",
        "GBP" => "£",
        "CHF" => "CHF",
        ""    => "",
        var x => x,
    };

    /// <summary>Klartextbezeichnung eines Rechnungs-/Zu- oder Abschlagsgrundes (UNTDID 5189 + häufige 7161-Werte). Unbekannter Code → leer.</summary>
    public static string AllowanceReasonName(string code) => (code ?? "") switch
    {
        // UNTDID 5189 (Abschläge)
        "95"  => "Rabatt",
        "100" => "Sonderrabatt",
        "64"  => "Sonderkondition",
        "60"  => "Mengenrabatt",
        "62"  => "Skonto",
        "66"  => "Sonderrabatt",
        "88"  => "Gesamtrabatt",
        "104" => "Standardrabatt",
        "103" => "Rabatt (Sonderkonditionen)",
        // 7161 (EN 16931 Grund der Zu- oder Abschläge auf Ebene Warenposition) – Auswahl
        "41"  => "Bonus (Mengen)",
        "42"  => "Vertragsbonus",
        "71"  => "Bonus (Warenrücklieferung)",
        "AA"  => "Werbung",
        "AAA" => "Telekommunikation",
        "ABK" => "Sonstiges",
        "ABL" => "Zusatzverpackung",
        "ADR" => "Sonstige Dienstleistungen",
        "ADT" => "Abholung",
        "FC"  => "Fracht",
        "FI"  => "Finanzierung",
        "HD"  => "Bearbeitung",
        "IN"  => "Versicherung",
        "PC"  => "Verpackung",
        "SAA" => "Versand/Handling",
        "CAB" => "Kartonage",
        "DL"  => "Lieferung",
        _ => "",
    };

    /// <summary>Lesbare Bezeichnung zum CustomizationID-String (XRechnung/ZUGFeRD-Profil + Version).</summary>
    public static string ProfileName(string customization)
    {
        // Null turns into an empty string and surrounding whitespace is removed. The trimmed text
        // keeps its original casing because it is what the final fallback returns.
        var t = (customization ?? "").Trim();
        if (t.Length == 0) return "";
        // Every test below runs on this lower-cased copy, which makes the matching
        // case-insensitive. The regex below also runs on it, so it only needs lower-case literals.
        var lc = t.ToLowerInvariant();
        // Any identifier mentioning "xeinkauf" enters this branch even without the word
        // "xrechnung". In that case the version regex cannot match and the result is plain
        // "XRechnung".
        if (lc.Contains("xrechnung") || lc.Contains("xeinkauf"))
        {
            // Looks for "xrechnung", then an optional underscore or hyphen, then dotted digits.
            // For "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", group 1
            // is "3.0". The pattern is greedy, so "xrechnung_3.0.2" yields "3.0.2".
            var ver = Regex.Match(lc, @"xrechnung[_\-]?(\d+(\.\d+)*)");
            // Only identifiers containing "extension" get " (Extension)" appended. Every other
            // identifier, including one containing "cius", gets no suffix.
            var extension = lc.Contains("extension") ? " (Extension)" : lc.Contains("cius") ? "" : "";
            // Builds e.g. "XRechnung 3.0" or "XRechnung 3.0 (Extension)". Without a version match,
            // the space and number are both left out.
            return $"XRechnung{(ver.Success ? " " + ver.Groups[1].Value : "")}{extension}";
        }
        // ZUGFeRD-/Factur-X-Profile:
        if (lc.Contains("factur-x.eu:1p0:extended")
            || lc.Contains("zugferd:2.") && lc.Contains("extended")
            || lc.Contains("1p0:extended")) return "ZUGFeRD / Factur-X EXTENDED";
        // ":en16931" kommt auch in "...compliant"-Kennungen vor: diese hier ausschließen.
        if (lc.Contains(":en16931") && !lc.Contains("compliant")) return "ZUGFeRD / Factur-X EN 16931 (COMFORT)";
        // Must run before the ":basic" test, because ":basicwl" also contains ":basic". In the
        // other order, BASIC WL identifiers would be labelled BASIC.
        if (lc.Contains("basicwl")) return "ZUGFeRD / Factur-X BASIC WL";
        // The colon prefix restricts the match to a profile segment such as "...:basic" instead of
        // "basic" anywhere in the text.
        if (lc.Contains(":basic")) return "ZUGFeRD / Factur-X BASIC";
        // Any remaining identifier that mentions "minimum" anywhere is labelled with the MINIMUM
        // profile.
        if (lc.Contains("minimum")) return "ZUGFeRD / Factur-X MINIMUM";
        // Reached only when the earlier COMFORT test failed, i.e. "en16931" lacks a leading colon
        // or the identifier contains "compliant"; the word "zugferd" then decides this label.
        if (lc.Contains("zugferd") && lc.Contains("en16931")) return "ZUGFeRD EN 16931 (COMFORT)";
        // Comes after the ZUGFeRD tests.
        // "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0" passes
        // every earlier test because it contains "compliant" and no "zugferd", and lands here.
        if (lc.Contains("peppol")) return "Peppol BIS Billing 3.0";
        // Catches remaining "compliant" identifiers and "en16931" without a colon. For example,
        // "urn:cen.eu:en16931:2017#compliant#urn:example" gives "EN 16931".
        if (lc.Contains("en16931")) return "EN 16931";
        // The trimmed input is returned with its original casing, not the lower-cased copy used
        // for matching.
        return t; // unbekannt → Original zurückgeben, ohne Umschreiben
    }

    /// <summary>True, wenn CustomizationID auf XRechnung in einer beliebigen Version deutet.</summary>
    public static bool IsXRechnung(string customization)
    {
        // Null becomes an empty string, so Contains can run without a null check; trimming is
        // unnecessary for substring tests.
        var lc = (customization ?? "").ToLowerInvariant();
        // Stricter than ProfileName, which accepts any "xeinkauf": an identifier containing
        // "xeinkauf" but not "xeinkauf.de:kosit" or "xrechnung" is named XRechnung there but
        // returns false here.
        return lc.Contains("xrechnung") || lc.Contains("xeinkauf.de:kosit");
    }
}
