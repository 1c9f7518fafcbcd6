/*
 * Computes the totals for a document from its positions. BerechnePosition nets each service row.
 * Berechne walks the rows in order to build running subtotals, then groups service rows by tax
 * category and rate into tax groups. From those it derives net, tax, gross and amount payable,
 * followed by the due date and up to two cash-discount tiers. BerechneUndUebernehme runs Berechne
 * and writes the totals back onto the document. Rounding happens per row, per group tax and per
 * discount, so every total is a sum of already rounded cent values.
 */
using ERechnung.Core.Model;

namespace ERechnung.Core.Berechnung;

/// <summary>
/// Errechnet die Beleg-Summen: Positionsnetto (Menge × Einzelpreis − Rabatt, kaufmännisch
/// gerundet), Zwischensummen, Steuergruppen nach Steuerkategorie/Steuersatz,
/// Brutto, Vorauszahlung, Rundungsbetrag, Zahlbetrag und das gestaffelte Skonto.
/// </summary>
public static class Belegrechner
{
    /// <summary>Kleinbetragsrechnung-Grenze nach §33 UStDV, in den definierten Fällen.</summary>
    public const decimal KleinbetragsGrenze = 250m;

    /// <summary>Kaufmännisches Runden auf 2 Nachkommastellen (AwayFromZero).</summary>
    public static decimal Runden(decimal betrag)
        => Math.Round(betrag, 2, MidpointRounding.AwayFromZero);

    /// <summary>Berechnet das Positionsnetto (und den gerundeten Rabattbetrag).</summary>
    public static Positionswert BerechnePosition(Belegposition p)
    {
        // Rows that are not services, such as subtotals, get zero amounts, so they can sit in the
        // result list without changing any sum.
        if (p.Art != Positionsart.Leistung)
            return new Positionswert(p.Reihenfolge, p.Art, 0m, 0m, 0m);

        // The line amount is rounded before any discount is applied, e.g. 3 × 1.005 = 3.015
        // becomes 3.02.
        var brutto = Runden(p.Menge * p.EinzelpreisNetto);
        var rabatt = 0m;
        // A percentage discount and a fixed discount add up: 10 % of 3.02 is 0.302, rounded to
        // 0.30, plus a fixed 1.00 gives 1.30 and a net of 1.72.
        if (p.RabattProzent is { } prozent && prozent != 0m)
            rabatt += Runden(brutto * prozent / 100m);
        if (p.RabattBetrag is { } fix)
            rabatt += Runden(fix);
        return new Positionswert(p.Reihenfolge, p.Art, brutto, rabatt, brutto - rabatt);
    }

