/*
 * Tests project billing. A project with an order sum gets finalised partial invoices, and a final
 * or partial final invoice deducts the ones assigned to it. ProjektAsync and AbschlagAsync build
 * on the customer from VorbereitenAsync, which each test calls first. The tests also check that
 * cancelling or deleting the final invoice releases its partial invoices, and that invalid
 * partial-payment input is rejected without creating any document.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung.Belege;

/// <summary>Aufträge mit Abschlags- und Schlussrechnungen, wie Projektseite, Projektbeleg-Fenster und Beleg-Editor sie aufrufen.</summary>
public sealed class ProjektTests : Belegplatz
{
    private async Task<Projekt> ProjektAsync(decimal? summe = 10000m) => await Daten.SpeichernAsync(new Projekt
    {
        Nummer = "P-1", Bezeichnung = "Neubau Halle", KundeId = Kunde.Id, AuftragssummeNetto = summe,
    });

    /// <summary>
    /// Creates a partial invoice and finalises it at once. Pass either a fixed net amount or a
    /// percentage of the project's order sum.
    /// </summary>
    private async Task<Beleg> AbschlagAsync(Projekt projekt, decimal? betrag = null, decimal? prozent = null) =>
        await Daten.FestschreibenAsync((await Daten.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, betrag, prozent))).Id);

    [Fact]
    public async Task Abschlaege_und_Schlussrechnung_die_sie_abzieht()
    {
        await VorbereitenAsync();
        var projekt = await ProjektAsync();
        // 30 percent of the 10000 order sum gives 3000 net as number 1. The fixed 2000 becomes
        // number 2.
        var a1 = await AbschlagAsync(projekt, prozent: 30m);
        var a2 = await AbschlagAsync(projekt, betrag: 2000m);
        Assert.Equal((1, 3000m, 2, 2000m), (a1.AbschlagNummer!.Value, a1.SummeNetto, a2.AbschlagNummer!.Value, a2.SummeNetto));
        // 3570 is the full gross of the first partial invoice (3000 net), so that invoice counts
        // as fully paid.
        await Daten.ZahlungErfassenAsync(a1.Id, new Zahlung { Datum = Heute, Betrag = 3570m });

        var zeile = Assert.Single(await Daten.ProjekteAsync(Kunde.Id));
        // Totals are 3000 plus 2000 net, 5950 gross and 3570 paid. 10000 minus 5000 leaves 5000 of
        // the order sum still to bill.
        Assert.Equal((2, 5000m, 5950m, 3570m, (decimal?)5000m, false),
            (zeile.AnzahlAbschlaege, zeile.AbschlaegeNetto, zeile.AbschlaegeBrutto, zeile.AbschlaegeBezahlt, zeile.RestNetto, zeile.Schlussgerechnet));

        // Die Schlussrechnung ordnet beide Abschläge sofort zu; mit der Gesamtleistung gespeichert zieht sie sie ab.
        var schluss = await Daten.SchlussrechnungAnlegenAsync(projekt.Id, teilschluss: false);
        Assert.All(await Daten.AbschlaegeFuerSchlussAsync(schluss.Id), a => Assert.True(a.Zugeordnet));
        schluss.Positionen.Add(await PositionAsync(10000m));
        schluss.LeistungsdatumVon = schluss.Datum;
        schluss = await Daten.BelegSpeichernAsync(schluss);
        // 10000 net gives 11900 gross. The 5950 gross of both partial invoices is subtracted as
        // advance, which leaves 5950 to pay.
        Assert.Equal((11900m, 5950m, 5950m), (schluss.SummeBrutto, schluss.Vorauszahlung, schluss.Zahlbetrag));
        schluss = await Daten.FestschreibenAsync(schluss.Id);
        Assert.True(Assert.Single(await Daten.ProjekteAsync()).Schlussgerechnet);
        // Each deducted partial invoice appears as its own link on the final invoice.
        Assert.Equal(2, (await Daten.VerknuepfungenAsync(schluss.Id)).Count(v => v.Beschreibung.StartsWith("enthält Abschlag")));

        // Once the project is finally invoiced, a new partial invoice is refused, and so is
        // cancelling a partial invoice that was deducted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, 100m)));
        Assert.Contains("verrechnet", (await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.KorrigierenAsync(a1.Id, false))).Message);

        // Das Storno der Schlussrechnung gibt Auftrag und Abschläge wieder frei.
        await Daten.KorrigierenAsync(schluss.Id, false);
        Assert.False(Assert.Single(await Daten.ProjekteAsync()).Schlussgerechnet);
        // The new final invoice deducts the same 5950 again, which shows that the cancellation
        // released the partial invoices.
        var neu = await Daten.SchlussrechnungAnlegenAsync(projekt.Id, false);
        Assert.Equal(5950m, neu.Vorauszahlung);
    }

    [Fact]
    public async Task Teilschlussrechnung_zieht_nur_die_gewaehlten_Abschlaege_ab()
    {
        await VorbereitenAsync();
        var projekt = await ProjektAsync();
        var a1 = await AbschlagAsync(projekt, betrag: 1000m);
        var a2 = await AbschlagAsync(projekt, betrag: 2000m);
        // An ordinary invoice for the same customer that is not part of the project, used below as
        // an invalid assignment.
        var fremde = await RechnungAsync();

        var teil = await Daten.SchlussrechnungAnlegenAsync(projekt.Id, teilschluss: true);
        Assert.Equal(Belegart.Teilschlussrechnung, teil.Art);
        // A partial final invoice starts with nothing assigned, so the deduction must be chosen
        // explicitly.
        Assert.All(await Daten.AbschlaegeFuerSchlussAsync(teil.Id), a => Assert.False(a.Zugeordnet));

        // Assigns only a1. The returned notes do not stop the assignment.
        var hinweise = await Daten.AbschlaegeZuordnenAsync(teil.Id, [a1.Id]);
        Assert.Equal(2, hinweise.Count);   // a1 noch nicht bezahlt, a2 wird nicht abgezogen
        // a1's 1000 net becomes 1190 gross as advance. The list below is in creation order, with
        // a2 still unassigned.
        Assert.Equal(1190m, (await Daten.BelegLadenAsync(teil.Id)).Vorauszahlung);
        Assert.Equal([true, false], (await Daten.AbschlaegeFuerSchlussAsync(teil.Id)).Select(a => a.Zugeordnet));

        // A document that is not one of the project's partial invoices cannot be assigned.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.AbschlaegeZuordnenAsync(teil.Id, [fremde.Id]));
        await Daten.BelegLoeschenAsync(teil.Id);   // der gelöschte Entwurf gibt seinen Abschlag frei
        var schluss = await Daten.SchlussrechnungAnlegenAsync(projekt.Id, false);
        // After the draft is deleted, the full final invoice deducts both partial invoices: 1190
        // plus 2380 gross.
        Assert.Equal(1190m + 2380m, schluss.Vorauszahlung);
    }

    /// <summary>
    /// Each row is invalid input: a percentage without an order sum, a percentage above 100, and a
    /// non-positive amount. The empty document list afterwards shows that a rejected request leaves
    /// nothing behind.
    /// </summary>
    [Theory]
    [InlineData(null, null, 30)]      // Prozent ohne Auftragssumme
    [InlineData(10000, null, 120)]    // Prozent über 100
    [InlineData(10000, -5, null)]     // Betrag nicht positiv
    public async Task Abschlag_mit_Eingabefehler_wird_abgewiesen(int? summe, int? betrag, int? prozent)
    {
        await VorbereitenAsync();
        var projekt = await ProjektAsync(summe);
        await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, betrag, prozent)));
        Assert.Empty(await Daten.BelegeAsync(new Belegfilter()));
    }
}
