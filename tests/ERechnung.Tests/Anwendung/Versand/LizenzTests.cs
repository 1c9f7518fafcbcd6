using System.Text;
using ERechnung.Anwendung;
using ERechnung.Core;
using ERechnung.Core.Lizenzierung;

namespace ERechnung.Tests.Anwendung.Versand;

/// <summary>Lizenz wie die Seite „Lizenz“ sie nutzt: Stand, Schlüssel einspielen, Testphase.</summary>
public sealed class LizenzTests : Arbeitsplatz
{
    [Fact]
    public async Task Lizenzstand_ohne_Lizenz_ist_die_Beta_bis_zum_Probeende()
    {
        var (_, daten) = await EinrichtenAsync();

        var stand = await daten.LizenzstandAsync();

        Assert.Null(stand.Lizenz);
        Assert.Equal(stand.Heute <= Produkt.Probeende, stand.Nutzbar);
        Assert.Equal(stand.Nutzbar ? Lizenzzustand.OhneLizenz : Lizenzzustand.Abgelaufen, stand.Zustand);
        Assert.Equal(Abgleich.Installationsnummer(Installationskennung.Aktuell), stand.Installationsnummer);
    }

    [Fact]
    public async Task Ein_nicht_echter_Lizenzschluessel_wird_abgewiesen()
    {
        var (_, daten) = await EinrichtenAsync();
        // Form eines Schlüssels (Base64-JSON, Punkt, Signatur), aber mit einer Signatur aus Nullen.
        var inhalt = """{"lizenznummer":"L-9","kunde":"Muster GmbH","gueltigBis":"2099-12-31","arbeitsplaetze":5,"module":[]}""";
        var schluessel = Convert.ToBase64String(Encoding.UTF8.GetBytes(inhalt)) + "." + Convert.ToBase64String(new byte[64]);

        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => daten.LizenzEinspielenAsync(schluessel));

        Assert.StartsWith("Der Lizenzschlüssel ist ungültig.", fehler.Message);
        Assert.Null((await daten.LizenzstandAsync()).Lizenz);
    }

    [Fact]
    public async Task Testphase_nur_mit_dem_Code_des_Halbjahres_und_nur_einmal()
    {
        var (_, daten) = await EinrichtenAsync();
        var (jahr, haelfte) = Testcode.Halbjahr(DateOnly.FromDateTime(DateTime.Today));

        var falsch = await Assert.ThrowsAsync<EingabeFehlerException>(() => daten.TestphaseStartenAsync(Testcode.Fuer(jahr - 1, haelfte)));
        Assert.StartsWith("Der Testcode ist ungültig", falsch.Message);
        Assert.NotEqual(Lizenzzustand.Testphase, (await daten.LizenzstandAsync()).Zustand);

        var stand = await daten.TestphaseStartenAsync(Testcode.Fuer(jahr, haelfte));
        Assert.Equal((Lizenzzustand.Testphase, stand.Heute.AddMonths(3), true), (stand.Zustand, stand.Testende, stand.Nutzbar));

        var erneut = await Assert.ThrowsAsync<EingabeFehlerException>(() => daten.TestphaseStartenAsync(Testcode.Fuer(jahr, haelfte)));
        Assert.StartsWith("Die Testphase dieser Datenbank wurde bereits", erneut.Message);
    }

    /// <summary>
    /// Ohne nutzbaren Stand sind nur Musterbelege an den Musterkunden möglich (LizenzPruefenAsync fragt Nutzbar ab).
    /// Ohne echten Schlüssel und ohne signierte Antwort lässt sich dieser Stand in der Datenbank nicht herstellen
    /// (nur über die Uhr): die Regel wird daher am Lizenzstand des Kerns gezeigt, am Tag des Probeendes und danach.
    /// </summary>
    [Theory]
    [InlineData(0, Lizenzzustand.OhneLizenz)]
    [InlineData(1, Lizenzzustand.Abgelaufen)]
    public void Nach_dem_Probeende_ist_ohne_Lizenz_nichts_mehr_nutzbar(int tageDanach, Lizenzzustand zustand)
    {
        var stand = Lizenzstand.Bestimmen(null, null, Produkt.Probeende.AddDays(tageDanach));

        Assert.Equal((zustand, tageDanach == 0), (stand.Zustand, stand.Nutzbar));
        Assert.Equal(tageDanach == 0, stand.Hat(Lizenzmodul.AboRechnungen));
        Assert.Equal(tageDanach > 0, stand.Text.Contains("nur an den Musterkunden möglich"));
    }
}
