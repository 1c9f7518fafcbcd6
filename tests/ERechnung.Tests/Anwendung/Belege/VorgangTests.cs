/*
 * Tests document actions on top of the Belegplatz setup. These are cancelling a finalised invoice
 * with an optional new draft copy, the checks that limit which documents may be cancelled,
 * duplicating an offer into another document type for several customers, and setting an offer's
 * status. Each test calls VorbereitenAsync first and then reads results back through Daten to
 * check status, totals and links between documents.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Belege;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung.Belege;

/// <summary>Storno und Neubearbeitung, Duplizieren, Angebotsstatus und Verknüpfungen, wie die Belegaktionen sie aufrufen.</summary>
public sealed class VorgangTests : Belegplatz
{
    [Fact]
    public async Task Rechnung_stornieren_mit_Kopie_und_Verknuepfungen()
    {
        await VorbereitenAsync();
        var rechnung = await RechnungAsync();

        // Returns the correcting document and, because kopieAnlegen is true, a new draft copy of
        // the invoice.
        var (storno, kopie) = await Daten.KorrigierenAsync(rechnung.Id, kopieAnlegen: true);
        // The correction is finalised at once and mirrors the 119 gross with a negative sign.
        Assert.Equal((Belegart.Rechnungskorrektur, Belegstatus.Festgeschrieben, -119m), (storno.Art, storno.Status, storno.SummeBrutto));
        Assert.NotNull(storno.ArchivXmlPfad);
        Assert.Equal(Belegstatus.Storniert, (await Daten.BelegLadenAsync(rechnung.Id)).Status);
        Assert.Empty(await Daten.OffenePostenAsync());   // weder die Rechnung noch ihr Storno ist offen
        Assert.Equal((Belegstatus.Entwurf, (int?)rechnung.Id, 119m), (kopie.Status, kopie.HerkunftBelegId, kopie.SummeBrutto));

        // Links are checked from both sides. The original points to the correction and to the
        // copy, and the correction points back to the original by its number.
        var verweise = await Daten.VerknuepfungenAsync(rechnung.Id);
        Assert.Contains(verweise, v => v.BelegId == storno.Id && v.Beschreibung.StartsWith("storniert durch"));
        Assert.Contains(verweise, v => v.BelegId == kopie.Id && v.Beschreibung.StartsWith("Folgebeleg"));
        Assert.Contains(await Daten.VerknuepfungenAsync(storno.Id),
            v => v.BelegId == rechnung.Id && v.Beschreibung.StartsWith("Korrektur/Storno zu Rechnung " + rechnung.Nummer));
    }

    [Fact]
    public async Task Storno_nur_fuer_festgeschriebene_nicht_stornierte_Rechnungen()
    {
        await VorbereitenAsync();
        var entwurf = await EntwurfAsync();
        var angebot = await Daten.FestschreibenAsync((await EntwurfAsync(Belegart.Angebot)).Id);
        var rechnung = await RechnungAsync();
        var storno = (await Daten.KorrigierenAsync(rechnung.Id, kopieAnlegen: false)).Storno;

        // Four refusals, each identified by a fragment of its message: a draft, a finalised offer,
        // an already cancelled invoice and the correction itself.
        foreach (var (id, text) in new[] { (entwurf.Id, "Entwürfe"), (angebot.Id, "nicht storniert werden"),
                     (rechnung.Id, "bereits storniert"), (storno.Id, "nicht storniert werden") })
            Assert.Contains(text, (await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.KorrigierenAsync(id, false))).Message);
    }

    [Fact]
    public async Task Angebot_duplizieren_setzt_es_angenommen_und_holt_Preise()
    {
        await VorbereitenAsync();
        var satz = (await Daten.ListeAsync<Steuersatz>()).First(s => s.Standard);
        var artikel = await Daten.SpeichernAsync(new Artikel { Bezeichnung = "Wartung", Einheit = "LS", PreisNetto = 100m });
        var angebot = await Daten.NeuerBelegAsync(Belegart.Angebot, Kunde.Id);
        angebot.Positionen.Add(Belegvorlage.PositionAusArtikel(artikel, satz, Kontenrahmen.SKR03));
        angebot = await Daten.BelegSpeichernAsync(angebot);
        // The article price is raised after the offer was saved, so the offer still holds 100
        // while the duplicates are expected to carry 150.
        artikel.PreisNetto = 150m;
        await Daten.SpeichernAsync(artikel);
        var zweiter = await Daten.SpeichernAsync(new Kunde
        {
            Kundennummer = await Daten.NaechsteKundennummerAsync(), Firmenname = "Zweit GmbH", Strasse = "Gasse 3", Plz = "80331", Ort = "München",
        });

        Assert.Contains(Belegart.Auftragsbestaetigung, LokalerDatenzugriff.DuplizierZiele);
        // As the expected IDs show, null in the customer list stands for the offer's own customer.
        // preiseAktualisieren makes the copies take the current article price.
        var ergebnis = await Daten.DuplizierenAsync(angebot.Id, Belegart.Auftragsbestaetigung, [null, zweiter.Id], preiseAktualisieren: true);

        Assert.Equal([Kunde.Id, zweiter.Id], ergebnis.Belege.Select(b => b.KundeId!.Value));
        Assert.All(ergebnis.Belege, b => Assert.Equal((Belegart.Auftragsbestaetigung, Belegstatus.Entwurf, (int?)angebot.Id, 150m),
            (b.Art, b.Status, b.HerkunftBelegId, b.SummeNetto)));
        // Duplicating into an order confirmation marks the source offer as accepted.
        Assert.Equal(Belegstatus.Angenommen, (await Daten.BelegLadenAsync(angebot.Id)).Status);
        // This combination of target type and empty customer list is rejected as an input error.
        await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.DuplizierenAsync(angebot.Id, Belegart.Rechnung, [], false));
    }

    [Theory]
    [InlineData(Belegart.Angebot, Belegstatus.Abgelehnt, true)]
    [InlineData(Belegart.Rechnung, Belegstatus.Angenommen, false)]
    public async Task Belegstatus_nur_fuer_Angebote_setzen(Belegart art, Belegstatus status, bool erlaubt)
    {
        await VorbereitenAsync();
        var beleg = await EntwurfAsync(art);
        // The call is kept in a delegate so that the same action can either be run or be checked
        // for the exception.
        var setzen = () => Daten.BelegstatusSetzenAsync(beleg.Id, status);
        if (erlaubt) await setzen();
        else await Assert.ThrowsAsync<InvalidOperationException>(setzen);
        // A refused change leaves the document in status Entwurf.
        Assert.Equal(erlaubt ? status : Belegstatus.Entwurf, (await Daten.BelegLadenAsync(beleg.Id)).Status);
    }
}
