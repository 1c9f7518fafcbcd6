/*
 * Checks Belegrechner on Belege test data. BerechneUndUebernehme writes tax groups, totals, due
 * date and discount tiers into the document. BerechnePosition rounds the line net after discounts.
 * Berechne decides the small-amount flag and whether any discount tier remains.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Core;

public class BelegrechnerTests
{
    [Fact]
    public void Berechnet_Steuergruppen_Skonto_und_Zahlbetrag_und_uebernimmt_sie_in_den_Beleg()
    {
        var b = Belege.Rechnung();
        // The due date then works out as 2 March 2026 plus 30 days, which is 1 April.
        b.ZahlungszielTage = 30;
        (b.SkontoProzent, b.SkontoTage, b.Skonto2Prozent, b.Skonto2Tage) = (2m, 10, 1m, 20);
        b.Positionen =
        [
            Belege.Leistung(1, 3, 100m, 19m),
            Belege.Leistung(2, 2, 50m, 7m),
            new() { Reihenfolge = 3, Art = Positionsart.Zwischensumme },
            new() { Reihenfolge = 4, Art = Positionsart.Text, Menge = 5, EinzelpreisNetto = 9 },
        ];
        b.Positionen[1].RabattProzent = 10m;

        var s = Belegrechner.BerechneUndUebernehme(b, vorauszahlung: 100m);

        // 19 % of 300,00 is 57,00 and 7 % of 90,00 is 6,30; the text line with quantity and price
        // adds nothing.
        Assert.Equal([(19m, 300m, 57m), (7m, 90m, 6.30m)], s.Steuergruppen.Select(g => (g.Prozent, g.Basis, g.Steuer)));
        // Key 3 is the Reihenfolge of the subtotal line, which sums 300 + 90 before it.
        Assert.Equal(390m, s.Zwischensummen[3]);
        // 453,30 gross less the 100,00 prepayment leaves 353,30 to pay.
        Assert.Equal((390m, 63.30m, 453.30m, 353.30m), (b.SummeNetto, b.SummeSteuer, b.SummeBrutto, b.Zahlbetrag));
        Assert.Equal(new DateOnly(2026, 4, 1), b.Faelligkeit);
        Assert.Equal(30, s.ZielTage);
        // Discount is taken on the amount after prepayment: 2 % of 353,30 = 7,066 → 7,07, paying
        // 346,23; 1 % gives 3,53 and 349,77.
        Assert.Equal([(10, new DateOnly(2026, 3, 12), 7.07m, 346.23m), (20, new DateOnly(2026, 3, 22), 3.53m, 349.77m)],
            s.Skontostufen.Select(x => (x.Tage, x.Bis, x.Betrag, x.Zahlbetrag)));
    }

    [Theory]
    [InlineData(3, 0.335, null, null, 1.01)]     // 1,005 wird kaufmännisch aufgerundet
    [InlineData(2, 50, 12.5, null, 87.5)]
    [InlineData(1, 100, 10.0, 5.0, 85)]             // Prozent- und Betragsrabatt zusammen
    public void Positionsnetto_ist_gerundete_Menge_mal_Preis_abzueglich_Rabatt(
        double menge, double preis, double? prozent, double? fix, double netto)
    {
        // Attribute arguments cannot be decimal, so the rows are doubles cast here.
        var p = Belege.Leistung(1, (decimal)menge, (decimal)preis, 19m);
        (p.RabattProzent, p.RabattBetrag) = ((decimal?)prozent, (decimal?)fix);
        Assert.Equal((decimal)netto, Belegrechner.BerechnePosition(p).Netto);
    }

    [Theory]
    [InlineData(100, 0, true, 1)]     // 119,00 € ist Kleinbetrag, Skonto gilt
    [InlineData(1000, 0, false, 1)]
    [InlineData(100, 119, true, 0)]   // voll vorausbezahlt: kein Skonto mehr
    public void Kleinbetrag_und_Skonto_haengen_am_Betrag(int netto, int vorauszahlung, bool klein, int stufen)
    {
        var b = Belege.Rechnung();
        b.Positionen[0].EinzelpreisNetto = netto;
        (b.SkontoProzent, b.SkontoTage) = (3m, 7);
        var s = Belegrechner.Berechne(b, vorauszahlung);
        Assert.Equal(klein, s.IstKleinbetragsrechnung);
        Assert.Equal(stufen, s.Skontostufen.Count);
    }
}
