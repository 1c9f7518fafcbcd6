namespace ERechnung.Core.Model;

/// <summary>Zahlungsbuchung zu einem Beleg.</summary>
public class Zahlung : Entitaet
{
    public int BelegId { get; set; }
    public DateOnly Datum { get; set; }
    public decimal Betrag { get; set; }
    public decimal Skonto { get; set; }
    public string? Bemerkung { get; set; }
    public Zahlungsart Art { get; set; }
    public DateOnly? FaelligAm { get; set; }
    public int? StornoVonId { get; set; }
    public bool Storniert { get; set; }

    /// <summary>Alles außer einem Einbehalt mindert den offenen Betrag.</summary>
    public bool MindertOffen => Art is not Zahlungsart.Einbehalt;
}
