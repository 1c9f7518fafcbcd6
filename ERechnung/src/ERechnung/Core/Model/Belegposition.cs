/*
 * Stores one line of a Beleg, placed by Reihenfolge under BelegId, with its price, discount, tax
 * and account values kept on the line itself. UebernehmeSteuersatz fills the tax fields from a
 * Steuersatz.
 */
namespace ERechnung.Core.Model;

/// <summary>Position eines Belegs; Kopie der Artikelstammdaten verhindert rückwirkende Änderungen.</summary>
public class Belegposition : Entitaet
{
    public int BelegId { get; set; }
    public int Reihenfolge { get; set; }
    public Positionsart Art { get; set; }
    public string? Artikelnummer { get; set; }
    public int? ArtikelId { get; set; }
    public string Bezeichnung { get; set; } = "";
    public string? Langtext { get; set; }
    /// <summary>
    /// A new line defaults to quantity 1 in unit "H87", which Einheiten.Liste names "Stück".
    /// </summary>
    public decimal Menge { get; set; } = 1;
    public string Einheit { get; set; } = "H87";
    public decimal EinzelpreisNetto { get; set; }
    public decimal? RabattProzent { get; set; }
    public decimal? RabattBetrag { get; set; }

    // Steuer
    public int? SteuersatzId { get; set; }
    public decimal SteuerProzent { get; set; }
    public Steuerkategorie SteuerKategorie { get; set; }
    public string? BefreiungsgrundCode { get; set; }
    public string? BefreiungsgrundText { get; set; }
    public string? SteuerHinweistext { get; set; }
    public string SteuerLand { get; set; } = "DE";

    // Buchhaltung
    public int? Erloeskonto { get; set; }
    public int? BuSchluessel { get; set; }
    public string? Kostenstelle { get; set; }

    // Bezug zu früherem Beleg (Abschlagsverrechnung, Abrechnung)
    public int? BezugBelegId { get; set; }

    /// <summary>
    /// Overwrites every tax field and BuSchluessel from s, but sets Erloeskonto only while the line
    /// has none yet.
    /// </summary>
    public void UebernehmeSteuersatz(Steuersatz s, Kontenrahmen rahmen)
    {
        SteuersatzId = s.Id;
        SteuerProzent = s.Prozent;
        SteuerKategorie = s.Kategorie;
        BefreiungsgrundCode = s.BefreiungsgrundCode;
        BefreiungsgrundText = s.BefreiungsgrundText;
        SteuerHinweistext = s.Hinweistext;
        SteuerLand = s.Land;
        // With ??=, an Erloeskonto already on the line is kept, and s.Erloeskonto(rahmen) is only
        // called when the line's value is null.
        Erloeskonto ??= s.Erloeskonto(rahmen);
        BuSchluessel = s.BuSchluessel;
    }
}
