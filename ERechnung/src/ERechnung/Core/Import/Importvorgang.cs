using System.Text.Json;
using ERechnung.Core.Model;

namespace ERechnung.Core.Import;

/// <summary>
/// Feld einer Importvorlage: technischer Name (so wie in der CSV-Kopfzeile erwartet), deutsche
/// Bezeichnung und Aliase (weitere zulässige Spaltennamen, auch fremdsprachige).
/// </summary>
public sealed record Importfeld(string Name, string Beschreibung, bool Pflicht, IReadOnlyList<string> Aliase);

/// <summary>Optionen einer Prüfung bzw. Übernahme.</summary>
public sealed record Importoptionen(Dublettenregel Dubletten = Dublettenregel.Ueberspringen, bool LeereWerteUebernehmen = false);

/// <summary>Ergebnis der Prüfung einer einzelnen Datenzeile: vorgesehene Aktion, Fehler und Hinweise.</summary>
public sealed class Importzeile<T> where T : Entitaet
{
    public required int Zeile { get; init; }
    public required T Daten { get; init; }
    /// <summary>Der bereits vorhandene Datensatz bei einer Dublette.</summary>
    public T Vorhanden { get; init; }
    public Importaktion Aktion { get; set; }
    public bool Uebernehmen => Aktion is Importaktion.Neu or Importaktion.Aktualisieren;
    public List<string> Fehler { get; } = [];
    public List<string> Hinweise { get; } = [];
    /// <summary>Kurzbeschreibung (z.&nbsp;B. der erkannte Datensatz) für die Meldungsliste.</summary>
    public string Beschreibung { get; set; } = "";
}

public sealed record Importpruefung<T>(IReadOnlyList<Importzeile<T>> Zeilen, IReadOnlyList<string> Allgemein) where T : Entitaet
{
    public int Neu => Zeilen.Count(z => z.Aktion == Importaktion.Neu);
    public int Aktualisiert => Zeilen.Count(z => z.Aktion == Importaktion.Aktualisieren);
    public int Uebersprungen => Zeilen.Count(z => z.Aktion == Importaktion.Ueberspringen);
    public int Fehlerhaft => Zeilen.Count(z => z.Aktion == Importaktion.Fehler);
    /// <summary>Die zu schreibenden Datensätze (neu + aktualisiert), in Tabellenreihenfolge.</summary>
    public IReadOnlyList<T> Uebernahme => Zeilen.Where(z => z.Uebernehmen).Select(z => z.Daten).ToList();
}
