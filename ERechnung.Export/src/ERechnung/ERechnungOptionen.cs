using System;
using System.Collections.Generic;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;

namespace ERechnung.Export.ERechnung;

// Die im Dokument codierten Typcodes je Belegart. Welcher Beleg wie codiert wird,
// ist eine Einzelentscheidung und liegt darum in der Konfiguration.
public sealed record Typcodes
{
    public int Rechnung { get; init; } = 380;
    public int Abschlagsrechnung { get; init; } = 326;
    /// <summary>
    /// Final and partial-final invoices share code 380 with the plain invoice, so the type code
    /// alone does not tell them apart.
    /// </summary>
    public int Schlussrechnung { get; init; } = 380;
    public int Teilschlussrechnung { get; init; } = 380;
    public int Rechnungskorrektur { get; init; } = 384;
    public int Gutschrift { get; init; } = 389;

    /// <summary>
    /// Any document kind not listed here throws, so only these six kinds can be exported as an
    /// e-invoice.
    /// </summary>
    public int Fuer(Belegart art) => art switch
    {
        Belegart.Rechnung => Rechnung,
        Belegart.Abschlagsrechnung => Abschlagsrechnung,
        Belegart.Schlussrechnung => Schlussrechnung,
        Belegart.Teilschlussrechnung => Teilschlussrechnung,
        Belegart.Rechnungskorrektur => Rechnungskorrektur,
        Belegart.Gutschrift => Gutschrift,
        _ => throw new InvalidOperationException($"{art} ist keine E-Rechnung.")
    };
}

// Verweis auf eine frühere Rechnung: Schlussrechnung verweist auf ihre Abschläge,
// Korrektur/Gutschrift auf die Ursprungsrechnung.
public sealed record Rechnungsverweis(
    string Nummer,
    DateOnly Datum,
    Belegart Art = Belegart.Rechnung,
    decimal Netto = 0,
    decimal Steuer = 0,
    decimal Brutto = 0,
    int? AbschlagNummer = null,
    // Aufschlüsselung (Satz → USt-Betrag)
    IReadOnlyDictionary<decimal, decimal>? SteuerJeSatz = null);

// Optionen des Exporters für die eingebettete XML-Rechnung: Format, Typcodes,
// Belegverweise und Layout.
public sealed record ERechnungOptionen
{
    public ERechnungsformat Format { get; init; }
    public Typcodes Typcodes { get; init; } = new();
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can read it without a null check.
    /// </summary>
    public IReadOnlyList<Rechnungsverweis> Verweise { get; init; } = [];
    public Layoutdefinition? Layout { get; init; }
}
