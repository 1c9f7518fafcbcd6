/*
 * Provides a base for export tests. It prepares a database through the inherited EinrichtenAsync,
 * starts the test phase and optionally sets DATEV numbers on the firm, then stores one customer
 * with a debtor number. RechnungAsync and PositionAsync build committed invoices on that state.
 * VorbereitenAsync must run before either of them, because both read Daten and Kunde.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Belege;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Tests.Anwendung.Export;

/// <summary>Eingerichtete Datenbank in der Testphase, mit DATEV-Kennungen und einem Kunden mit Debitorennummer.</summary>
public abstract class Exportplatz : Arbeitsplatz
{
    /// <summary>
    /// These fields stay null! until VorbereitenAsync assigns them; any use before then fails.
    /// </summary>
    protected IDbContextFactory<ERechnungDbContext> Factory = null!;
    protected IDatenzugriff Daten = null!;
    protected Kunde Kunde = null!;

    protected async Task VorbereitenAsync(bool datevKennungen = true)
    {
        (Factory, Daten) = await EinrichtenAsync();
        // The test phase code is derived from today's half-year, so it fits whatever date the test
        // runs on.
        var (jahr, haelfte) = Testcode.Halbjahr(DateOnly.FromDateTime(DateTime.Today));
        await Daten.TestphaseStartenAsync(Testcode.Fuer(jahr, haelfte));
        // Passing false leaves the firm without Berater- and Mandantennummer.
        if (datevKennungen)
        {
            var firma = await Daten.FirmaAsync();
            (firma.DatevBeraternummer, firma.DatevMandantennummer) = (1234567, 12345);
            await Daten.SpeichernAsync(firma);
        }
        // The customer number comes from NaechsteKundennummerAsync, so it cannot collide with an
        // existing one.
        Kunde = await Daten.SpeichernAsync(new Kunde
        {
            Kundennummer = await Daten.NaechsteKundennummerAsync(), Debitorennummer = 10001, Firmenname = "Kunde AG",
            Strasse = "Weg 2", Plz = "20095", Ort = "Hamburg",
        });
    }

    /// <summary>Legt eine Rechnung (ein Posten zu 100 € netto, Regelsteuersatz) an und schreibt sie fest.</summary>
    protected async Task<Beleg> RechnungAsync(decimal preis = 100m, Kunde? kunde = null)
    {
        // A null kunde falls back to the shared Kunde.
        var beleg = await Daten.NeuerBelegAsync(Belegart.Rechnung, (kunde ?? Kunde).Id);
        beleg.Positionen.Add(await PositionAsync(preis));
        beleg.LeistungsdatumVon = beleg.Datum;
        // The document is saved first and then committed by the Id of the saved copy; the
        // committed Beleg is returned.
        return await Daten.FestschreibenAsync((await Daten.BelegSpeichernAsync(beleg)).Id);
    }

    protected async Task<Belegposition> PositionAsync(decimal preis)
    {
        // First throws if no tax rate is marked Standard.
        var satz = (await Daten.ListeAsync<Steuersatz>()).First(s => s.Standard);
        return Belegvorlage.PositionAusArtikel(
            new Artikel { Bezeichnung = "Wartung", Einheit = "LS", PreisNetto = preis }, satz, Kontenrahmen.SKR03);
    }
}
