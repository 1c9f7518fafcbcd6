namespace ERechnung.Anwendung;

using System;
using System.Collections.Generic;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;

/// <summary>Übersichtszeile eines Projekts mit Auftragssumme und den Summen seiner Abschlagsrechnungen.</summary>
public sealed record Projektzeile(int Id, string Nummer, string Bezeichnung, int KundeId, string Kunde,
    decimal? Auftragssumme, int AnzahlAbschlaege, decimal AbschlaegeNetto, decimal AbschlaegeBrutto, decimal AbschlaegeBezahlt, decimal? RestNetto, bool Schlussgerechnet);

/// <summary>Auftrag für eine Abschlagsrechnung zu einem Projekt, als Nettobetrag oder Prozentsatz.</summary>
public sealed record Abschlagauftrag(int ProjektId, decimal? BetragNetto = null, decimal? Prozent = null, int? SteuersatzId = null);

public sealed record Abschlagzeile(int Id, int? AbschlagNummer, string Nummer, DateOnly Datum,
    decimal Netto, decimal Steuer, decimal Brutto, decimal Bezahlt, Belegstatus Status, bool Zugeordnet)
{
    /// <summary>Die Zeile zu einer Abschlagsrechnung mit dem schon bezahlten Betrag.</summary>
    public Abschlagzeile(Beleg b, decimal bezahlt) : this(b.Id, b.AbschlagNummer, b.Nummer ?? "", b.Datum,
        b.SummeNetto, b.SummeSteuer, b.SummeBrutto, bezahlt, b.Status, b.VerrechnetInBelegId != null)
    {
    }

    public bool IstBezahlt => Bezahlt >= Brutto - 0.005m;
}

public sealed record Duplizierergebnis(IReadOnlyList<Beleg> Belege, IReadOnlyList<Pruefmeldung> Hinweise);
