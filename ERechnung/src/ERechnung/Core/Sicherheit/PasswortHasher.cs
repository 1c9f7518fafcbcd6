/*
 * Turns passwords into salted PBKDF2-SHA256 hashes and checks passwords against them. Hash packs
 * version tag, iteration count, salt and hash into one $-separated string; Pruefe takes the count
 * and hash length from that string, so stored hashes still verify if the constants change.
 */
using System;
using System.Security.Cryptography;

namespace ERechnung.Core.Sicherheit;

/// <summary>Passworthash (PBKDF2-SHA256) für Mandanten- und verschlüsselte Datenbanken.</summary>
public static class PasswortHasher
{
    private const int Iterationen = 210_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>Erzeugt einen Hash der Form „v1$Iterationen$Salt$Hash“.</summary>
    public static string Hash(string passwort)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(passwort, salt, Iterationen, HashAlgorithmName.SHA256, HashBytes);
        return $"v1${Iterationen}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>Prüft ein Passwort gegen einen gespeicherten Hash (konstante Laufzeit).</summary>
    public static bool Pruefe(string passwort, string gespeichert)
    {
        var teile = gespeichert.Split('$');
        // A string without four $-separated parts, a leading v1 or a numeric count yields false
        // instead of an exception.
        if (teile.Length != 4 || teile[0] != "v1" || !int.TryParse(teile[1], out var iter))
            return false;
        var salt = Convert.FromBase64String(teile[2]);
        var erwartet = Convert.FromBase64String(teile[3]);
        var berechnet = Rfc2898DeriveBytes.Pbkdf2(passwort, salt, iter, HashAlgorithmName.SHA256, erwartet.Length);
        return CryptographicOperations.FixedTimeEquals(berechnet, erwartet);
    }
}
