using ERechnung.Core.Model;

namespace ERechnung.Core.Export;

/// <summary>Eine Buchungszeile eines Exportbelegs.</summary>
public sealed record Buchungszeile(
    decimal Betrag,
    decimal Netto,
    decimal SteuerProzent,
    Steuerkategorie Kategorie,
    string SteuerLand,
    int? Konto,
    int? BuSchluessel,
    string? Text,
    string? Kostenstelle);

/// <summary>
/// Eine Rechnung mit den Buchungszeilen, die daraus entstehen.
/// </summary>
public sealed record Exportbeleg(
    Beleg Beleg,
    IReadOnlyList<Buchungszeile> Zeilen,
    DateOnly? BezahltAm,
    string? BezugNummer,
    IReadOnlyList<string> Fehler,
    IReadOnlyList<string> Hinweise)
{
    /// <summary>Summe der Beträge aller Buchungszeilen.</summary>
    public decimal Summe => Zeilen.Sum(z => z.Betrag);

    public bool IstKorrektur => Beleg.Art == Belegart.Rechnungskorrektur || Summe < 0m;

    public bool Exportierbar => Fehler.Count == 0;

    public string Kundenname => string.IsNullOrWhiteSpace(Beleg.EmpfaengerFirma) ? Beleg.EmpfaengerName ?? "" : Beleg.EmpfaengerFirma;

    /// <summary>Letzter Leistungstag, sonst der erste.</summary>
    public DateOnly? Leistungsdatum => Beleg.LeistungsdatumBis ?? Beleg.LeistungsdatumVon;
}
