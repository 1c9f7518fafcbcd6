using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>Eine offene Rechnung der Sicht OP (Offene Posten).</summary>
public sealed record OpZeile(
    int BelegId,
    Belegart Art,
    string Nummer,
    DateOnly Datum,
    int? KundeId,
    string? Kunde,
    string? Kundennummer,
    decimal Zahlbetrag,
    decimal Netto,
    decimal Bezahlt,
    decimal Einbehalten,
    decimal Offen,
    decimal Anmahnbar,
    DateOnly Faelligkeit,
    int TageUeberfaellig,
    int? Mahnstufe,
    DateOnly? LetzteMahnungAm,
    Belegstatus Status)
{
    public bool IstOffen => Offen > 0.005m;
    public bool IstUeberfaellig => IstOffen && TageUeberfaellig > 0;
    public bool IstTeilbezahlt => IstOffen && Bezahlt > 0.005m;
    /// <summary>Nur das Netto wurde bezahlt, der Einbehalt ist noch offen.</summary>
    public bool NettoStattBrutto => IstOffen && Netto != Zahlbetrag
                                 && Math.Abs(Bezahlt - Netto) < 0.005m;
}

/// <summary>Auftrag für eine Sammelmahnung: mehrere Rechnungen, dieselbe Stufe.</summary>
public sealed record Mahnauftrag(
    IReadOnlyList<int> RechnungIds,
    int Stufe,
    bool Gebuehr,
    bool Zinsen,
    bool Pauschale,
    DateOnly Stichtag);
