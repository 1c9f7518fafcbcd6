using ERechnung.Core.Export;
using ERechnung.Core.Model;

namespace ERechnung.Export.Datev;

/// <summary>
/// Angaben für die Kopfzeile der EXTF-Datei.
/// </summary>
public sealed record ExtfKopf(Firma Firma, DateOnly Von, DateOnly Bis, DateTime Erzeugt,
    string Benutzer, Exporteinstellungen Einstellungen);
