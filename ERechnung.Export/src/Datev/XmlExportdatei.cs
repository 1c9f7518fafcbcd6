using System.Collections.Generic;

namespace ERechnung.Export.Datev;

/// <summary>
/// XML-Exportdatei inkl. der entsprechenden Manifest-Datei.
/// </summary>
/// <param name="Dateiname">Gesamt-Dateiname der Exportdatei</param>
/// <param name="Inhalt">Bytes der ZIP-Datei</param>
/// <param name="AnzahlBelege">Anzahl der exportierten Belege</param>
/// <param name="Summe">kumulierter Wert der Belegsummen</param>
/// <param name="Dateien">Dateinamen der in der ZIP-Datei enthaltenen Datev-XML-Dateien</param>
public sealed record XmlExportdatei(string Dateiname, byte[] Inhalt, int AnzahlBelege, decimal Summe, IReadOnlyList<string> Dateien);
