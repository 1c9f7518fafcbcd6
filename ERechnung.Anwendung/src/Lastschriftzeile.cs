#pragma warning disable CS9113 // Parameter is unread.
namespace ERechnung.Anwendung;

/// <summary>
/// Eine Zeile in der Lastschriftübersicht.
/// </summary>
/// <param name="BelegId">Verweis auf den Beleg.</param>
/// <param name="Nummer">Die Rechnungsnummer.</param>
/// <param name="Kunde">Wer bezahlt.</param>
/// <param name="Datum">Belegdatum.</param>
/// <param name="Einzugsdatum">Datum des Einzugs.</param>
/// <param name="Betrag">Der einzuziehende Betrag.</param>
/// <param name="Mandat">Mandatsreferenz.</param>
/// <param name="InDatei">Zeitpunkt, zu dem der Beleg in eine Lastschriftdatei
/// aufgenommen wurde.</param>
/// <param name="Bezahlt">Ob der Beleg bereits bezahlt ist.</param>
public sealed record Lastschriftzeile(
    int BelegId,
    string Nummer,
    string Kunde,
    DateOnly Datum,
    DateOnly Einzugsdatum,
    decimal Betrag,
    string? Mandat,
    DateTime? InDatei,
    bool Bezahlt);
