namespace ERechnung.Anwendung;

/// <summary>
/// Ein Tabinhalt, der seine Daten gesondert speichert.
/// </summary>
public interface ITabInhalt
{
    string Schluessel { get; }

    bool IstGeaendert { get; }

    Task<bool> SpeichernAsync();
}

public enum Schliessfrage { Speichern, Verwerfen, Abbrechen }
