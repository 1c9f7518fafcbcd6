/*
 * Tests storing, versioning, validating and previewing form layouts through IDatenzugriff. Saving
 * assigns version 1, and an unchanged definition keeps its version while a changed one raises it.
 * Problems come back as Hinweise, or as an EingabeFehlerException that blocks saving only for
 * invoice layouts. A copy loaded before someone else saved is rejected.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Export.Pdf;

namespace ERechnung.Tests.Anwendung.Export;

public class FormularTests : Exportplatz
{
    [Fact]
    public async Task Layout_speichern_laden_und_Vorschau_wie_der_Designer()
    {
        await VorbereitenAsync();
        var rechnung = await RechnungAsync();
        var definition = Layoutdefinition.DinFormB(fenster: true);

        var ergebnis = await Daten.LayoutSpeichernAsync(new Formularlayout { Name = "DIN 5008 Form B" }, definition);
        var geladen = await Daten.LayoutLadenAsync(ergebnis.Layout.Id);
        // The first save yields version 1 and stores the definition exactly as its JSON.
        Assert.Equal((1, definition.AlsJson()), (geladen.AktuelleVersion, geladen.Definition));
        // Saving the same definition again does not create version 2.
        Assert.Equal(1, (await Daten.LayoutSpeichernAsync(geladen, definition)).Layout.AktuelleVersion);

        // A 5 mm left margin is below 10 mm, so it gives a warning, not an error, and the save
        // still succeeds as version 2.
        definition.RandLinks = 5;
        var zweite = await Daten.LayoutSpeichernAsync(await Daten.LayoutLadenAsync(geladen.Id), definition);
        Assert.Equal(2, zweite.Layout.AktuelleVersion);
        Assert.Contains(zweite.Hinweise, h => h.Schwere == Schwere.Warnung && h.Text.StartsWith("Seitenränder unter 10 mm"));

        var auswahl = await Daten.BelegeAsync(new Belegfilter { Art = Belegart.Rechnung, Max = 30 });
        // The preview runs twice: once with null, meaning no document, and once with the single
        // invoice in the list.
        foreach (var belegId in new int?[] { null, Assert.Single(auswahl).Id })
        {
            var pdf = await Daten.LayoutVorschauAsync(definition, Belegart.Rechnung, belegId, Briefkopf.Vollstaendig);
            // The first four bytes must be the PDF file header.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        }
        Assert.Equal(rechnung.Id, auswahl[0].Id);
    }

    [Theory]
    [InlineData(Belegart.Rechnung, true)]
    [InlineData(Belegart.Angebot, false)]
    public async Task Fehler_des_Layouts_verhindern_das_Speichern_nur_bei_Rechnungen(Belegart? art, bool blockiert)
    {
        (_, Daten) = await EinrichtenAsync();
        var definition = Layoutdefinition.DinFormB();
        // A definition without an address field is an error for an invoice layout but is accepted
        // for a quote layout.
        definition.AnschriftfeldAnzeigen = false;
        var layout = new Formularlayout { Name = "Ohne Anschrift", Belegart = art };

        if (!blockiert)
        {
            Assert.True((await Daten.LayoutSpeichernAsync(layout, definition)).Layout.Id > 0);
            return;
        }
        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.LayoutSpeichernAsync(layout, definition));
        Assert.Contains(fehler.Fehler, f => f.StartsWith("Rechnungen benötigen das Anschriftfeld"));
        // A blocked save leaves no layout row behind.
        Assert.DoesNotContain(await Daten.ListeAsync<Formularlayout>(), l => l.Name == "Ohne Anschrift");
    }

    [Fact]
    public async Task Layout_ohne_Namen_oder_inzwischen_geaendert_wird_abgewiesen()
    {
        (_, Daten) = await EinrichtenAsync();
        var definition = Layoutdefinition.DinFormA();
        // A name of only a space counts as missing.
        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            Daten.LayoutSpeichernAsync(new Formularlayout { Name = " " }, definition));

        var alt = (await Daten.LayoutSpeichernAsync(new Formularlayout { Name = "Form A" }, definition)).Layout;
        // This copy is loaded before the next save, so it holds a stale version and saving it
        // throws.
        var veraltet = await Daten.LayoutLadenAsync(alt.Id);
        await Daten.LayoutSpeichernAsync(await Daten.LayoutLadenAsync(alt.Id), Layoutdefinition.DinFormB());
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.LayoutSpeichernAsync(veraltet, definition));
        Assert.Contains("inzwischen von einem anderen Benutzer geändert", fehler.Message);
    }
}
