namespace ERechnung.Core.Import;

/// <summary>Eine eingelesene CSV-Zeile. <paramref name="Nummer"/> ist die Zeilennummer
/// (für Rückmeldungen wie „Zeile 5: …“).</summary>
public sealed record CsvZeile(int Nummer, IReadOnlyList<string> Werte);

/// <summary>Eine eingelesene CSV-Datei mit Spaltenköpfen, Zeilen, Trennzeichen und Kodierung.</summary>
public sealed record CsvDatei(IReadOnlyList<string> Spalten, IReadOnlyList<CsvZeile> Zeilen,
    char Trennzeichen, string Kodierung);
