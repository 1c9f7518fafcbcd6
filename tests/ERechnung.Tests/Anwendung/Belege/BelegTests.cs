/*
 * Walks documents through the life cycle the list and editor use: draft, check, then fixing.
 * Fixing assigns the number, writes the PDF/A-3 and (for invoices) the XML to the archive, and
 * locks the document under GoBD. Further tests cover offers and delivery notes, editing and
 * filtering drafts, and refusing to delete a numbered draft. They also cover rejection by the
 * check without using up a number, and preview, printing and detection of an altered archive file.
 */
using System.Security.Cryptography;
using System.Text;
using ERechnung.Anwendung;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Data;
using ERechnung.Export.Pdf;

namespace ERechnung.Tests.Anwendung.Belege;

/// <summary>Belege wie die Belegliste und der Beleg-Editor sie anlegen, speichern, prüfen, festschreiben und zeigen.</summary>
public sealed class BelegTests : Belegplatz
{
    [Fact]
    public async Task Rechnung_vom_Entwurf_bis_zur_Festschreibung()
    {
        await VorbereitenAsync();
        var entwurf = await EntwurfAsync();
        Assert.Null(entwurf.Nummer);
        // The helper's draft comes to 100 net and 119 gross; see the quantity change in the next
        // test.
        Assert.Equal(119m, entwurf.SummeBrutto);

        var zeile = Assert.Single(await Daten.BelegeAsync(new Belegfilter { Art = Belegart.Rechnung, Status = Belegstatus.Entwurf }));
        Assert.Equal((entwurf.Id, "Kunde AG"), (zeile.Id, zeile.Kunde));
        // The draft must pass the check without error-level messages, or fixing would throw.
        Assert.DoesNotContain(await Daten.BelegPruefenAsync(await Daten.BelegLadenAsync(entwurf.Id)), m => m.Schwere == Schwere.Fehler);

        // The number is assigned only at fixing; the draft had none.
        var rechnung = await Daten.FestschreibenAsync(entwurf.Id);
        Assert.Equal(Belegstatus.Festgeschrieben, rechnung.Status);
        Assert.False(string.IsNullOrEmpty(rechnung.Nummer));

        // PDF/A-3 mit eingebetteter E-Rechnung und die XML-Datei im Archivordner, mit ihrer SHA-256-Summe.
        var archiv = Path.Combine(Ordner, "Archiv");
        var pdf = File.ReadAllBytes(Path.Combine(archiv, rechnung.ArchivPdfPfad!));
        var xml = File.ReadAllBytes(Path.Combine(archiv, rechnung.ArchivXmlPfad!));
        Assert.Empty(PdfA3Pruefer.Pruefe(pdf, erwarteXml: true));
        Assert.Equal(xml, PdfA3Pruefer.LeseEingebetteteXml(pdf));
        // ArchivHash is the upper-case hex SHA-256 of the PDF bytes followed directly by the XML
        // bytes, so changing either file changes it.
        Assert.Equal(Convert.ToHexString(SHA256.HashData([.. pdf, .. xml])), rechnung.ArchivHash);
        Assert.Equal(pdf, (await Daten.ArchivAsync(rechnung.Id)).Pdf);

        // Die GoBD-Sperre hält: weder ändern noch löschen noch erneut festschreiben.
        rechnung.Betreff = "geändert";
        // Saving and deleting a fixed document raise GoBDVerletzungException, while fixing it
        // again raises InvalidOperationException.
        await Assert.ThrowsAsync<GoBDVerletzungException>(() => Daten.BelegSpeichernAsync(rechnung));
        await Assert.ThrowsAsync<GoBDVerletzungException>(() => Daten.BelegLoeschenAsync(rechnung.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.FestschreibenAsync(rechnung.Id));
    }

    [Theory]
    [InlineData(Belegart.Angebot)]
    [InlineData(Belegart.Lieferschein)]
    public async Task Andere_Belegarten_entwerfen_und_festschreiben(Belegart art)
    {
        await VorbereitenAsync();
        // A Rechnung draft is created first, so the single hit of the Art filter below shows that
        // other document types are excluded.
        await EntwurfAsync();
        var entwurf = await EntwurfAsync(art);
        // Offers are valid until 30 days after their date; delivery notes have no such date.
        Assert.Equal(art == Belegart.Angebot ? entwurf.Datum.AddDays(30) : null, entwurf.GueltigBis);
        // Der Kopftext ist der vorbelegte Standard dieser Belegart, nie der einer anderen.
        Assert.Equal(Vorbelegung.Textbausteine().SingleOrDefault(t => t.Art == Textbausteinart.Kopftext && t.Belegart == art)?.Text, entwurf.Kopftext);
        Assert.Equal(entwurf.Id, Assert.Single(await Daten.BelegeAsync(new Belegfilter { Art = art })).Id);

        var fest = await Daten.FestschreibenAsync(entwurf.Id);
        Assert.Null(fest.ArchivXmlPfad);   // E-Rechnung nur für Rechnungsbelege
        Assert.True(File.Exists(Path.Combine(Ordner, "Archiv", fest.ArchivPdfPfad!)));
    }

    [Fact]
    public async Task Entwurf_bearbeiten_filtern_und_loeschen()
    {
        await VorbereitenAsync();
        var entwurf = await EntwurfAsync();
        // Quantity 3 triples the totals: 300 net and 300 × 1.19 = 357 gross.
        entwurf.Positionen[0].Menge = 3;
        entwurf.Betreff = "Wartung Mai";
        var gespeichert = await Daten.BelegSpeichernAsync(entwurf);
        Assert.Equal((300m, 357m), (gespeichert.SummeNetto, gespeichert.SummeBrutto));

        // Search text, customer and year all match the one draft, while the status filter and the
        // previous-year filter each find nothing.
        Assert.Single(await Daten.BelegeAsync(new Belegfilter { Suchtext = "Kunde AG", KundeId = Kunde.Id, Jahr = gespeichert.Datum.Year }));
        Assert.Empty(await Daten.BelegeAsync(new Belegfilter { Status = Belegstatus.Festgeschrieben }));
        Assert.Empty(await Daten.BelegeAsync(new Belegfilter { Jahr = gespeichert.Datum.Year - 1 }));

        await Daten.BelegLoeschenAsync(gespeichert.Id);
        Assert.Empty(await Daten.BelegeAsync(new Belegfilter()));
    }

    [Fact]
    public async Task Entwurf_mit_Nummer_wird_nicht_geloescht()
    {
        await VorbereitenAsync();
        var entwurf = await EntwurfAsync();
        // Der Stand nach einem abgebrochenen Festschreiben: die Nummer ist vergeben, der Beleg noch Entwurf.
        var factory = await Arbeitsbereich.OeffnenAsync(Pfad);
        await using (var db = await factory.CreateDbContextAsync())
        {
            (await db.Belege.FindAsync(entwurf.Id))!.Nummer = "RE-9999";
            await db.SaveChangesAsync();
        }
        await Assert.ThrowsAsync<GoBDVerletzungException>(() => Daten.BelegLoeschenAsync(entwurf.Id));
    }

    [Theory]
    [InlineData(Belegart.Rechnung, 0, "keine Leistungsposition")]
    [InlineData(Belegart.Gutschrift, 100, "Steuernummer oder USt-IdNr. des leistenden Unternehmers")]
    public async Task Fehlerhafter_Beleg_wird_mit_Pruefmeldungen_abgewiesen(Belegart art, int preis, string meldung)
    {
        await VorbereitenAsync();
        // Price 0 selects an empty new document without any position; any other price yields a
        // draft with that price.
        var entwurf = preis == 0
            ? await Daten.BelegSpeichernAsync(await Daten.NeuerBelegAsync(art, Kunde.Id))
            : await EntwurfAsync(art, preis);

        Assert.Contains(await Daten.BelegPruefenAsync(entwurf), m => m.Schwere == Schwere.Fehler && m.Text.Contains(meldung));
        // Fixing runs the same check and throws with its messages before any number is taken.
        var fehler = await Assert.ThrowsAsync<PruefungFehlgeschlagenException>(() => Daten.FestschreibenAsync(entwurf.Id));
        Assert.Contains(fehler.Meldungen, m => m.Text.Contains(meldung));
        var danach = await Daten.BelegLadenAsync(entwurf.Id);
        Assert.Equal((Belegstatus.Entwurf, (string?)null), (danach.Status, danach.Nummer));   // keine Nummer verbraucht
    }

    [Fact]
    public async Task Anzeigen_Drucken_und_Archivpruefung()
    {
        await VorbereitenAsync();
        var entwurf = await EntwurfAsync();
        // A preview starts with the %PDF header, embeds no XML and leaves the draft without a
        // number.
        var vorschau = await Daten.VorschauPdfAsync(entwurf, Briefkopf.Vollstaendig);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(vorschau, 0, 4));
        Assert.Null(PdfA3Pruefer.LeseEingebetteteXml(vorschau));   // ein Entwurf trägt keine E-Rechnung
        Assert.Null(entwurf.Nummer);

        var rechnung = await Daten.FestschreibenAsync(entwurf.Id);
        var archiv = await Daten.ArchivAsync(rechnung.Id);
        // Printing with the full letterhead returns exactly the archived PDF, while the
        // pre-printed-paper variant yields a different PDF.
        Assert.Equal(archiv.Pdf, await Daten.DruckPdfAsync(rechnung.Id, Briefkopf.Vollstaendig));
        Assert.NotEqual(archiv.Pdf, await Daten.DruckPdfAsync(rechnung.Id, Briefkopf.VorgedrucktesPapier));

        // Eine veränderte Archivdatei fällt auf.
        var xml = Path.Combine(Ordner, "Archiv", rechnung.ArchivXmlPfad!);
        // The attributes are reset to Normal first, so a read-only flag on the archived file
        // cannot block the append.
        File.SetAttributes(xml, FileAttributes.Normal);
        File.AppendAllText(xml, " ");
        // A single appended space is enough for ArchivAsync to refuse with a message containing
        // "verändert".
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => Daten.ArchivAsync(rechnung.Id));
        Assert.Contains("verändert", fehler.Message);
    }
}
