namespace ERechnung.Anwendung;

/// <summary>
/// Ein Prüffall für die ZUGFeRD-Prüfung: Kennung, Bezeichnung, Prüfung und die zugehörigen PDF-Dateien.
/// </summary>
/// <param name="Nr">Kennung des Prüffalls.</param>
/// <param name="Titel">Bezeichnung des Prüffalls.</param>
/// <param name="Pruefung">Die anzuwendende Prüfung.</param>
/// <param name="Dateien">Pfade der zu prüfenden PDF-Dateien.</param>
public sealed record Prueffall(string Nr, string Titel, string Pruefung, IReadOnlyList<string> Dateien);
