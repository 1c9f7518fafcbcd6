/*
 * Holds the log filter, whose row cap defaults to 5000, and the archive-check result, which is in
 * order exactly when no problems are listed.
 */
namespace ERechnung.Anwendung;

/// <summary>
/// Filter für die Protokollansicht: Zeitraum, Suchtext und Höchstzahl der Zeilen.
/// </summary>
public sealed record Protokollfilter(DateOnly? Von = null, DateOnly? Bis = null, string? Suchtext = null, int Max = 5000);
/// <summary>Ergebnis einer Archivprüfung: Zahl der geprüften Einträge und gefundene Probleme.</summary>
public sealed record Archivpruefung(int Geprueft, IReadOnlyList<string> Probleme)
{
    public bool InOrdnung => Probleme.Count == 0;
}
