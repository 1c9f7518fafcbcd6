namespace ERechnung.Core.Model;

/// <summary>
/// Wie der Leistungszeitraum auf Rechnung erscheint
/// (§ 14 Abs. 4 Nr. 6 UStG).
/// </summary>
public enum Leistungsangabe
{
    /// <summary>Ein einzelner Tag.</summary>
    Datum = 0,
    /// <summary>Beliebiger Zeitraum.</summary>
    Zeitraum = 1,
    /// <summary>Ein oder mehrere ganze Kalendermonate.</summary>
    Monat = 2,
    /// <summary>Ganze Kalenderwochen. Jede Woche beginnt am Montag und endet am Sonntag.</summary>
    Kalenderwoche = 3,
}
