using ERechnung.Core.Export;
using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Eine Zeile der Exportvorschau: ein Beleg mit seinen Prüfergebnissen.</summary>
public sealed record Exportzeile(
    int BelegId,
    string Nummer,
    Belegart Art,
    DateOnly Datum,
    string Kunde,
    decimal Betrag,
    string Konten,
    bool BereitsExportiert,
    IReadOnlyList<string> Meldungen,
    bool Fehler,
    bool Enthalten)
{
    /// <summary>Die Meldungen zeilenweise, für die Tabelle.</summary>
    public string Meldungstext => string.Join("\n", Meldungen);
}

/// <summary>Eine Zeile der Steuersummenprüfung.</summary>
public sealed record Exportsumme(
    int? Konto,
    decimal SteuerProzent,
    Steuerkategorie Kategorie,
    decimal Netto,
    decimal Brutto);

/// <summary>Was ein Export tun würde – ohne dass er etwas tut.</summary>
public sealed record Exportvorschau(
    IReadOnlyList<Exportzeile> Zeilen,
    IReadOnlyList<string> Allgemein,
    IReadOnlyList<Exportsumme> Summen);

/// <summary>Eine Datei eines Exports: Name (mit Unterordner) und Inhalt.</summary>
public sealed record Exportdatei(string Name, byte[] Inhalt);

/// <summary>Das Ergebnis eines Exports: die Dateien, die Zahlen dazu.</summary>
public sealed record Exportergebnis(
    IReadOnlyList<Exportdatei> Dateien,
    int Anzahl,
    decimal Summe,
    int Ausgelassen)
{
    /// <summary>
    /// Legt die Dateien in einen Ordner. Gibt die geschriebenen Wege zurück.
    /// </summary>
    public IReadOnlyList<string> Speichern(string ordner)
    {
        Directory.CreateDirectory(ordner);
        return [.. Dateien.Select(d =>
        {
            var weg = Path.Combine(ordner, d.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(weg)!);
            File.WriteAllBytes(weg, d.Inhalt);
            return weg;
        })];
    }

    /// <summary>Der Ort, den ein Export vorschlägt – je nachdem, wohin er soll.</summary>
    public static string Standardordner(Exporteinstellungen e, Exportziel ziel) =>
        (ziel == Exportziel.Simba ? e.SimbaExportordner : null)
        ?? e.Exportordner
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBVOLIN-Kontor-Export");
}
