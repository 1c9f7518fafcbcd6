using System.IO;

namespace ERechnung.App.Infrastruktur;

/// <summary>
/// Technisches Protokoll der ungefangenen Ausnahmen. Liegt im lokalen Anwendungsordner des
/// Benutzerprofils; wird die Datei größer als 2 MB, beginnt sie neu. Schlägt das Schreiben
/// fehl, bleibt das bisherige Verhalten (nur die Meldung am Bildschirm).
/// </summary>
public static class Fehlerprotokoll
{
    public static string Pfad { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OBVOLIN-Kontor", "fehler.log");

    public static void Schreiben(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Pfad)!);
            if (File.Exists(Pfad) && new FileInfo(Pfad).Length > 2_000_000) File.Delete(Pfad);
            File.AppendAllText(Pfad, $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} ====\n{ex}\n\n");
        }
        catch { /* Protokoll ist Zusatznutzen, kein zweiter Fehlerpunkt */ }
    }
}
