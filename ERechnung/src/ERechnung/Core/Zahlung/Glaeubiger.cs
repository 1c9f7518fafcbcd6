using System.Numerics;
using System.Text.RegularExpressions;

namespace ERechnung.Core.Zahlung;

/// <summary>
/// Prüfung der <b>Gläubiger-Identifikationsnummer</b> auf Aufbau und
/// Prüfziffer nach ISO 7064 (MOD 97-10).
/// </summary>
public static partial class Glaeubiger
{
    /// <summary>
    /// Aufbau: Ländercode, zwei Prüfziffern, dreistellige Geschäftsbereichskennung
    /// und nationale Kennung mit 1 bis 28 Zeichen.
    /// </summary>
    [GeneratedRegex("^[A-Z]{2}[0-9]{2}[A-Z0-9]{3}[A-Z0-9]{1,28}$")]
    private static partial Regex Aufbau();

    /// <summary>
    /// Prüft die Kennung auf Aufbau (Deutschland: 18 Zeichen) und Prüfziffer.
    /// </summary>
    public static bool IstGueltig(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        var n = id.Replace(" ", "").ToUpperInvariant();
        if (!Aufbau().IsMatch(n)) return false;
        // Nur für Deutschland anzuwenden: andere Länder haben andere Stellenzahlen.
        if (n.StartsWith("DE", StringComparison.Ordinal) && n.Length != 18) return false;

        var s = n[7..] + n[..2] + n.Substring(2, 2);
        var ziffern = new System.Text.StringBuilder();
        foreach (var ch in s)
            ziffern.Append(char.IsLetter(ch)
                ? (ch - 'A' + 10).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : ch.ToString());
        return BigInteger.Parse(ziffern.ToString()
            , System.Globalization.CultureInfo.InvariantCulture) % 97 == 1;
    }
}
