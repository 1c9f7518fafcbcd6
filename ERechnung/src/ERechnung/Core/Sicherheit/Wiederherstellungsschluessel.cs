using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ERechnung.Core.Sicherheit;

/// <summary>
/// Wiederherstellungsschlüssel für den Administratorzugang –
/// gespeichert werden nur ihre Hashes (wie die Passwörter).
/// </summary>
public static class Wiederherstellungsschluessel
{
    private const string Zeichen = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>Erzeugt einen Schlüssel aus 24 Zeichen in Vierergruppen, z. B. „ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2“.</summary>
    public static string Erzeugen()
    {
        var sb = new StringBuilder();
        for (var i = 0; i < 24; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(Zeichen[RandomNumberGenerator.GetInt32(Zeichen.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>Vergleichsform: Großbuchstaben und Ziffern, ohne Bindestriche („I L O 1 0“ sind im Zeichensatz ausgeschlossen).</summary>
    public static string Normalisieren(string eingabe)
        => new(eingabe.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());

    /// <summary>PBKDF2-Hash des normalisierten Schlüssels.</summary>
    public static string Hash(string schluessel) => PasswortHasher.Hash(Normalisieren(schluessel));

    /// <summary>Prüft eine Eingabe gegen einen gespeicherten Hash.</summary>
    public static bool Pruefe(string eingabe, string? hash)
        => !string.IsNullOrEmpty(hash) && Normalisieren(eingabe).Length == 24
           && PasswortHasher.Pruefe(Normalisieren(eingabe), hash);
}
