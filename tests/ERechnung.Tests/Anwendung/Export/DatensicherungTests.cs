/*
 * Tests backup, check, restore and relocation of the database, using Factory, Ordner and Passwort
 * from the Exportplatz base. Datensicherung.ErstellenAsync writes a backup as a ZIP, and
 * PruefenAsync reads it back and reports counts and messages. WiederherstellenAsync restores into
 * a new folder only when that check passes. The damage test edits the ZIP in place to prove that
 * altered database bytes or a missing archive entry are caught.
 */
using System.IO.Compression;
using ERechnung.Anwendung;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Anwendung.Export;

public class DatensicherungTests : Exportplatz
{
    [Fact]
    public async Task Sichern_pruefen_und_als_neue_Datenbank_wiederherstellen()
    {
        await VorbereitenAsync();
        var rechnung = await RechnungAsync();
        // No backup is recorded before the first one is written.
        Assert.Null(await Datensicherung.LetzteAsync(Factory));

        var zip = await Datensicherung.ErstellenAsync(Factory, Path.Combine(Ordner, "Sicherungen"), "admin");
        var pruefung = await Datensicherung.PruefenAsync(zip);
        Assert.True(pruefung.Ok, string.Join(" ", pruefung.Meldungen));
        // One document, finalised. The company name comes from the Exportplatz setup.
        Assert.Equal((1, 1, "Muster GmbH"), (pruefung.Info.Belege, pruefung.Info.Festgeschrieben, pruefung.Info.Firma));
        Assert.True(pruefung.Info.ArchivDateien > 0);
        Assert.Equal(zip, (await Datensicherung.LetzteAsync(Factory))?.Datei);

        var neu = await Datensicherung.WiederherstellenAsync(zip, Path.Combine(Ordner, "Zurueck"));
        // The restored copy is opened and logged into like a fresh database, with the same
        // credentials.
        var daten = (await Arbeitsbereich.AnmeldenAsync(await Arbeitsbereich.OeffnenAsync(neu), "admin", Passwort))!;
        Assert.Equal(rechnung.Nummer, (await daten.BelegLadenAsync(rechnung.Id)).Nummer);
        // The archive folder setting is rewritten to sit next to the restored database file.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(neu)!, "Archiv"), await daten.EinstellungAsync(Einstellungsschluessel.Archivordner));
        Assert.NotEmpty((await daten.ArchivAsync(rechnung.Id)).Pdf);
        // Restoring into the same folder a second time is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Datensicherung.WiederherstellenAsync(zip, Path.Combine(Ordner, "Zurueck")));
    }

    [Fact]
    public async Task Umzug_legt_die_Datenbank_neu_an_und_vermerkt_den_Weg_in_der_alten()
    {
        var (factory, daten) = await EinrichtenAsync();
        var ziel = Path.Combine(Ordner, "Dienst");

        var neu = await Datensicherung.UmziehenAsync(factory, ziel, "admin");
        // The new database lands in a Hauptinstanz subfolder of the target, and the old database
        // records that path.
        Assert.Equal(Path.Combine(ziel, "Hauptinstanz", "Rechnungen.avokontor"), neu);
        Assert.Equal(neu, await daten.EinstellungAsync(Datensicherung.VerschobenNach));
        // Moving does not count as a backup.
        Assert.Null(await Datensicherung.LetzteAsync(factory));
        Assert.True(await Arbeitsbereich.IstEingerichtetAsync(await Arbeitsbereich.OeffnenAsync(neu)));
        // A second move to the same target uses a new folder whose name adds a suffix to
        // Hauptinstanz.
        Assert.StartsWith(Path.Combine(ziel, "Hauptinstanz_"), await Datensicherung.UmziehenAsync(factory, ziel, "admin"));
    }

    [Theory]
    [InlineData("datenbank.erechnung", "Prüfsumme der Datenbank stimmt nicht")]
    [InlineData("Archiv/", "Archiv unvollständig")]
    public async Task Beschaedigte_Sicherung_wird_abgewiesen(string eintrag, string meldung)
    {
        await VorbereitenAsync();
        await RechnungAsync();
        var zip = await Datensicherung.ErstellenAsync(Factory, Path.Combine(Ordner, "Sicherungen"), "admin");
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            // Takes the first entry whose path starts with the given name, either the database
            // file or anything under Archiv/.
            var e = archiv.Entries.First(x => x.FullName.StartsWith(eintrag));
            using var ms = new MemoryStream();
            using (var s = e.Open()) s.CopyTo(ms);
            // The entry is removed, and only the database file is written back in altered form, so
            // the archive case ends with one entry missing.
            e.Delete();
            if (eintrag.EndsWith(".erechnung"))
            {
                var bytes = ms.ToArray();
                // Inverting all bits of the byte 100 from the end changes the content but keeps
                // the length.
                bytes[^100] ^= 0xFF;
                using var s = archiv.CreateEntry(eintrag).Open();
                s.Write(bytes);
            }
        }

        var pruefung = await Datensicherung.PruefenAsync(zip);
        Assert.False(pruefung.Ok);
        Assert.Contains(pruefung.Meldungen, m => m.StartsWith(meldung));
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Datensicherung.WiederherstellenAsync(zip, Path.Combine(Ordner, "Zurueck")));
        Assert.StartsWith("Die Sicherung ist fehlerhaft", fehler.Message);
        // A failed check stops the restore before any target folder is created.
        Assert.False(Directory.Exists(Path.Combine(Ordner, "Zurueck")));
    }

    [Fact]
    public async Task Fremde_ZIP_Datei_ist_keine_Sicherung()
    {
        var zip = Path.Combine(Ordner, "fremd.zip");
        // An archive with a single unrelated, empty entry.
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create)) archiv.CreateEntry("liesmich.txt");
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => Datensicherung.PruefenAsync(zip));
        Assert.Contains("keine OBVOLIN-Kontor-Sicherung", fehler.Message);
    }
}
