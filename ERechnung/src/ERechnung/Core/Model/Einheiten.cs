/*
 * Maps unit codes to German display names and turns typed unit text into a code. Code tries three
 * lookups in order, all ignoring case: an exact code in Liste, then an abbreviation or spelling in
 * Texte, then a display name in Liste. Bezeichnung goes the other way for display and falls back
 * to the code itself.
 */
namespace ERechnung.Core.Model;

/// <summary>UN/ECE-Recommendation-20-Codes der Maßeinheiten.</summary>
public static class Einheiten
{
    public static IReadOnlyList<KeyValuePair<string, string>> Liste { get; } =
    [
        new("H87", "Stück"), new("C62", "Einheit"), new("HUR", "Stunde"), new("MIN", "Minute"),
        new("DAY", "Tag"), new("WEE", "Woche"), new("MON", "Monat"), new("ANN", "Jahr"),
        new("LS", "pauschal"), new("SET", "Satz"), new("PR", "Paar"), new("KGM", "kg"),
        new("GRM", "g"), new("TNE", "t"), new("MTR", "m"), new("KMT", "km"),
        new("MTK", "m²"), new("MTQ", "m³"), new("LTR", "Liter"), new("KWH", "kWh"),
        new("XPK", "Packung"),
    ];

    /// <summary>
    /// Keys are compared ignoring case, so "Std", "STD" and "std" all give "HUR". Every value here
    /// is a code that also appears in Liste.
    /// </summary>
    private static readonly Dictionary<string, string> Texte = new(StringComparer.OrdinalIgnoreCase)
    {
        ["stück"] = "H87", ["stk"] = "H87", ["stk."] = "H87", ["st"] = "H87", ["st."] = "H87", ["pcs"] = "H87", ["piece"] = "H87",
        ["einheit"] = "C62", ["e"] = "C62",
        ["stunde"] = "HUR", ["stunden"] = "HUR", ["std"] = "HUR", ["std."] = "HUR", ["h"] = "HUR",
        ["minute"] = "MIN", ["minuten"] = "MIN", ["min"] = "MIN", ["min."] = "MIN",
        ["tag"] = "DAY", ["tage"] = "DAY", ["tg"] = "DAY",
        ["woche"] = "WEE", ["wochen"] = "WEE", ["wo"] = "WEE",
        ["monat"] = "MON", ["monate"] = "MON", ["mon"] = "MON", ["mt"] = "MON",
        ["jahr"] = "ANN", ["jahre"] = "ANN",
        ["pauschal"] = "LS", ["pausch"] = "LS", ["pausch."] = "LS", ["psch"] = "LS", ["psch."] = "LS", ["pauschale"] = "LS",
        ["satz"] = "SET", ["paar"] = "PR",
        ["kg"] = "KGM", ["kilogramm"] = "KGM",
        ["g"] = "GRM", ["gramm"] = "GRM",
        ["t"] = "TNE", ["tonne"] = "TNE", ["tonnen"] = "TNE",
        ["m"] = "MTR", ["meter"] = "MTR", ["lfm"] = "MTR",
        ["km"] = "KMT",
        ["m²"] = "MTK", ["m2"] = "MTK", ["qm"] = "MTK",
        ["m³"] = "MTQ", ["m3"] = "MTQ", ["cbm"] = "MTQ",
        ["l"] = "LTR", ["liter"] = "LTR", ["ltr"] = "LTR",
        ["kwh"] = "KWH",
        ["packung"] = "XPK", ["pck"] = "XPK", ["pkg"] = "XPK",
    };

    /// <summary>Wandelt eingetippten Text in den Code – liefert <c>null</c>, wenn nichts erkennbar ist.</summary>
    public static string? Code(string? text)
    {
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // A known code comes back upper-cased, e.g. " hur " is trimmed and returned as "HUR".
        if (Liste.Any(e => e.Key.Equals(t, StringComparison.OrdinalIgnoreCase))) return t.ToUpperInvariant();
        if (Texte.TryGetValue(t, out var code)) return code;
        // As a last resort this matches display names. When nothing matches, FirstOrDefault yields
        // a default pair whose Key is null, and that null is the result.
        return Liste.FirstOrDefault(e => e.Value.Equals(t, StringComparison.OrdinalIgnoreCase)).Key;
    }

    /// <summary>Bezeichnung zum Code, sonst der Code selbst – für die Anzeige.</summary>
    public static string Bezeichnung(string code)
        => Liste.FirstOrDefault(e => e.Key == code).Value ?? code;
}
