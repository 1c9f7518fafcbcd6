/*
 * Fixed key names for the settings table, plus a builder that joins printer and document type,
 * e.g. printer "X" with Belegart.Rechnung gives "Druck.Briefkopf.X.Rechnung".
 */
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>Schlüsselnamen aus der Einstellungstabelle.</summary>
public static class Einstellungsschluessel
{
    /// <summary>
    /// The demo workspace stores its archive folder path under this key.
    /// </summary>
    public const string Archivordner = "Archiv.Ordner";
    public const string ERechnungsformat = "ERechnung.Format";
    public const string Export = "Export.Einstellungen";

    /// <summary>Briefkopfanpassung je Drucker und Belegart.</summary>
    public static string DruckBriefkopf(string drucker, Belegart art) => $"Druck.Briefkopf.{drucker}.{art}";
}
