using System.Security.Cryptography;
using System.Text;

namespace ERechnung.Mail;

/// <summary>
/// Schutz von Zugangsdaten (E-Mail-Passwort) gegen Auslesen der Einstellungsdatei.
/// Windows: DPAPI-Verschlüsselung an den Rechner gebunden — das Passwort liegt
/// nie im Klartext auf der Platte. Andere Plattformen werden nicht unterstützt.
/// </summary>
public static class Geheimnis
{
    /// <summary>Entropie verhindert, dass andere Programme die Daten entschlüsseln können.</summary>
    private static readonly byte[] Entropie = "ERechnung.Mail.v1"u8.ToArray();

    /// <summary>Verschlüsselt den Klartext. Wirft <see cref="PlatformNotSupportedException"/> außerhalb von Windows.</summary>
    public static string Verschluesseln(string klartext)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Die Passwortverschlüsselung erfordert Windows.");
        return Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(klartext), Entropie, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// Entschlüsselt. Gibt <c>null</c> zurück, wenn die Zeichenkette leer oder nicht entschlüsselbar ist
    /// (anderer Rechner, manipuliert) oder nicht unter Windows gearbeitet wird.
    /// </summary>
    public static string? Entschluesseln(string? geschuetzt)
    {
        if (string.IsNullOrEmpty(geschuetzt) || !OperatingSystem.IsWindows())
            return null;
        try
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(geschuetzt), Entropie, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