    /// <summary>Errechnet die Summen und die Zahlungsbedingungstabelle eines Belegs.</summary>
    /// <param name="vorauszahlung">Vom Bruttobetrag abzuziehende Vorauszahlung.</param>
    public static Belegsummen Berechne(Beleg beleg, decimal vorauszahlung = 0m)
    {
        // Sorting by Reihenfolge is required because each subtotal captures the running sum of the
        // services listed before it.
        var positionen = beleg.Positionen.OrderBy(p => p.Reihenfolge).ToList();
        var werte = new List<Positionswert>(positionen.Count);
        var zwischensummen = new Dictionary<int, decimal>();
        decimal laufend = 0m;

        foreach (var p in positionen)
        {
            var pw = BerechnePosition(p);
            werte.Add(pw);
            if (p.Art == Positionsart.Leistung)
            {
                laufend += pw.Netto;
            }
            else if (p.Art == Positionsart.Zwischensumme)
            {
                // A subtotal holds only the services since the previous subtotal and is keyed by
                // its own Reihenfolge; services after the last subtotal appear in no entry.
                zwischensummen[p.Reihenfolge] = laufend;
                laufend = 0m;
            }
        }

        // Steuergruppen aus Leistungspositionen: gleiche Steuerkategorie + Steuersatz zusammenfassen.
        var leistungen = positionen
            .Zip(werte)
            .Where(x => x.First.Art == Positionsart.Leistung)
            .ToList();
        // Tax is rounded once per group from the group net rather than per row, e.g. 33.33 + 33.33
        // at 19 % gives 66.66 × 0.19 = 12.6654, which becomes 12.67.
        var steuergruppen = leistungen
            .GroupBy(x => (x.First.SteuerKategorie, x.First.SteuerProzent))
            .OrderByDescending(g => g.Key.SteuerProzent)
            .ThenBy(g => g.Key.SteuerKategorie)
            .Select(g =>
            {
                var netto = g.Sum(x => x.Item2.Netto);
                // When rows in one group carry different exemption data, only the first row's
                // values are used.
                var first = g.First().First;  // Befreiung aus der ersten Position der Gruppe
                return new Steuergruppe(
                    g.Key.SteuerKategorie, g.Key.SteuerProzent,
                    netto, Runden(netto * g.Key.SteuerProzent / 100m),
                    first.BefreiungsgrundCode, first.BefreiungsgrundText,
                    first.SteuerHinweistext);
            })
            .ToList();

        var summePositionen = leistungen.Sum(x => x.Item2.Netto); // Σ BT-131
        var summeNetto = summePositionen;          // BT-106
        var summeSteuer = steuergruppen.Sum(g => g.Steuer);  // BT-110
        var summeBrutto = summeNetto + summeSteuer;           // BT-112

        // The prepayment is rounded before it is subtracted, and the amount payable can become
        // zero or negative.
        var zahlbetrag = summeBrutto - Runden(vorauszahlung);
        // An explicit due date wins; otherwise Datum plus the payment days is used; without either
        // the due date stays null.
        var faelligkeit = beleg.Faelligkeit
            ?? (beleg.ZahlungszielTage is { } z ? beleg.Datum.AddDays(z) : null);

        // Skonto-Stufen
        var stufen = new List<Skontostufe>();
        void Stufe(int nr, decimal? prozent, int? tage)
        {
            // A tier is skipped when its percentage is missing or not positive, its days are
            // missing, or nothing is payable.
            if (prozent is not > 0m || tage is not { } t || zahlbetrag <= 0)
                return;
            // The discount is taken from the amount payable: 2 % of 119.00 gives 2.38, leaving
            // 116.62.
            var betrag = Runden(zahlbetrag * prozent.Value / 100m);
            stufen.Add(new Skontostufe(nr, prozent.Value, t, beleg.Datum.AddDays(t),
                betrag, zahlbetrag - betrag));
        }
        Stufe(1, beleg.SkontoProzent, beleg.SkontoTage);
        Stufe(2, beleg.Skonto2Prozent, beleg.Skonto2Tage);

        // Rundungsbetrag is always zero here. ZielTage counts the days from Datum to the due date.
        // Tiers are reordered by days, so tier 2 may come first. The small-invoice flag needs a
        // gross above zero and at most 250, and duplicate tax notes are dropped.
        return new Belegsummen
        {
            Positionen = werte,
            Zwischensummen = zwischensummen,
            Steuergruppen = steuergruppen,
            SummePositionen = summePositionen,
            SummeNetto = summeNetto,
            SummeSteuer = summeSteuer,
            SummeBrutto = summeBrutto,
            Vorauszahlung = Runden(vorauszahlung),
            Rundungsbetrag = 0m,
            Zahlbetrag = zahlbetrag,
            Faelligkeit = faelligkeit,
            ZielTage = faelligkeit is { } f ? f.DayNumber - beleg.Datum.DayNumber : null,
            Skontostufen = stufen.OrderBy(x => x.Tage).ToList(),
            IstKleinbetragsrechnung = summeBrutto > 0 && summeBrutto <= KleinbetragsGrenze,
            Steuerhinweise = steuergruppen
                .Select(g => g.Hinweistext)
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h!)
                .Distinct()
                .ToList()
        };
    }

    /// <summary>
    /// Berechnet die Summen und schreibt Netto/Steuer/Brutto/Vorauszahlung/Zahlbetrag
    /// in den Beleg (setzt die Fälligkeit, falls sie noch nicht gesetzt war).
    /// </summary>
    public static Belegsummen BerechneUndUebernehme(Beleg beleg, decimal vorauszahlung = 0m)
    {
        var summen = Berechne(beleg, vorauszahlung);
        beleg.SummeNetto = summen.SummeNetto;
        beleg.SummeSteuer = summen.SummeSteuer;
        beleg.SummeBrutto = summen.SummeBrutto;
        beleg.Vorauszahlung = summen.Vorauszahlung;
        beleg.Zahlbetrag = summen.Zahlbetrag;
        // Berechne already preferred an existing due date, so this assignment only fills one that
        // was null.
        beleg.Faelligkeit ??= summen.Faelligkeit;
        return summen;
    }
}
