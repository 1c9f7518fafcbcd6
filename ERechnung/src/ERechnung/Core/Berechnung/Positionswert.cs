using ERechnung.Core.Model;

namespace ERechnung.Core.Berechnung;

/// <summary>
/// Abgeleiteter (nicht serialisierter) Wert je Rechnungsposition.
/// </summary>
/// <param name="Reihenfolge">Positionsnummer (1-basiert).</param>
/// <param name="Art">Positionsart.</param>
/// <param name="Brutto">Betrag × Menge, vor Abzügen.</param>
/// <param name="Rabatt">Summe der abzugsfähigen Zeilenabzüge.</param>
/// <param name="Netto">LineTotalAmount (BT-131) – Grundlage der Steueraufschlüsselung.</param>
public sealed record Positionswert(
    int Reihenfolge,
    Positionsart Art,
    decimal Brutto,
    decimal Rabatt,
    decimal Netto);
