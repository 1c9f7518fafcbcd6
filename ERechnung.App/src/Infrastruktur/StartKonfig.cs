using System.IO;
using System.Text.Json;
using ERechnung.Core.Model;

namespace ERechnung.App.Infrastruktur;

/// <summary>
/// Rein technische Startangaben (welche Datenbank zuletzt geöffnet wurde).
/// Liegt im Anwendungsordner des Benutzerprofils, nicht neben dem Programm — so kann das
/// Programm an einem schreibgeschützten Ort (z. B. Programme) installiert werden.
/// Die fachlichen Einstellungen (Firmendaten, Formulargestaltung usw.) liegen in der Datenbank.
/// </summary>
public sealed class StartKonfig
{
    public string? LetzteDatenbank { get; set; }

    /// <summary>Zuletzt genutzte Datenbanken (neueste zuerst), für den schnellen Zugriff im Startbildschirm.</summary>
    public List<string> Zuletzt { get; set; } = [];

    /// <summary>Zuletzt am Startbildschirm angemeldeter Benutzer (für die Anmeldung im Netzwerk).</summary>
    public string? LetzterBenutzer { get; set; }

    /// <summary>Netzwerk-Zugang zur letzten Datenbank (Dienst-Adresse, Datenbank gehört dem Dienst).</summary>
    public string? NetzwerkHost { get; set; }
    public int NetzwerkPort { get; set; } = Anwendung.Netz.Rpc.StandardPort;

    /// <summary>Fingerabdruck des Dienst-Zertifikats; damit wird beim Verbinden geprüft, dass man
    /// wirklich mit „seinem“ Dienst verbunden ist.</summary>
    public string? NetzwerkFingerabdruck { get; set; }

    /// <summary>Beim Start wieder die Netzwerkverbindung statt einer Datenbankdatei öffnen.</summary>
    public bool NetzwerkZuletzt { get; set; }

    /// <summary>Kundennummern für neue Kunden automatisch vorschlagen.</summary>
    public bool KundennummerAutomatisch { get; set; }

    /// <summary>Zuletzt gewählte Vergrößerung in Prozent. Leer = Standardgröße.</summary>
    public double? Zoom { get; set; }

    /// <summary>Kompakte linke Aufgabenleiste ohne Beschriftungen.</summary>
    public bool NavigationKompakt { get; set; }

    private static string Pfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBVOLIN-Kontor", "start.json");

    /// <summary>Ordner der Vorversion (E-Rechnung); nur für die Übernahme der Verbindungsdaten.</summary>
    private static string AlterPfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ERechnung", "start.json");

    public static StartKonfig Laden()
    {
        try
        {
            var pfad = File.Exists(Pfad) ? Pfad : File.Exists(AlterPfad) ? AlterPfad : null;
            return pfad != null
                ? JsonSerializer.Deserialize<StartKonfig>(File.ReadAllText(pfad)) ?? new StartKonfig()
                : new StartKonfig();
        }
        catch { return new StartKonfig(); }
    }

    public void Speichern()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Pfad)!);
        File.WriteAllText(Pfad, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Datenbank als zuletzt verwendet merken (nach vorn in die Liste).</summary>
    public void DatenbankMerken(string pfad)
    {
        LetzteDatenbank = pfad;
        NetzwerkZuletzt = false;
        Zuletzt.RemoveAll(z => string.Equals(z, pfad, StringComparison.OrdinalIgnoreCase));
        Zuletzt.Insert(0, pfad);
        if (Zuletzt.Count > 8) Zuletzt.RemoveRange(8, Zuletzt.Count - 8);
        Speichern();
    }
}
