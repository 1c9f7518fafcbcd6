using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

// <summary>Filter fuer die Beleguebersicht.</summary>
public sealed record Belegfilter
{
    public Belegart? Art { get; init; }
    public Belegstatus? Status { get; init; }
    public int? Jahr { get; init; }
    /// <summary>Freitext: Nummer, Kunde, Projekt oder Auftrag.</summary>
    public string? Suchtext { get; init; }
    public int? KundeId { get; init; }
    /// <summary>Auf Abo-Rechnungen (aus Sammellauf) einschraenken.</summary>
    public bool NurAbo { get; init; }
    /// <summary>Sicherheitsobergrenze der Trefferliste.</summary>
    public int Max { get; init; } = 2000;
}
