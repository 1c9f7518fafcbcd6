/*
 * Builds fresh Core test data on every call: a company with bank and creditor details, service
 * positions in tax category S, and a one-position invoice, so tests may change what they get.
 */
using ERechnung.Core.Model;

namespace ERechnung.Tests.Core;

/// <summary>Belege und Firmen, wie sie die Tests unter Core brauchen.</summary>
internal static class Belege
{
    public const string Iban = "DE89370400440532013000";

    public static Firma Firma() => new()
    {
        Name = "Nordlicht Handel GmbH", Strasse = "Musterstr. 1", Plz = "12345", Ort = "Musterstadt",
        Bankname = "Commerzbank", Iban = Iban, Bic = "COBADEFFXXX", GlaeubigerId = "DE98ZZZ09999999999",
    };

    /// <summary>
    /// nr sets both the Reihenfolge and the label "Pos nr".
    /// </summary>
    public static Belegposition Leistung(int nr, decimal menge, decimal preis, decimal prozent) => new()
    {
        Reihenfolge = nr, Art = Positionsart.Leistung, Bezeichnung = "Pos " + nr,
        Menge = menge, EinzelpreisNetto = preis, SteuerProzent = prozent, SteuerKategorie = Steuerkategorie.S,
    };

    /// <summary>Rechnung über 100,00 € netto zu 19 % (119,00 € brutto), 14 Tage Ziel.</summary>
    public static Beleg Rechnung() => new()
    {
        Art = Belegart.Rechnung, Nummer = "RE-2026-0001", Datum = new DateOnly(2026, 3, 2),
        KundeKundennummer = "10001", EmpfaengerFirma = "Muster GmbH", ZahlungszielTage = 14,
        Positionen = [Leistung(1, 1, 100m, 19m)],
    };
}
