namespace ERechnung.Core.Model;

/// <summary>
/// Anschrift eines Kunden zu einem bestimmten Zeitpunkt.
/// </summary>
public sealed record Anschrift(
    string? Firmenname,
    string? Anrede,
    string? Vorname,
    string? Nachname,
    string? Adresszusatz,
    string Strasse,
    string Plz,
    string Ort,
    string Land);
