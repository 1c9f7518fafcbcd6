/*
 * Shared base for the document tests. VorbereitenAsync sets up a database, starts the test phase
 * for the current half-year and stores one customer, and the other helpers then build documents
 * for that customer. EntwurfAsync saves a draft with one position from PositionAsync, and
 * RechnungAsync finalises such a draft. VorbereitenAsync must run first because all helpers read
 * Daten and Kunde.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Belege;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung.Belege;

/// <summary>Eingerichtete Datenbank in der Testphase (wie Demodaten sie startet) mit einem Kunden.</summary>
public abstract class Belegplatz : Arbeitsplatz
{
    /// <summary>
    /// Being static readonly, it is computed once for the type, so every test compares against the
    /// same day even if a run crosses midnight.
    /// </summary>
    protected static readonly DateOnly Heute = DateOnly.FromDateTime(DateTime.Today);

    protected IDatenzugriff Daten = null!;
    protected Kunde Kunde = null!;

    protected async Task VorbereitenAsync()
    {
        (_, Daten) = await EinrichtenAsync();
        // The code passed to TestphaseStartenAsync is derived from today's year and half-year, so
        // the setup works on any date.
        var (jahr, haelfte) = Testcode.Halbjahr(Heute);
        await Daten.TestphaseStartenAsync(Testcode.Fuer(jahr, haelfte));
        Kunde = await Daten.SpeichernAsync(new Kunde
        {
            Kundennummer = await Daten.NaechsteKundennummerAsync(), Firmenname = "Kunde AG",
            Strasse = "Weg 2", Plz = "20095", Ort = "Hamburg", Email = "buchhaltung@kunde.example",
        });
    }

    /// <summary>Ein gespeicherter Entwurf mit einem Posten (Regelsteuersatz) wie im Beleg-Editor.</summary>
    protected async Task<Beleg> EntwurfAsync(Belegart art = Belegart.Rechnung, decimal preis = 100m, DateOnly? datum = null)
    {
        var beleg = await Daten.NeuerBelegAsync(art, Kunde.Id);
        // Without a date, the draft keeps the date NeuerBelegAsync gave it. The service date is
        // copied afterwards so that it follows an overridden date.
        if (datum is { } d) beleg.Datum = d;
        beleg.Positionen.Add(await PositionAsync(preis));
        beleg.LeistungsdatumVon = beleg.Datum;
        return await Daten.BelegSpeichernAsync(beleg);
    }

    /// <summary>Ein Posten „Wartung“ zum Nettopreis mit dem Regelsteuersatz.</summary>
    protected async Task<Belegposition> PositionAsync(decimal preis)
    {
        // Uses the rate flagged as standard. With the default net price of 100, the tests expect
        // 119 gross.
        var satz = (await Daten.ListeAsync<Steuersatz>()).First(s => s.Standard);
        return Belegvorlage.PositionAusArtikel(
            new Artikel { Bezeichnung = "Wartung", Einheit = "LS", PreisNetto = preis }, satz, Kontenrahmen.SKR03);
    }

    /// <summary>Eine festgeschriebene Rechnung.</summary>
    protected async Task<Beleg> RechnungAsync(decimal preis = 100m, DateOnly? datum = null) =>
        await Daten.FestschreibenAsync((await EntwurfAsync(Belegart.Rechnung, preis, datum)).Id);
}
