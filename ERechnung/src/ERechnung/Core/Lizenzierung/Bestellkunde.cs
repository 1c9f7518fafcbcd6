namespace ERechnung.Core.Lizenzierung;

/// <summary>
/// Der Kunde einer Vertriebsbestellung.
/// </summary>
public sealed record Bestellkunde(
    string Firma,
    string Ansprechpartner,
    string Strasse,
    string Plz,
    string Ort,
    string Land,
    string Email,
    string? Telefon = null,
    string? UstIdNr = null);
