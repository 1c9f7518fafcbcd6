using System.Security.Cryptography;
using System.Text;

namespace ERechnung.Core.Lizenzierung;

/// <summary>
/// Testcodes für den Start der Testphase: je Halbjahr ein eigener Code, den der Hersteller ausgibt.
/// Ein Code gilt nur in seinem Halbjahr.
/// </summary>
public static class Testcode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Das Halbjahr eines Tages: Jahr und Hälfte (1 oder 2).</summary>
    public static (int jahr, int haelfte) Halbjahr(DateOnly tag) => (tag.Year, tag.Month <= 6 ? 1 : 2);

    /// <summary>Der Code eines Halbjahres, etwa „K7QF-2M9X“.</summary>
    public static string Fuer(int jahr, int haelfte)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Produkt.Kennung}|Testphase|{jahr}-{haelfte}"));
        var sb = new StringBuilder();
        for (int i = 0; i < 8; i++)
        {
            if (i == 4) sb.Append('-');
            sb.Append(Alphabet[hash[i] % 32]);
        }
        return sb.ToString();
    }

    /// <summary>Ob der Code der des Halbjahres ist, in dem der Tag liegt.</summary>
    public static bool Pruefe(string? code, DateOnly heute)
    {
        var (jahr, haelfte) = Halbjahr(heute);
        return string.Equals((code ?? "").Trim().ToUpperInvariant(), Fuer(jahr, haelfte), StringComparison.Ordinal);
    }
}
