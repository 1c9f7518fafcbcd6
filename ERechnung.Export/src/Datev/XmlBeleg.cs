using ERechnung.Core.Export;

namespace ERechnung.Export.Datev;

/// <summary>Ein Beleg für den DATEV-Export mit seinen Bild-Anhängen (<see cref="Bilder"/>:
/// Dateiname + Bytes).</summary>
public sealed record XmlBeleg(Exportbeleg Daten, IReadOnlyList<(string Dateiname, byte[] Bytes)> Bilder);
