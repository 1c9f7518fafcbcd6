namespace ERechnung.Core.Belege;

/// <summary>
/// Fristen der Archivierung (§ 147 AO): Die Frist endet am Ende des Kalenderjahres, das die angegebene Anzahl
/// Jahre nach dem Belegjahr liegt.
/// </summary>
public static class Aufbewahrung
{
    /// <summary>Fristende (31.12.), bis zu dem Belege aufbewahrt werden müssen.</summary>
    public static DateOnly Bis(DateOnly belegdatum, int jahre) => new(belegdatum.Year + jahre, 12, 31);

    /// <summary>Liefert <see langword="true"/> wenn der Beleg nach Ablauf der Aufbewahrungsfrist löschbar ist.</summary>
    public static bool IstAbgelaufen(DateOnly belegdatum, int jahre, DateOnly heute) => heute > Bis(belegdatum, jahre);
}
