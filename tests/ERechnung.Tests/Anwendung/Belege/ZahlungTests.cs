/*
 * Tests payments, open items and dunning on documents from Belegplatz. BuchenAsync records a
 * payment, retention or write-off dated today, and PostenAsync picks one document's row from the
 * open items, which the tests use to trace balances after each booking. The dunning tests change
 * the stored settings, then create and finalise reminders and check their positions and the stage
 * they leave on the invoice. Invalid payments, settings and reminder requests must be rejected.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung.Belege;

/// <summary>Zahlungen, offene Posten und Mahnwesen wie Zahlungsfenster, Offene-Posten- und Mahnwesen-Seite sie aufrufen.</summary>
public sealed class ZahlungTests : Belegplatz
{
    private Task BuchenAsync(int belegId, decimal betrag, Zahlungsart art = Zahlungsart.Zahlung, DateOnly? faelligAm = null) =>
        Daten.ZahlungErfassenAsync(belegId, new Zahlung { Datum = Heute, Betrag = betrag, Art = art, FaelligAm = faelligAm });

    /// <summary>
    /// Single fails the test if the document is missing from the open items or appears more than
    /// once.
    /// </summary>
    private async Task<OpZeile> PostenAsync(int belegId) => (await Daten.OffenePostenAsync()).Single(o => o.BelegId == belegId);

    [Fact]
    public async Task Zahlung_Einbehalt_Ausbuchung_und_Storno_fuehren_die_offenen_Posten()
    {
        await VorbereitenAsync();
        var rechnung = await RechnungAsync();   // 119 € brutto
        Assert.Equal((119m, 0m), ((await PostenAsync(rechnung.Id)).Offen, (await PostenAsync(rechnung.Id)).Bezahlt));

        await BuchenAsync(rechnung.Id, 50m);
        // A retention needs a due date, here 30 days ahead.
        await BuchenAsync(rechnung.Id, 19m, Zahlungsart.Einbehalt, Heute.AddDays(30));
        var op = await PostenAsync(rechnung.Id);
        // 119 minus the 50 paid leaves 69 open. Of that, the retained 19 is not yet due, so only
        // 50 can be dunned.
        Assert.Equal((50m, 19m, 69m, 50m, Belegstatus.TeilweiseBezahlt), (op.Bezahlt, op.Einbehalten, op.Offen, op.Anmahnbar, op.Status));

        // Writing off 50 lowers the open amount from 69 to 19 without any money received.
        await BuchenAsync(rechnung.Id, 50m, Zahlungsart.Ausbuchung);
        Assert.Equal(19m, (await PostenAsync(rechnung.Id)).Offen);

        var zahlung = (await Daten.ZahlungenAsync(rechnung.Id)).First(z => z.Art == Zahlungsart.Zahlung);
        // Reversing the 50 payment brings the open amount back to 69. The reversed payment stays
        // listed, so the list holds four entries, and a second reversal is refused.
        await Daten.ZahlungStornierenAsync(zahlung.Id, "Rücklastschrift");
        Assert.Equal(69m, (await PostenAsync(rechnung.Id)).Offen);
        Assert.Equal(4, (await Daten.ZahlungenAsync(rechnung.Id)).Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.ZahlungStornierenAsync(zahlung.Id, "nochmal"));

        await BuchenAsync(rechnung.Id, 50m);
        // 50 and 19 settle the remaining 69, so the invoice counts as paid and no longer open.
        await BuchenAsync(rechnung.Id, 19m);
        op = await PostenAsync(rechnung.Id);
        Assert.Equal((0m, false, Belegstatus.Bezahlt), (op.Offen, op.IstOffen, op.Status));
    }

    [Fact]
    public async Task Zahlungen_mit_Eingabefehlern_werden_abgewiesen()
    {
        await VorbereitenAsync();
        var entwurf = await EntwurfAsync();
        var rechnung = await RechnungAsync();

        // Rejected in turn: a zero amount, a retention without a due date, a write-off above the
        // 119 open, a payment on a draft and a payment on a cancelled invoice. None of them is
        // stored.
        await Assert.ThrowsAsync<EingabeFehlerException>(() => BuchenAsync(rechnung.Id, 0m));
        await Assert.ThrowsAsync<EingabeFehlerException>(() => BuchenAsync(rechnung.Id, 10m, Zahlungsart.Einbehalt));
        await Assert.ThrowsAsync<EingabeFehlerException>(() => BuchenAsync(rechnung.Id, 120m, Zahlungsart.Ausbuchung));
        await Assert.ThrowsAsync<InvalidOperationException>(() => BuchenAsync(entwurf.Id, 10m));
        await Daten.KorrigierenAsync(rechnung.Id, false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => BuchenAsync(rechnung.Id, 10m));
        Assert.Empty(await Daten.ZahlungenAsync(rechnung.Id));
    }

    [Fact]
    public async Task Mahnvorschlag_und_Mahnung_mit_Zinsen_und_Pauschale()
    {
        await VorbereitenAsync();
        var standard = await Daten.MahneinstellungenAsync();
        // Without saved settings, the standard stages are returned.
        Assert.Equal(Verzug.StandardStufen, standard.Stufen);
        // The with expression copies each record, so only stage 1 gets a 9 percent interest rate.
        var stufen = standard.Stufen.Select(s => s.Stufe == 1 ? s with { Zinssatz = 9m } : s).ToList();
        await Daten.MahneinstellungenSpeichernAsync(standard with { Stufen = stufen, PauschaleBerechnen = true });
        Assert.Equal(9m, (await Daten.MahneinstellungenAsync()).Stufen.Single(s => s.Stufe == 1).Zinssatz);

        var rechnung = await RechnungAsync(datum: Heute.AddDays(-40));   // 14 Tage Ziel: seit 26 Tagen fällig
        await RechnungAsync();                                               // noch nicht fällig
        // Single proves that the invoice dated today gets no proposal.
        var vorschlag = Assert.Single(await Daten.MahnvorschlaegeAsync(Heute));
        Assert.Equal((rechnung.Id, 26, 119m, 0), (vorschlag.RechnungId, vorschlag.TageUeberfaellig, vorschlag.Offen, vorschlag.NaechsteStufe!.Stufe));

        var mahnung = await Daten.MahnungErstellenAsync(new Mahnauftrag([rechnung.Id], 1, Gebuehr: true, Zinsen: true, Pauschale: true, Heute));
        Assert.Equal((Belegart.Mahnung, 1, (int?)rechnung.Id), (mahnung.Art, mahnung.Mahnstufe!.Value, mahnung.BezugBelegId));
        // Interest for the overdue days is 119 times 0.09 times 26 over 365, which is about 0.7629
        // and rounds to 0.76.
        var zinsen = Math.Round(119m * 0.09m * 26 / 365, 2, MidpointRounding.AwayFromZero);
        // The positions are the open amount, the interest, the flat 40 and a fee of 5, in that
        // order.
        Assert.Equal([119m, zinsen, 40m, 5m], mahnung.Positionen.Select(p => p.EinzelpreisNetto));
        Assert.Contains("Verzugspauschale nach § 288 Abs. 5 BGB", mahnung.Positionen[2].Bezeichnung);

        // Festgeschrieben hebt sie die Mahnstufe der Rechnung; die Pauschale wird kein zweites Mal berechnet.
        await Daten.FestschreibenAsync(mahnung.Id);
        // Finalising the reminder sets the invoice's stage to 1 and its last reminder date to
        // today.
        var op = await PostenAsync(rechnung.Id);
        Assert.Equal((1, Heute), (op.Mahnstufe, op.LetzteMahnungAm));
        Assert.Null(Assert.Single(await Daten.MahnvorschlaegeAsync(Heute)).NaechsteStufe);   // frühestens nach 7 Tagen
        // This is stage 2 without fee and interest. The flat amount was already charged at stage
        // 1, so only the open amount remains.
        var zweite = await Daten.MahnungErstellenAsync(new Mahnauftrag([rechnung.Id], 2, false, false, Pauschale: true, Heute));
        Assert.Single(zweite.Positionen);
    }

    [Fact]
    public async Task Mahnung_und_Mahneinstellungen_mit_Fehlern_werden_abgewiesen()
    {
        await VorbereitenAsync();
        var offen = await RechnungAsync();
        var einstellungen = await Daten.MahneinstellungenAsync();

        // Appending a copy of the first stage and setting the payment term to 0 must yield three
        // errors, and the stored stages must stay unchanged.
        var doppelt = einstellungen with { Stufen = [.. einstellungen.Stufen, einstellungen.Stufen[0]], Zahlungsfrist = 0 };
        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.MahneinstellungenSpeichernAsync(doppelt));
        Assert.Equal(3, fehler.Fehler.Count);   // doppelte Stufe, gleicher Tagesabstand, Frist
        Assert.Equal(einstellungen.Stufen, (await Daten.MahneinstellungenAsync()).Stufen);

        // Rejected: no invoice at all, stage 9, and stage 1 for an invoice that is not yet
        // overdue. The last of these is an InvalidOperationException rather than an input error.
        await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.MahnungErstellenAsync(new Mahnauftrag([], 1, false, false, false, Heute)));
        await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.MahnungErstellenAsync(new Mahnauftrag([offen.Id], 9, false, false, false, Heute)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.MahnungErstellenAsync(new Mahnauftrag([offen.Id], 1, false, false, false, Heute)));
    }
}
