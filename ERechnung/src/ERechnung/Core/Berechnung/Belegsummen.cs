/*
 * Immutable record holding the derived totals of one document: per-line values, tax groups, net,
 * tax and gross sums, rounding, payable amount, due date and tiered cash-discount terms.
 * SkontoBetrag and SkontoBis read only the first entry of Skontostufen and return null when that
 * list is empty, which is its default.
 */
namespace ERechnung.Core.Berechnung;

/// <summary>
/// Abgeleitete Belegsummen.
/// </summary>
public sealed record Belegsummen
{
    /// <summary>
    /// Line values whose Netto feeds the tax breakdown.
    /// </summary>
    public required IReadOnlyList<Positionswert> Positionen { get; init; }

    public required IReadOnlyDictionary<int, decimal> Zwischensummen { get; init; }

    /// <summary>Je Steuer-Kategorie.</summary>
    public required IReadOnlyList<Steuergruppe> Steuergruppen { get; init; }

    public decimal SummePositionen { get; init; }
    public decimal SummeNetto { get; init; }
    public decimal SummeSteuer { get; init; }

    /// <summary>BT-112.</summary>
    public decimal SummeBrutto { get; init; }

    public decimal Vorauszahlung { get; init; }

    /// <summary>BT-114.</summary>
    public decimal Rundungsbetrag { get; init; }

    /// <summary>BT-115.</summary>
    public decimal Zahlbetrag { get; init; }

    /// <summary>BT-9.</summary>
    public DateOnly? Faelligkeit { get; init; }

    /// <summary>Nettozahlungsziel in Tagen.</summary>
    public int? ZielTage { get; init; }

    /// <summary>Gestufte Skonto-Konditionen.</summary>
    public IReadOnlyList<Skontostufe> Skontostufen { get; init; } = [];

    /// <summary>Betrag der ersten Stufe.</summary>
    public decimal? SkontoBetrag =>
        Skontostufen.Count > 0 ? Skontostufen[0].Betrag : null;

    /// <summary>Datum der ersten Stufe.</summary>
    public DateOnly? SkontoBis =>
        Skontostufen.Count > 0 ? Skontostufen[0].Bis : null;

    public bool IstKleinbetragsrechnung { get; init; }

    public required IReadOnlyList<string> Steuerhinweise { get; init; }

    /// <summary>
    /// The parameterless constructor still requires callers to set Positionen, Zwischensummen,
    /// Steuergruppen and Steuerhinweise in an object initializer, because they are marked required.
    /// </summary>
    public Belegsummen() { }
}
