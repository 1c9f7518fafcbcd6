using ERechnung.Core.Mahnwesen;

namespace ERechnung.Anwendung;

// <summary>Mahnstufen, Basiszinsen und Regelzahlungsfrist des Mahnlaufs.</summary>
public sealed record Mahneinstellungen(
    IReadOnlyList<Mahnstufe> Stufen,
    IReadOnlyList<Basiszins> Basiszinsen,
    int Zahlungsfrist,
    bool ZinsenBerechnen,
    bool PauschaleBerechnen);
