using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>Feste Angaben zu den Belegarten.</summary>
public static class Belegdaten
{
    /// <summary>Belegarten, in die ein Beleg dupliziert bzw. umgewandelt werden kann.</summary>
    public static IReadOnlyList<Belegart> Arten { get; } =
    [
        Belegart.Angebot, Belegart.Auftragsbestaetigung, Belegart.Lieferschein, Belegart.Rechnung,
        Belegart.Abschlagsrechnung, Belegart.Rechnungskorrektur,
    ];
}
