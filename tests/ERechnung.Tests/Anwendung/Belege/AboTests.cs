/*
 * Drives the subscription features through the data access, as the subscription page does. A
 * monthly subscription that began two months ago yields three due invoices. These become drafts,
 * or in automatic mode are fixed at once and marked as direct debits. The direct-debit test then
 * builds the SEPA file and marks the debits collected. The last test checks the errors for a plain
 * invoice and a company without a creditor ID. Each test starts with VorbereitenAsync and uses the
 * inherited Daten, Kunde and Heute.
 */
using System.Text;
using ERechnung.Anwendung;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung.Belege;

/// <summary>Abo-Rechnungen und SEPA-Lastschriften, wie die Abo-Seite sie aufruft.</summary>
public sealed class AboTests : Belegplatz
{
    /// <summary>Monatsabo über 50 € netto, das vor zwei Monaten begann: drei Zeiträume sind heute fällig.</summary>
    private Abo NeuesAbo(Abomodus modus = Abomodus.EntwurfZurFreigabe) => new()
    {
        Bezeichnung = "Wartungsvertrag", KundeId = Kunde.Id, Modus = modus,
        Beginn = new DateOnly(Heute.Year, Heute.Month, 1).AddMonths(-2),
        Laufzeit = Abolaufzeit.AnzahlRechnungen, AnzahlRechnungen = 3,
        Positionen = [new Aboposition { Bezeichnung = "Wartung", EinzelpreisNetto = 50m }],
    };

