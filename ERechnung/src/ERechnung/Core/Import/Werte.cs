using System.Globalization;
using System.Text.RegularExpressions;

namespace ERechnung.Core.Import;

/// <summary>
/// Zahlen- und Wahrheitswerte aus Tabellen lesen: tolerant gegenüber deutschen und englischen
/// Schreibweisen (<c>1.234,56</c> · <c>1234.56</c> · <c>€</c> · <c>%</c> …). Da <c>1.234</c> je nach
/// Schreibweise eine Ganzzahl mit Tausenderpunkt oder eine Dezimalzahl sein kann, wird es als Ganzzahl
/// gelesen und ein Hinweis ausgegeben.
/// </summary>
public static partial class Werte
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Liest eine Zahl; <paramref name="hinweis"/> erklärt eine mehrdeutige Lesart, sonst <b>null</b>. Ungültige Eingaben lösen eine <see cref="FormatException"/> aus.</summary>
    public static decimal Dezimal(string s, out string hinweis)
    {
        hinweis = null;
        var roh = s.Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
            .Replace("%", "").Replace(" ", "").Replace("\u00A0", "").Replace("'", "").Trim();
        if (roh.Length == 0) throw new FormatException("Zahl fehlt.");
        var letztesK = roh.LastIndexOf(',');
        var letztesP = roh.LastIndexOf('.');
        string n;
        if (letztesK >= 0 && letztesP >= 0)
            n = letztesK > letztesP ? roh.Replace(".", "").Replace(',', '.') : roh.Replace(",", "");
        else if (letztesK >= 0)
            n = roh.Count(c => c == ',') > 1 ? roh.Replace(",", "") : roh.Replace(',', '.');
        else if (Tausenderpunkte().IsMatch(roh.TrimStart('-')))
        {
            // Punkte in Dreiergruppen gelten als Tausendertrennzeichen; bei genau einem Punkt
            // (z. B. 1.234) ist das mehrdeutig, darum ein Hinweis.
            n = roh.Replace(".", "");
            if (roh.Count(c => c == '.') == 1) hinweis = $"„{s.Trim()}“ als {decimal.Parse(n, Inv).ToString("#,##0", CultureInfo.GetCultureInfo("de-DE"))} gelesen (Punkt als Tausendertrennzeichen).";
        }
        else n = roh;
        if (!decimal.TryParse(n, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var v))
            throw new FormatException($"„{s.Trim()}“ ist keine gültige Zahl.");
        return v;
    }

    /// <summary>Eine ganze Zahl; Nachkommastellen mit Nullen sind erlaubt (<c>2,00</c>).</summary>
    public static int Ganzzahl(string s)
    {
        var v = Dezimal(s, out _);
        if (v != decimal.Truncate(v)) throw new FormatException($"„{s.Trim()}“ ist keine ganze Zahl.");
        return (int)v;
    }

    public static bool Wahrheitswert(string s) => s.Trim().ToLowerInvariant() switch
    {
        "ja" or "true" or "wahr" or "yes" or "1" or "j" or "x" or "y" => true,
        "no" or "nein" or "false" or "falsch" or "-" or "0" or "n" => false,
        _ => throw new FormatException($"„{s.Trim()}“ ist kein Ja/Nein-Wert (erlaubt: ja/nein, 1/0, x).")
    };

    /// <summary>Eine Zahl als Text im deutschen Format (<c>0,7456</c>).</summary>
    public static string Text(decimal d) => d.ToString("0.####", CultureInfo.GetCultureInfo("de-DE"));

    public static string Text(bool b) => b ? "ja" : "nein";

    /// <summary>Ganzzahlen mit Punkten als Tausendertrennzeichen (<c>1.234</c>, <c>1.234.567</c>).</summary>
    [GeneratedRegex(@"^\d{1,3}(\.\d{3})+$")]
    private static partial Regex Tausenderpunkte();
}
