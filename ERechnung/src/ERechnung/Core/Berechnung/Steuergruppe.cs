using ERechnung.Core.Model;

namespace ERechnung.Core.Berechnung;

/// <summary>Steuergruppe (Steuersatz bzw. Befreiung) eines Belegs.</summary>
public sealed record Steuergruppe(Steuerkategorie Kategorie, decimal Prozent, decimal Basis, decimal Steuer, string? BefreiungsgrundCode, string? BefreiungsgrundText, string? Hinweistext);
