using System.Collections.Generic;

namespace ERechnung.Anwendung;

/// <summary>
/// Ergebnis der Sicherungspruefung.
/// </summary>
/// <param name="Info">Herkunft und Metadaten der geprueften Sicherung.</param>
/// <param name="Ok">Pruefung bestanden.</param>
/// <param name="Meldungen">Hinweise; bei Ok == false grund sprechend.</param>
public sealed record Sicherungspruefung(
    Sicherungsinfo Info,
    bool Ok,
    IReadOnlyList<string> Meldungen);
