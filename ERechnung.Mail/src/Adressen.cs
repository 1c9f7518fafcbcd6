using System.Text.RegularExpressions;
using MimeKit;

namespace ERechnung.Mail;

/// <summary>E-Mail-Adressen prüfen und Empfängerlisten zerlegen.</summary>
public static partial class Adressen
{
    /// <summary>Einfache strukturelle Prüfung: MimeKit muss die Adresse parsen und sie hat Punkt in der Domain.</summary>
    [GeneratedRegex(@"^[^@\s<>]+@[^@\s<>]+\.[^@\s<>]{2,}$")]
    private static partial Regex Muster();

    public static bool IstGueltig(string? adresse)
    {
        if (string.IsNullOrWhiteSpace(adresse)) return false;
        return MailboxAddress.TryParse(adresse.Trim(), out var mb) && Muster().IsMatch(mb.Address);
    }

    /// <summary>Zerlegt „a@x.de, b@y.de; c@z.de" in eine bereinigte Liste.</summary>
    public static IReadOnlyList<string> Zerlege(string? liste)
        => string.IsNullOrWhiteSpace(liste)
            ? Array.Empty<string>()
            : liste.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                   .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Ungültige Einträge einer Liste (für die Fehlermeldung beim Senden).</summary>
    public static IReadOnlyList<string> Ungueltige(string? liste)
        => Zerlege(liste).Where(a => !IstGueltig(a)).ToList();
}
