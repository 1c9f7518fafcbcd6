using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

// <summary>Ergebnis von IDatenzugriff.LayoutSpeichernAsync: Layout plus Pflichtstellen-Hinweise.</summary>
public sealed record LayoutSpeicherergebnis(Formularlayout Layout, IReadOnlyList<Pruefmeldung> Hinweise);
