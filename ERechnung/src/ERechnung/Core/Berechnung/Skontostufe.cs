namespace ERechnung.Core.Berechnung;

/// <summary>
/// Abgeleitete Skontostufe.
/// </summary>
/// <param name="Stufe">Stufe 1..n.</param>
/// <param name="Prozent">Skontosatz.</param>
/// <param name="Tage">Skontofrist in Tagen.</param>
/// <param name="Bis">Datum der Stufe.</param>
/// <param name="Betrag">Skontoabzug.</param>
/// <param name="Zahlbetrag">Restbetrag bei Zahlung bis <paramref name="Bis"/>.</param>
public sealed record Skontostufe(
    int Stufe,
    decimal Prozent,
    int Tage,
    DateOnly Bis,
    decimal Betrag,
    decimal Zahlbetrag);
