/*
 * Checks the first-run path end to end. After setup, the workspace counts as set up and the
 * administrator created there can log in with the setup password. The data access returned by
 * login can then save, load and list a customer and return the company entered at setup.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung;

public class ArbeitsbereichTests : Arbeitsplatz
{
    [Fact]
    public async Task Ersteinrichtung_Anmeldung_und_Stammdaten_ueber_IDatenzugriff()
    {
        var (factory, _) = await EinrichtenAsync();
        Assert.True(await Arbeitsbereich.IstEingerichtetAsync(factory));

        // The user name and password are those EinrichtenAsync passed to the first setup. If login
        // returned null, the next call on daten would throw.
        IDatenzugriff daten = (await Arbeitsbereich.AnmeldenAsync(factory, "admin", Passwort))!;
        var kunde = await daten.SpeichernAsync(new Kunde
        {
            Kundennummer = await daten.NaechsteKundennummerAsync(), Firmenname = "Kunde AG",
            Strasse = "Weg 2", Plz = "20095", Ort = "Hamburg",
        });

        Assert.Equal("Kunde AG", (await daten.LadeAsync<Kunde>(kunde.Id)).Firmenname);
        Assert.Contains(await daten.ListeAsync<Kunde>(), k => k.Id == kunde.Id);
        Assert.Equal("Muster GmbH", (await daten.FirmaAsync()).Name);
    }
}
