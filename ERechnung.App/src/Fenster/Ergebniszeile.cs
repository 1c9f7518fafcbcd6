namespace ERechnung.App.Fenster;

/// <summary>Eine Ergebniszeile: Zeile, Aktion, Beschreibung, Meldungen sowie die Kennzeichen für Fehler und Auffälligkeit.</summary>
public sealed record Ergebniszeile(int Zeile, string Aktion, string Beschreibung, string Meldungen, bool IstFehler,
                                   bool Auffaellig);
