namespace ERechnung.Core.Model;

/// <summary>Jede Versandaktion wird protokolliert (GoBD: Nachvollziehbarkeit).</summary>
public class Versandprotokoll : Entitaet
{
    public int BelegId { get; set; }
    public DateTime Zeitpunkt { get; set; }
    public string Benutzer { get; set; } = "";
    public string An { get; set; } = "";
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string Betreff { get; set; } = "";
    public string Anhaenge { get; set; } = "";
    public bool Erfolgreich { get; set; }
    public string? Fehlermeldung { get; set; }

    /// <summary>Versand über das Mailprogramm.</summary>
    public bool UeberMailprogramm { get; set; }

    /// <summary>Zugehörige Übergabe an das Mailprogramm.</summary>
    public int? UebergabeId { get; set; }
}