    [Fact]
    public async Task Abo_anlegen_aendern_Rechnungen_erzeugen_und_freigeben()
    {
        await VorbereitenAsync();
        var abo = await Daten.AboSpeichernAsync(NeuesAbo());
        // A new subscription's first invoice date is its start date.
        Assert.Equal(abo.Beginn, abo.NaechsteRechnungAm);
        abo.Bezeichnung = "Wartungsvertrag Heizung";
        await Daten.AboSpeichernAsync(abo);
        Assert.Equal("Wartungsvertrag Heizung", Assert.Single(await Daten.AbosAsync()).Bezeichnung);

        var ergebnis = await Daten.AboRechnungenErzeugenAsync();
        Assert.Empty(ergebnis.Meldungen);
        // The three periods start at Beginn and one and two months later, so each month from two
        // months ago up to the current one is billed once.
        Assert.Equal([abo.Beginn, abo.Beginn.AddMonths(1), abo.Beginn.AddMonths(2)], ergebnis.Belege.Select(b => b.LeistungsdatumVon!.Value));
        // 59.5 is the 50 net price plus 19 %: 50 × 1.19 = 59.5, with the position's quantity left
        // at its default.
        Assert.All(ergebnis.Belege, b => Assert.Equal((Belegstatus.Entwurf, Leistungsangabe.Monat, 59.5m), (b.Status, b.Leistungsangabe, b.SummeBrutto)));
        var gespeichert = Assert.Single(await Daten.AbosAsync());
        // AnzahlRechnungen = 3 is used up by the single run, so the repeated run below creates no
        // documents.
        Assert.Equal((3, false), (gespeichert.ErzeugteRechnungen, gespeichert.Aktiv));   // Laufzeit erschöpft
        Assert.Empty((await Daten.AboRechnungenErzeugenAsync()).Belege);

        var entwuerfe = await Daten.BelegeAsync(new Belegfilter { NurAbo = true, Status = Belegstatus.Entwurf });
        Assert.Equal(3, entwuerfe.Count);
        // One ordinary draft's ID is mixed in to check that release picks only subscription drafts
        // from the given list.
        var freigabe = await Daten.AboEntwuerfeFreigebenAsync([.. entwuerfe.Select(z => z.Id), (await EntwurfAsync()).Id]);
        Assert.Equal(3, freigabe.Belege.Count);   // der normale Entwurf bleibt liegen
        Assert.All(freigabe.Belege, b => Assert.True(b.IstFestgeschrieben));
        Assert.Equal(3, freigabe.Meldungen.Count(m => m.Contains("E-Mail-Programm")));   // ohne Mailkonto: Versand über das E-Mail-Programm
        Assert.Equal(3, (await Daten.BelegeAsync(new Belegfilter { NurAbo = true, Status = Belegstatus.Festgeschrieben })).Count);

        // Once invoices exist, the subscription can be neither deleted nor moved to a start one
        // month later.
        await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.AboLoeschenAsync(abo.Id));
        gespeichert.Beginn = gespeichert.Beginn.AddMonths(1);
        await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.AboSpeichernAsync(gespeichert));
    }

    [Fact]
    public async Task Abo_mit_Eingabefehlern_abweisen_und_ohne_Rechnungen_loeschen()
    {
        await VorbereitenAsync();
        // An empty subscription with an end-date term and one position of quantity 0 reports all
        // its errors in one exception rather than stopping at the first.
        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.AboSpeichernAsync(new Abo
        {
            Laufzeit = Abolaufzeit.BisDatum, Positionen = [new Aboposition { Menge = 0 }],
        }));
        Assert.Equal(5, fehler.Fehler.Count);   // Bezeichnung, Kunde, Positionsname, Menge, Laufzeitende

        // A subscription that has produced no invoices can still be deleted.
        var abo = await Daten.AboSpeichernAsync(NeuesAbo());
        await Daten.AboLoeschenAsync(abo.Id);
        Assert.Empty(await Daten.AbosAsync());
    }

    [Fact]
    public async Task Lastschriften_aus_Abo_Rechnungen_einziehen()
    {
        await VorbereitenAsync();
        // Direct debits need the company's creditor ID and IBAN, and the customer's IBAN, mandate
        // reference and mandate date, here 100 days back.
        var firma = await Daten.FirmaAsync();
        (firma.GlaeubigerId, firma.Iban) = ("DE98ZZZ09999999999", "DE89370400440532013000");
        await Daten.SpeichernAsync(firma);
        (Kunde.Iban, Kunde.MandatsReferenz, Kunde.MandatDatum) = ("DE02120300000000202051", "MANDAT-1", Heute.AddDays(-100));
        Kunde = await Daten.SpeichernAsync(Kunde);
        // AutomatischVersenden fixes the three invoices immediately, and with the customer's
        // mandate they are marked as direct debits.
        await Daten.AboSpeichernAsync(NeuesAbo(Abomodus.AutomatischVersenden));

        var erzeugt = await Daten.AboRechnungenErzeugenAsync();
        Assert.All(erzeugt.Belege, b => Assert.True(b.IstFestgeschrieben && b.Lastschrift));
        var zeilen = await Daten.LastschriftenAsync();
        Assert.Equal(3, zeilen.Count);
        // Each row holds gross 59.5, the customer's mandate, a collection date 14 days after
        // today, and no file yet.
        Assert.All(zeilen, z => Assert.Equal((59.5m, "MANDAT-1", Heute.AddDays(14), (DateTime?)null), (z.Betrag, z.Mandat, z.Einzugsdatum, z.InDatei)));

        var ids = zeilen.Select(z => z.BelegId).ToList();
        var datei = await Daten.LastschriftdateiErstellenAsync(ids);
        // Three debits of 59.5 each: 3 × 59.5 = 178.5.
        Assert.Equal((3, 178.5m), (datei.Anzahl, datei.Summe));
        var xml = Encoding.UTF8.GetString(datei.Xml);
        // pain.008 is the ISO 20022 message for SEPA direct debits; the creditor ID and the
        // mandate reference must appear in it.
        Assert.Contains("pain.008", xml);
        Assert.Contains("DE98ZZZ09999999999", xml);
        Assert.Contains("MANDAT-1", xml);
        // Creating the file stamps every row with InDatei, but the rows stay in the open list
        // until marked collected.
        Assert.All(await Daten.LastschriftenAsync(), z => Assert.NotNull(z.InDatei));

        // After collection the open list is empty. With nurOffen: false the rows are still listed,
        // now paid, and the invoices show the paid status among open items.
        await Daten.LastschriftenEingezogenAsync(ids);
        Assert.Empty(await Daten.LastschriftenAsync());
        Assert.All(await Daten.LastschriftenAsync(nurOffen: false), z => Assert.True(z.Bezahlt));
        Assert.All(await Daten.OffenePostenAsync(), o => Assert.Equal(Belegstatus.Bezahlt, o.Status));
    }

    [Fact]
    public async Task Lastschriftdatei_ohne_Glaeubiger_Id_und_fuer_normale_Rechnung_abgewiesen()
    {
        await VorbereitenAsync();
        var rechnung = await RechnungAsync();
        // The plain invoice is not a fixed direct-debit invoice, and the company has no creditor
        // ID; both errors arrive together in one exception.
        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.LastschriftdateiErstellenAsync([rechnung.Id]));
        Assert.Equal(2, fehler.Fehler.Count);
        Assert.Contains(fehler.Fehler, f => f.Contains("keine festgeschriebene Lastschrift-Rechnung"));
        Assert.Contains(fehler.Fehler, f => f.Contains("Gläubiger-Identifikationsnummer"));
    }
}
