/*
 * Covers the two special start modes. Demodaten.AnlegenAsync fills a database at a path, with a
 * demo login, master data, documents and archived PDFs, and running it again replaces the data
 * instead of adding to it. Pruefpaket.ErzeugenAsync writes databases, case documents and a
 * Markdown guide into a folder and returns the case list. It refuses to write into a folder that
 * already holds a package.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung.Start;

/// <summary>Die Startarten <c>--demo</c> und <c>--pruefpaket</c> aus App.xaml.cs.</summary>
public class DemoUndPruefpaketTests : Arbeitsplatz
{
    [Fact]
    public async Task Demo_legt_eine_Datenbank_mit_Kunden_Artikeln_und_Belegen_an()
    {
        await Demodaten.AnlegenAsync(Pfad);
        // Ein zweiter Start (ein neuer Prozess: ohne offene Verbindungen) überschreibt den Bestand, statt ihn zu verdoppeln.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        await Demodaten.AnlegenAsync(Pfad);

        var factory = await Arbeitsbereich.OeffnenAsync(Pfad);
        var demo = (await Arbeitsbereich.AnmeldenAsync(factory, "demo", "demo1234"))!;
        var belege = await demo.BelegeAsync(new Belegfilter());

        // Customers flagged IstMuster are left out of the count.
        Assert.Equal(4, (await demo.ListeAsync<Kunde>()).Count(k => !k.IstMuster));
        Assert.Equal(6, (await demo.ListeAsync<Artikel>()).Count);
        Assert.Equal(4, belege.Count(b => b.IstFestgeschrieben));   // zwei Rechnungen, zwei Abschläge
        Assert.Contains(belege, b => b.Art == Belegart.Angebot);
        Assert.Contains(belege, b => b.Art == Belegart.Schlussrechnung && !b.IstFestgeschrieben);
        // The demo writes at least one PDF somewhere below the Archiv folder.
        Assert.True(Directory.EnumerateFiles(Path.Combine(Ordner, "Archiv"), "*.pdf", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public async Task Pruefpaket_legt_Datenbanken_Faelle_und_Anleitung_im_Ordner_an()
    {
        var ziel = Path.Combine(Ordner, "paket");

        var faelle = await Pruefpaket.ErzeugenAsync(ziel);

        // The case numbers come back in this exact order, including the lettered sub-cases.
        Assert.Equal(["01", "02", "03", "04", "05", "06", "07", "08", "09a", "09b", "09c", "10", "11", "12a", "12b", "13", "14", "20"],
            faelle.Select(f => f.Nr));
        // Files of every case except 20 lie under Belege; the files of case 20 lie directly in the
        // package folder.
        Assert.All(faelle.Where(f => f.Nr != "20").SelectMany(f => f.Dateien),
            datei => Assert.True(File.Exists(Path.Combine(ziel, "Belege", datei)), datei));
        Assert.All(faelle.Single(f => f.Nr == "20").Dateien, datei => Assert.True(File.Exists(Path.Combine(ziel, datei)), datei));
        Assert.Contains(".xml", string.Join(" ", faelle.Single(f => f.Nr == "04").Dateien));
        var anleitung = File.ReadAllText(Path.Combine(ziel, "Pruefanleitung.md"));
        // The guide holds one table row per case, with its number and title.
        Assert.All(faelle, f => Assert.Contains($"| {f.Nr} | {f.Titel} |", anleitung));
        // Both databases accept the same checker login.
        foreach (var datei in new[] { "Pruefpaket.avokontor", "Pruefpaket-Kleinunternehmer.avokontor" })
        {
            var factory = await Arbeitsbereich.OeffnenAsync(Path.Combine(ziel, "Datenbank", datei));
            Assert.NotNull(await Arbeitsbereich.AnmeldenAsync(factory, "pruefer", "pruefen123"));
        }

        // In einen Ordner mit einem Prüfpaket wird kein zweites geschrieben.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Pruefpaket.ErzeugenAsync(ziel));
    }
}
