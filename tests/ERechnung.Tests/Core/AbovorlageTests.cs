/*
 * Checks that building a subscription from an invoice folds percent and amount discounts into the
 * unit price: 85,00 for two pieces becomes 42,50 each.
 */
using ERechnung.Core.Belege;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Core;

public class AbovorlageTests
{
    [Fact]
    public void Abo_aus_Beleg_rechnet_Prozent_und_Betragsrabatt_in_den_Stueckpreis()
    {
        var b = Belege.Rechnung();
        var p = Belege.Leistung(2, 2, 50m, 19m);
        (p.RabattProzent, p.RabattBetrag) = (10m, 5m);   // 100,00 − 10 % − 5,00 = 85,00 für 2 Stück
        b.Positionen.Add(p);

        var ergebnis = Abovorlage.AusBeleg(b, new Abo());
        Assert.Equal([100m, 42.5m], ergebnis.Abo.Positionen.Select(x => x.EinzelpreisNetto));
        Assert.Equal(2, ergebnis.Hinweise.Count);
    }
}
