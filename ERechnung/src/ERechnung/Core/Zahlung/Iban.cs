using System.Numerics;

namespace ERechnung.Core.Zahlung;

/// <summary>
/// Prüfung der IBAN nach ISO 13616 (Länge und Mod-97-Prüfziffer) — als Hilfe
/// für die Erfassung.
/// </summary>
public static class Iban
{
    public static string Normalisiere(string? iban) =>
        (iban ?? "").Replace(" ", "").ToUpperInvariant();

    public static bool IstGueltig(string? iban)
    {
        var n = Normalisiere(iban);
        if (n.Length < 15 || n.Length > 34) return false;
        if (!n.All(char.IsAsciiLetterOrDigit) || !char.IsAsciiLetter(n[0]) || !char.IsAsciiLetter(n[1]))
            return false;

        var u = n[4..] + n[..4];
        var ziffern = new System.Text.StringBuilder();
        foreach (char ch in u)
            ziffern.Append(char.IsAsciiDigit(ch) ? ch.ToString() : (ch - 'A' + 10).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return BigInteger.Parse(ziffern.ToString()
            , System.Globalization.CultureInfo.InvariantCulture) % 97 == 1;
    }
}
