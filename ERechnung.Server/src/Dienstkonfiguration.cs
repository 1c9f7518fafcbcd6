/*
 * Stores the service's settings as indented JSON in dienst.json inside a shared application-data
 * folder. Laden returns null when the file is missing, unreadable or not valid JSON. Speichern
 * creates the folder first.
 */
using System.Text.Json;

namespace ERechnung.Server;

/// <summary>Betriebsdaten für den Dienst, abgelegt in C:\ProgramData\SelvoNix\dienst.json.</summary>
public sealed record Dienstkonfiguration(string Datenbank, int Port = Anwendung.Netz.Rpc.StandardPort)
{
    /// <summary>
    /// Settable, and Datei, Datenordner and the backup folder are computed from it on each access,
    /// so changing it moves all of them.
    /// </summary>
    public static string Ordner { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvoNix");

    public static string Datei => Path.Combine(Ordner, "dienst.json");

    /// <summary>Ordner für die Daten des Dienstes selbst.</summary>
    public static string Datenordner => Path.Combine(Ordner, "Daten");

    public static Dienstkonfiguration? Laden()
    {
        try
        {
            // A file that contains the JSON literal null also yields null here.
            return File.Exists(Datei) ? JsonSerializer.Deserialize<Dienstkonfiguration>(File.ReadAllText(Datei)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Speichern()
    {
        Directory.CreateDirectory(Ordner);
        File.WriteAllText(Datei, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
