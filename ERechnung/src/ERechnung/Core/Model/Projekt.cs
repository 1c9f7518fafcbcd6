namespace ERechnung.Core.Model;

/// <summary>
/// Projekt / Bauvorhaben eines Kunden, dem mehrere Rechnungen zugeordnet
/// werden können.
/// </summary>
public class Projekt : Entitaet
{
    public int KundeId { get; set; }
    public Kunde? Kunde { get; set; }
    public string Nummer { get; set; } = "";

    public string Bezeichnung { get; set; } = "";
    public string? Kostenstelle { get; set; }

    /// <summary>Netto-Auftragssumme. Null = keine Summe hinterlegt.</summary>
    public decimal? AuftragssummeNetto { get; set; }

    /// <summary>Gibt an, ob die Schlussrechnung gestellt ist.</summary>
    public bool Schlussgerechnet { get; set; }
}
