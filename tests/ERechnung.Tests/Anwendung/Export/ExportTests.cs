/*
 * Tests the accounting export of finalised invoices on top of the Exportplatz setup.
 * ExportVorschauAsync lists candidate documents with their messages. ExportierenAsync produces
 * files and a protocol entry with a SHA-256 checksum. A later export finds an already exported
 * document again only when BereitsExportierteEinbeziehen is set. The tests cover final invoices
 * with deducted partial invoices, empty periods, faulty documents, missing identifiers in the
 * settings, and the permission check for the Sachbearbeitung role.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ERechnung.Anwendung;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.Tests.Anwendung.Export;

public class ExportTests : Exportplatz
{
    [Fact]
    public async Task Festgeschriebene_Rechnungen_und_Zahlungen_nach_DATEV_und_Simba_mit_Protokoll()
    {
        await VorbereitenAsync();
        var einst = await Daten.ExporteinstellungenAsync();
        // The export folder is pointed into the test folder, and the settings are reread so that
        // einst holds the saved values.
        await Daten.ExporteinstellungenSpeichernAsync(einst with { Exportordner = Path.Combine(Ordner, "Export") });
        einst = await Daten.ExporteinstellungenAsync();

        var rechnung = await RechnungAsync();
        // The full payable amount is paid on the invoice date, which the XML export later shows as
        // paidAt.
        await Daten.ZahlungErfassenAsync(rechnung.Id, new Zahlung { Datum = rechnung.Datum, Betrag = rechnung.Zahlbetrag });
        var auftrag = new Exportauftrag(Exportziel.DatevXmlOnline, rechnung.Datum, rechnung.Datum);

        var vorschau = await Daten.ExportVorschauAsync(auftrag);
        var zeile = Assert.Single(vorschau.Zeilen);
        Assert.True(zeile.Enthalten, zeile.Meldungstext);
        Assert.Equal(119m, zeile.Betrag);

        // The first three exports each use a different target. The fourth repeats Exportziel.Simba
        // and includes already exported documents so that it finds the invoice again.
        foreach (var a in new[] { auftrag, auftrag with { Ziel = Exportziel.DatevExtf }, auftrag with { Ziel = Exportziel.Simba },
                     auftrag with { Ziel = Exportziel.Simba, SimbaAlsExtf = true, BereitsExportierteEinbeziehen = true } })
        {
            var ergebnis = await Daten.ExportierenAsync(a);
            Assert.Equal((1, 119m), (ergebnis.Anzahl, ergebnis.Summe));
            // The test expects the entry for the export just made to come first, and compares the
            // file's SHA-256 as upper-case hex with its checksum.
            var protokoll = (await Daten.ExportprotokolleAsync()).First();
            var datei = ergebnis.Dateien.Single(d => d.Name == protokoll.Dateiname);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(datei.Inhalt)), protokoll.Pruefsumme);
            Assert.Equal(rechnung.Id, Assert.Single(protokoll.Belege).BelegId);
        }
        // Saving writes the result below the standard folder for the target and returns a single
        // path, which is opened as a ZIP.
        var zip = (await Daten.ExportierenAsync(auftrag with { BereitsExportierteEinbeziehen = true }))
            .Speichern(Exportergebnis.Standardordner(einst, Exportziel.DatevXmlOnline)).Single();
        Assert.StartsWith(Path.Combine(Ordner, "Export"), zip);
        using (var archiv = ZipFile.OpenRead(zip))
            Assert.Contains(archiv.Entries, e => e.Name.EndsWith(".xml") && new StreamReader(e.Open()).ReadToEnd()
                .Contains($"paidAt>{rechnung.Datum:yyyy-MM-dd}<"));
        // The Exportziel.DatevExtf file is decoded as Latin-1 to find the invoice number.
        Assert.Contains(rechnung.Nummer!, System.Text.Encoding.Latin1.GetString(
            (await Daten.ExportierenAsync(auftrag with { Ziel = Exportziel.DatevExtf, BereitsExportierteEinbeziehen = true })).Dateien[0].Inhalt));
    }

    [Fact]
    public async Task Schlussrechnung_wird_mit_Abzug_der_verrechneten_Abschlaege_exportiert()
    {
        await VorbereitenAsync();
        var projekt = await Daten.SpeichernAsync(new Projekt
        {
            Nummer = "P-1", Bezeichnung = "Umbau", KundeId = Kunde.Id, AuftragssummeNetto = 1000m,
        });
        // A fixed partial invoice of 300 net against an order sum of 1000.
        var abschlag = await Daten.FestschreibenAsync((await Daten.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, 300m))).Id);
        var schluss = await Daten.SchlussrechnungAnlegenAsync(projekt.Id, false);
        schluss.Positionen.Add(await PositionAsync(1000m));
        schluss.LeistungsdatumVon = schluss.Datum;
        schluss = await Daten.FestschreibenAsync((await Daten.BelegSpeichernAsync(schluss)).Id);

        var vorschau = await Daten.ExportVorschauAsync(new Exportauftrag(Exportziel.DatevExtf, abschlag.Datum, schluss.Datum));
        var zeile = vorschau.Zeilen.Single(z => z.Art == Belegart.Schlussrechnung);
        Assert.False(zeile.Fehler, zeile.Meldungstext);
        // 1000 net gives 1190 gross, and subtracting the partial invoice's 357 gross leaves 833.
        // The row amount must equal both that figure and the invoice's payable amount.
        Assert.Equal((schluss.Zahlbetrag, 1190m - 357m), (zeile.Betrag, zeile.Betrag));
        // The partial invoice falls in the same period and is exported as well.
        Assert.All(vorschau.Zeilen, z => Assert.True(z.Enthalten));
    }

    [Fact]
    public async Task Leerer_Zeitraum_wird_gemeldet()
    {
        await VorbereitenAsync();
        var rechnung = await RechnungAsync();
        // January of the previous year holds no documents.
        var leer = new Exportauftrag(Exportziel.DatevXmlOnline, new DateOnly(rechnung.Datum.Year - 1, 1, 1), new DateOnly(rechnung.Datum.Year - 1, 1, 31));

        Assert.Empty((await Daten.ExportVorschauAsync(leer)).Zeilen);
        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.ExportierenAsync(leer));
        Assert.Contains("keine (noch nicht exportierten) Belege", fehler.Message);
        // A rejected export writes no protocol.
        Assert.Empty(await Daten.ExportprotokolleAsync());
    }

    [Fact]
    public async Task Fehlerhafte_Rechnung_haelt_den_Export_an_oder_wird_ausgelassen()
    {
        await VorbereitenAsync();
        var gut = await RechnungAsync();
        // A price of 0 gives an invoice with a zero total, which the preview marks as faulty and
        // excluded.
        var schlecht = await RechnungAsync(0m);
        var auftrag = new Exportauftrag(Exportziel.DatevXmlOnline, gut.Datum, gut.Datum);

        var zeile = (await Daten.ExportVorschauAsync(auftrag)).Zeilen.Single(z => z.BelegId == schlecht.Id);
        Assert.True(zeile.Fehler && !zeile.Enthalten);
        // Without FehlerhafteAuslassen, the faulty document stops the whole export with a message
        // naming its number.
        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.ExportierenAsync(auftrag));
        Assert.Contains($"{schlecht.Nummer}: Gesamtbetrag 0,00 – DATEV lässt keine Belege ohne Betrag zu.", fehler.Fehler);

        // When faulty documents are skipped, the good invoice is exported, one document is counted
        // as left out, and the good one then shows as already exported.
        var ergebnis = await Daten.ExportierenAsync(auftrag with { FehlerhafteAuslassen = true });
        Assert.Equal((1, 119m, 1), (ergebnis.Anzahl, ergebnis.Summe, ergebnis.Ausgelassen));
        Assert.True((await Daten.ExportVorschauAsync(auftrag)).Zeilen.Single(z => z.BelegId == gut.Id).BereitsExportiert);
    }

    [Fact]
    public async Task Ohne_DATEV_Kennungen_nur_XML_Export_und_Einstellungen_werden_geprueft()
    {
        // Sets up without the adviser and client numbers that Exportziel.DatevExtf requires.
        await VorbereitenAsync(datevKennungen: false);
        var rechnung = await RechnungAsync();
        var auftrag = new Exportauftrag(Exportziel.DatevExtf, rechnung.Datum, rechnung.Datum);

        Assert.Contains((await Daten.ExportVorschauAsync(auftrag)).Allgemein, m => m.StartsWith("Beraternummer fehlt"));
        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(() => Daten.ExportierenAsync(auftrag));
        Assert.Contains(fehler.Fehler, m => m.StartsWith("Mandantennummer fehlt"));
        // The XML target does not need these numbers and still produces one file.
        Assert.Single((await Daten.ExportierenAsync(auftrag with { Ziel = Exportziel.DatevXmlOnline })).Dateien);

        // Saving settings with a blank folder label is rejected.
        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            Daten.ExporteinstellungenSpeichernAsync(new Exporteinstellungen { Ordnerbezeichnung = " " }));
    }

    [Fact]
    public async Task Sachbearbeitung_sieht_die_Vorschau_darf_aber_nicht_exportieren_oder_einstellen()
    {
        await VorbereitenAsync();
        var rechnung = await RechnungAsync();
        // A second user with the Sachbearbeitung role logs in to the same database.
        await Daten.BenutzerAnlegenAsync("sb", "Sachbearbeiter", "sb-geheim1", Benutzerrolle.Sachbearbeitung);
        var sb = (await Arbeitsbereich.AnmeldenAsync(Factory, "sb", "sb-geheim1"))!;
        var auftrag = new Exportauftrag(Exportziel.DatevXmlOnline, rechnung.Datum, rechnung.Datum);

        Assert.Single((await sb.ExportVorschauAsync(auftrag)).Zeilen);
        // The preview is allowed, but exporting and changing settings raise
        // KeineBerechtigungException.
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => sb.ExportierenAsync(auftrag));
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => sb.ExporteinstellungenSpeichernAsync(new Exporteinstellungen()));
    }
}
