using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ERechnung.Anwendung;

/// <summary>
/// Der Hinweis „Prüfpflicht und Haftung“, der dem Programm als Text mitgegeben ist, und die Bestätigung
/// des Menschen.
///
/// <para>Die Prüfsumme hält Hinweis und Bestätigung zusammen: Eine Bestätigung zählt nur, wenn sie dieselbe
/// Prüfsumme trägt wie die eingebettete Datei. Eine Bestätigung über einen anderen Hinweis wird nicht
/// akzeptiert.</para>
/// </summary>
public static class Pruefpflicht
{
    public const string Dateiname = "Pruefpflicht-und-Haftung.txt";

    /// <summary>Der Schlüssel, unter dem die Einstellungen die Bestätigung führen.</summary>
    public const string Einstellung = "Pruefpflicht.Bestaetigt";

    public const string Bestaetigungstext =
        "Ich habe die Hinweise gelesen. Ich prüfe meine Belege vor dem Versand selbst und akzeptiere die Haftungsregelung.";

    /// <summary>Der Name der Datei, in der das Setup die Bestätigung des Hinweises ablegt.</summary>
    public const string Nachweisdatei = "pruefpflicht-bestaetigt.json";

    /// <summary>Der mitgelieferte Hinweis — als Text. Die Bytes sind der eine Gegenstand hier; daran hängt die Prüfsumme.</summary>
    public static string Text => Encoding.UTF8.GetString(Rohdaten).TrimStart('\uFEFF');

    /// <summary>Die Prüfsumme eines Hinweises: SHA-256 seiner Bytes, klein geschrieben.</summary>
    public static string PruefwertVon(byte[] daten) => Convert.ToHexStringLower(SHA256.HashData(daten));

    /// <summary>Lädt die mitgelieferte Datei — ohne sie gibt es nichts zu bestätigen.</summary>
    private static byte[] Laden()
    {
        using var strom = typeof(Pruefpflicht).Assembly.GetManifestResourceStream(Dateiname)
            ?? throw new InvalidOperationException($"Der Hinweis „{Dateiname}“ fehlt im Programm.");
        using var puffer = new MemoryStream();
        strom.CopyTo(puffer);
        return puffer.ToArray();
    }

    /// <summary>
    /// Die Orte, an denen der Nachweis gesucht wird, in der Reihenfolge, in der sie gelten: erst das Gerät,
    /// dann der einzelne Benutzer.
    /// </summary>
    public static IReadOnlyList<string> Nachweisorte =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBVOLIN-Kontor", Nachweisdatei),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBVOLIN-Kontor", Nachweisdatei),
    ];

    /// <summary>
    /// Der Setupnachweis, falls einer zu <i>diesem</i> Hinweis passt. Ein Nachweis mit einer anderen Prüfsumme
    /// gilt nicht. Unlesbare oder beschädigte Dateien werden übergangen.
    /// </summary>
    public static Setupnachweis? SetupnachweisLesen(string pruefwert, IEnumerable<string>? dateien = null)
    {
        foreach (var datei in dateien ?? Nachweisorte)
        {
            try
            {
                if (!File.Exists(datei)) continue;
                using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(datei));
                var daten = json.RootElement;

                string Als(string name) => daten.TryGetProperty(name, out var wert) && wert.ValueKind == System.Text.Json.JsonValueKind.String
                    ? wert.GetString() ?? "" : "";

                // Ein fremder Nachweis — fremde Setup-Version oder schon verändert — beweist nicht diesen Hinweis.
                if (!string.Equals(Als("sha256"), pruefwert, StringComparison.OrdinalIgnoreCase)) continue;
                var zeitpunkt = Als("bestaetigt");
                if (!DateTime.TryParse(zeitpunkt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var bestaetigt)) continue;
                return new Setupnachweis(bestaetigt, Als("benutzer"), Als("rechner"), Als("version"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        }
        return null;
    }

    /// <summary>Rohdaten der Datei — die Grundlage der Prüfsumme.</summary>
    public static byte[] Rohdaten { get; } = Laden();

    public static string Pruefwert { get; } = PruefwertVon(Rohdaten);
}

/// <summary>Die Bestätigung des Hinweises im Setup — wann, von wem, auf welchem Rechner und mit welcher Version.</summary>
public sealed record Setupnachweis(DateTime Bestaetigt, string Benutzer, string Rechner, string Version)
{
    public string Beschreibung =>
        $"im Setup am {Bestaetigt:dd.MM.yyyy HH:mm} von {Benutzer} auf {Rechner} (Version {Version})";
}

/// <summary>
/// Die vorhandene Bestätigung des Hinweises: die Prüfsumme, an der sie hängt, wann und von wem sie gegeben
/// wurde und woher sie stammt.
/// </summary>
public sealed record Pruefpflichtbestaetigung(
    string Pruefwert, 
    DateTime Zeitpunkt, 
    string Benutzer, 
    string Quelle);
