using ERechnung.Anwendung;

namespace ERechnung.Anwendung;

/// <summary>
/// Eingaben, die die Prüfung abweisen muss – mehrere auf einmal.
/// </summary>
public class EingabeFehlerException(IReadOnlyList<string> fehler)
    : InvalidOperationException(string.Join(Umbruch.Normalisieren, fehler))
{
    /// <summary>
    /// Die einzelnen Meldungen.
    /// </summary>
    public IReadOnlyList<string> Fehler { get; } = fehler;
}

/// <summary>
/// Eine Eingabe, die am Eingang begrenzt gehört – falsch ist sie nicht, und still abgeschnitten
/// wird sie nicht.
/// </summary>
public class LizenzFehlerException(string meldung)
    : EingabeFehlerException([meldung]);
