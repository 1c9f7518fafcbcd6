using ERechnung.Core.Berechnung;

namespace ERechnung.Anwendung;

/// <summary>Vollständigkeits- oder Plausibilitätsprüfung hat Meldungen der Schwere <see cref="Schwere.Fehler"/>.</summary>
public class PruefungFehlgeschlagenException(IReadOnlyList<Pruefmeldung> meldungen)
    : InvalidOperationException(string.Join(Environment.NewLine,
        meldungen.Where(m => m.Schwere == Schwere.Fehler).Select(m => m.Text)))
{
    public IReadOnlyList<Pruefmeldung> Meldungen { get; } = meldungen;
}
