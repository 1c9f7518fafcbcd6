using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>Ein Eintrag der Mahnliste: ueberfaellige Rechnung samt Stufenvorschlag.</summary>
public sealed record Mahnvorschlag(
    int RechnungId,
    Belegart Art,
    string Nummer,
    int? KundeId,
    string Kunde,
    DateOnly Datum,
    DateOnly Faelligkeit,
    decimal Zahlbetrag,
    decimal Offen,
    int TageUeberfaellig,
    int? AktuelleStufe,
    DateOnly? LetzteMahnungAm,
    Mahnstufe? NaechsteStufe,
    bool IstUnternehmer,
    decimal Einbehalten = 0m);
