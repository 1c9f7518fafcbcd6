using System.Globalization;
using ERechnung.Core.Model;

namespace ERechnung.Core.Import;

/// <summary>
/// Schlägt fortlaufende Kundennummern vor.
///
/// Der Vorschlag beginnt bei 10001 oder oberhalb der höchsten bereits
/// vergebenen Nummer und überspringt belegte Nummern.
/// </summary>
public sealed class Nummernvorschlag
{
    private long _naechste = 10001L;
    private readonly HashSet<long> _belegt = [];

    /// <summary>
    /// Erfasst wird über den gesamten Bestand, auch über die Filter der Liste
    /// hinaus. Sonst bekommt ein ausgeblendeter Kunde dieselbe Nummer wie der
    /// neue.
    /// </summary>
    public Nummernvorschlag(IEnumerable<Kunde> bestand) => Belegt(bestand);

    public void Belegt(IEnumerable<Kunde> kunden)
    {
        foreach (var kunde in kunden)
            if (kunde.Debitorennummer is { } n)
            {
                _belegt.Add(n);
                // Muster-Kunden setzen die Konvention nicht fort.
                if (!kunde.IstMuster)
                    _naechste = Math.Max(_naechste, n + 1);
            }
    }

    public string Kundennummer()
    {
        while (_belegt.Contains(_naechste)) _naechste++;
        _belegt.Add(_naechste);
        return (_naechste++).ToString(CultureInfo.InvariantCulture);
    }
}
