namespace ERechnung.Core.Model;

/// <summary>
/// Historisierte frühere Anschrift eines Kunden: die aktuelle Anschrift
/// steht direkt am Kunden, jede abgelöste Fassung mit ihrer Gültigkeit hier.
/// </summary>
public class Kundenanschrift : Entitaet
{
    public int KundeId { get; set; }
    /// <summary>Bis zu diesem Tag gültig.</summary>
    public DateOnly GueltigBis { get; set; }

    public string? Firmenname { get; set; }
    public string? Anrede { get; set; }
    public string? Vorname { get; set; }
    public string? Nachname { get; set; }
    public string? Adresszusatz { get; set; }
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string Land { get; set; } = "DE";

    public Anschrift AlsAnschrift() => new(Firmenname, Anrede,
        Vorname, Nachname, Adresszusatz, Strasse, Plz, Ort, Land);

    public string Anzeigename =>
        string.IsNullOrWhiteSpace(Firmenname)
            ? string.Join(" ", new[] { Vorname, Nachname }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : Firmenname!;
}
