namespace ERechnung.Export.Pdf;

/// <summary>
/// Ergebnis des PDF-Erzeugers: PDF/A-3-Datei und gegenchecktes XML. Bei Angeboten, Bestellungen
/// und Mahnungen fehlt das XML, da XRechnung für sie nicht vorgesehen ist.
/// </summary>
public sealed record BelegDateien(byte[] Pdf, byte[]? Xml);
