/*
 * Exercises the startup and account paths that the app calls: Arbeitsbereich opens, sets up and
 * logs in; Kontozugang resets passwords; Datensicherung moves the database; Pruefpflicht records
 * the confirmed notice. Most tests start from the inherited EinrichtenAsync, which returns a
 * factory and an administrator's IDatenzugriff. Further users are logged in with AnmeldenAsync,
 * which returns null on refusal instead of throwing. The rules checked include trimmed names, the
 * password minimum, unique names, the last administrator, role rights, a single-use recovery key,
 * manufacturer answers signed with a foreign key, and matching of the notice's check value.
 */
using System.Security.Cryptography;
using ERechnung.Anwendung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Tests.Anwendung.Start;

/// <summary>Start, Ersteinrichtung, Anmeldung, Benutzer, Passwort vergessen und Prüfpflicht, wie ERechnung.App sie aufruft.</summary>
public class AnmeldungTests : Arbeitsplatz
{
    /// <summary>So liest App.xaml.cs die Einstellung beim Öffnen einer lokalen Datenbank.</summary>
    private static async Task<string?> VerschobenNachAsync(IDbContextFactory<ERechnungDbContext> factory)
    {
        // Each call gets its own context, which is disposed when the method returns.
        await using var pruef = await factory.CreateDbContextAsync();
        // SingleOrDefaultAsync yields null when the setting is missing and throws if it exists
        // more than once.
        return await pruef.Einstellungen.Where(x => x.Schluessel == "Datenbank.VerschobenNach")
            .Select(x => x.Wert).SingleOrDefaultAsync();
    }

    [Fact]
    public async Task Oeffnen_neue_Datei_ist_nicht_eingerichtet_und_nicht_verschoben()
    {
        // Opening succeeds even though the folders on this path do not exist yet, and the
        // resulting file counts as not set up.
        var factory = await Arbeitsbereich.OeffnenAsync(Path.Combine(Ordner, "neu", "unter", "daten.avokontor"));

        Assert.False(await Arbeitsbereich.IstEingerichtetAsync(factory));
        Assert.Null(await VerschobenNachAsync(factory));
    }

    [Fact]
    public async Task Eine_Datei_die_keine_Datenbank_ist_laesst_sich_nicht_oeffnen()
    {
        // A plain text file at Pfad makes opening fail with SqliteException.
        File.WriteAllText(Pfad, "Dies ist keine Datenbank, sondern ein Brief.");

        await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => Arbeitsbereich.OeffnenAsync(Pfad));
    }

    [Fact]
    public async Task Umgezogene_Datenbank_nennt_beim_Oeffnen_den_neuen_Ort()
    {
        var (factory, daten) = await EinrichtenAsync();
        // UmziehenAsync returns the new path. The old file keeps a Datenbank.VerschobenNach
        // setting naming it, while the new file is set up and has no such setting.
        var neu = await Datensicherung.UmziehenAsync(factory, Path.Combine(Ordner, "dienst"), daten.Benutzer.Anmeldename);

        Assert.Equal(neu, await VerschobenNachAsync(await Arbeitsbereich.OeffnenAsync(Pfad)));
        var neueFactory = await Arbeitsbereich.OeffnenAsync(neu);
        Assert.True(await Arbeitsbereich.IstEingerichtetAsync(neueFactory));
        Assert.Null(await VerschobenNachAsync(neueFactory));
    }

    [Fact]
    public async Task Ersteinrichtung_legt_Administrator_an_und_erzeugt_Wiederherstellungsschluessel()
    {
        var (factory, daten) = await EinrichtenAsync();

        Assert.Equal(Benutzerrolle.Administrator, daten.Benutzer.Rolle);
        // The administrator can create a new recovery key, and it is never blank.
        Assert.False(string.IsNullOrWhiteSpace(await daten.WiederherstellungsschluesselNeuAsync()));
        Assert.True(await Kontozugang.HatSchluesselAsync(factory));
        // A second first-time setup on an already set up file throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Arbeitsbereich.ErsteinrichtungAsync(factory, NeueFirma(), "zweiter", "Zweiter", Passwort));
    }

    [Fact]
    public async Task Ersteinrichtung_ohne_Pflichtangaben_der_Firma_laesst_die_Datei_leer()
    {
        var factory = await Arbeitsbereich.OeffnenAsync(Pfad);

        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            Arbeitsbereich.ErsteinrichtungAsync(factory, new Firma { Name = "Nur Name" }, "admin", "Admin", Passwort));
        Assert.False(await Arbeitsbereich.IstEingerichtetAsync(factory));
    }

    [Fact]
    public async Task Anmeldung_mit_richtigem_Passwort_auch_mit_Leerzeichen_um_den_Namen()
    {
        var (factory, _) = await EinrichtenAsync();

        // Spaces around the login name are trimmed: " admin " logs in as "admin".
        var daten = await Arbeitsbereich.AnmeldenAsync(factory, " admin ", Passwort);

        Assert.Equal("admin", daten!.Benutzer.Anmeldename);
        // The returned user carries an empty PasswortHash.
        Assert.Equal("", daten.Benutzer.PasswortHash);
        Assert.False(daten.Benutzer.PasswortAendern);
    }

    [Theory]
    [InlineData("admin", "GEHEIM123")]     // falsch: Groß- und Kleinschreibung zählt
    [InlineData("inaktiv", "inaktiv123")]  // richtig, aber deaktiviert
    public async Task Anmeldung_wird_abgelehnt(string name, string passwort)
    {
        var (factory, admin) = await EinrichtenAsync();
        var inaktiv = await admin.BenutzerAnlegenAsync("inaktiv", "Inaktiv", "inaktiv123", Benutzerrolle.Sachbearbeitung);
        // Deactivating the user makes even the correct password return null from AnmeldenAsync.
        await admin.BenutzerAendernAsync(inaktiv.Id, "Inaktiv", null, Benutzerrolle.Sachbearbeitung, aktiv: false);

        Assert.Null(await Arbeitsbereich.AnmeldenAsync(factory, name, passwort));
    }

    [Fact]
    public async Task Einmalpasswort_des_Administrators_verlangt_ein_eigenes_Passwort()
    {
        var (factory, admin) = await EinrichtenAsync();
        var neu = await admin.BenutzerAnlegenAsync("bea", "Bea Buch", "start1234", Benutzerrolle.Buchhaltung);
        // When an administrator sets another user's password, PasswortAendern is set. Once the
        // user sets their own password, the flag clears and the administrator's password stops
        // working.
        await admin.PasswortSetzenAsync(neu.Id, "einmal123");

        var bea = (await Arbeitsbereich.AnmeldenAsync(factory, "bea", "einmal123"))!;
        Assert.True(bea.Benutzer.PasswortAendern);
        await bea.PasswortSetzenAsync(bea.Benutzer.Id, "eigenes123");

        Assert.Null(await Arbeitsbereich.AnmeldenAsync(factory, "bea", "einmal123"));
        Assert.False((await Arbeitsbereich.AnmeldenAsync(factory, "bea", "eigenes123"))!.Benutzer.PasswortAendern);
    }

    [Fact]
    public async Task Benutzer_anlegen_Rolle_aendern_und_auflisten()
    {
        var (_, admin) = await EinrichtenAsync();
        // The login name, display name and email are stored trimmed.
        var neu = await admin.BenutzerAnlegenAsync(" sabine ", "Sabine", "start1234", Benutzerrolle.Sachbearbeitung);

        await admin.BenutzerAendernAsync(neu.Id, " Sabine S. ", " s@example.org ", Benutzerrolle.Buchhaltung, aktiv: true);

        var liste = await admin.BenutzerAsync();
        var sabine = Assert.Single(liste, b => b.Anmeldename == "sabine");
        Assert.Equal(("Sabine S.", "s@example.org", Benutzerrolle.Buchhaltung), (sabine.Anzeigename, sabine.Email, sabine.Rolle));
        // Every listed user comes back with an empty hash.
        Assert.All(liste, b => Assert.Equal("", b.PasswortHash));
    }

    [Fact]
    public async Task Benutzerregeln_doppelter_Name_kurzes_Passwort_letzter_Administrator()
    {
        var (_, admin) = await EinrichtenAsync();

        // A duplicate login name throws EingabeFehlerException.
        await Assert.ThrowsAsync<EingabeFehlerException>(() => admin.BenutzerAnlegenAsync("admin", "Noch einer", "start1234", Benutzerrolle.NurLesen));
        // A seven-character password is too short. Creating a user with it throws
        // ArgumentException, while PasswortSetzenAsync throws EingabeFehlerException.
        await Assert.ThrowsAsync<ArgumentException>(() => admin.BenutzerAnlegenAsync("kurz", "Kurz", "1234567", Benutzerrolle.NurLesen));
        await Assert.ThrowsAsync<EingabeFehlerException>(() => admin.PasswortSetzenAsync(admin.Benutzer.Id, "1234567"));
        // Demoting the only active administrator throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            admin.BenutzerAendernAsync(admin.Benutzer.Id, "Anna", null, Benutzerrolle.Buchhaltung, aktiv: true));
    }

    [Fact]
    public async Task Ohne_Verwaltungsrecht_wird_die_Benutzerverwaltung_verweigert()
    {
        var (factory, admin) = await EinrichtenAsync();
        await admin.BenutzerAnlegenAsync("buch", "Buchhaltung", "buch12345", Benutzerrolle.Buchhaltung);
        var buch = (await Arbeitsbereich.AnmeldenAsync(factory, "buch", "buch12345"))!;

        // The Buchhaltung role is denied creating and changing users, setting another user's
        // password and creating a recovery key, but may still list users.
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => buch.BenutzerAnlegenAsync("x", "X", "start1234", Benutzerrolle.Administrator));
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => buch.BenutzerAendernAsync(buch.Benutzer.Id, "B", null, Benutzerrolle.Administrator, true));
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => buch.PasswortSetzenAsync(admin.Benutzer.Id, "fremd1234"));
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => buch.WiederherstellungsschluesselNeuAsync());
        Assert.NotEmpty(await buch.BenutzerAsync());
    }

    [Fact]
    public async Task Passwort_vergessen_mit_Wiederherstellungsschluessel()
    {
        var (factory, admin) = await EinrichtenAsync();
        var schluessel = await admin.WiederherstellungsschluesselNeuAsync();
        // A second administrator exists first, so the first one can be deactivated.
        await admin.BenutzerAnlegenAsync("admin2", "Zweiter Admin", "zweiter123", Benutzerrolle.Administrator);
        await admin.BenutzerAendernAsync(admin.Benutzer.Id, "Anna", null, Benutzerrolle.Administrator, aktiv: false);

        var neuerSchluessel = await Kontozugang.MitSchluesselZuruecksetzenAsync(factory, schluessel, "admin", "wieder1234");

        Assert.NotEqual(schluessel, neuerSchluessel);
        Assert.NotNull(await Arbeitsbereich.AnmeldenAsync(factory, "admin", "wieder1234"));
        // Der alte Schlüssel ist verbraucht.
        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            Kontozugang.MitSchluesselZuruecksetzenAsync(factory, schluessel, "admin", "nochmal123"));
    }

    [Theory]
    [InlineData("falscher-schluessel", "admin", "wieder1234")]
    [InlineData(null, "niemand", "wieder1234")]
    [InlineData(null, "admin", "kurz")]
    public async Task Passwort_vergessen_wird_abgelehnt(string? schluessel, string name, string neu)
    {
        var (factory, admin) = await EinrichtenAsync();
        // Three refusals are covered: a wrong key, an unknown user and a too-short password.
        // Afterwards the original password still works.
        var richtig = await admin.WiederherstellungsschluesselNeuAsync();

        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            Kontozugang.MitSchluesselZuruecksetzenAsync(factory, schluessel ?? richtig, name, neu));
        Assert.NotNull(await Arbeitsbereich.AnmeldenAsync(factory, "admin", Passwort));
    }

    [Fact]
    public async Task Herstelleranfrage_und_eine_fremd_signierte_Antwort_wird_abgelehnt()
    {
        var (factory, _) = await EinrichtenAsync();
        // Ohne offene Anfrage gibt es nichts zu beantworten.
        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            Kontozugang.HerstellerAntwortAsync(factory, "ABCDE", "admin", "neu123456"));

        var anfrage = await Kontozugang.HerstellerAnfrageAsync(factory);
        // The request decodes to 16 bytes of Daten.
        Assert.Equal(16, Herstellerzugang.AnfrageLesen(anfrage)!.Daten.Length);

        // A freshly created P-256 key signs the answer, so the signature does not come from the
        // expected key and the answer is refused.
        using var fremd = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var antwort = Herstellerzugang.Antwort(anfrage, Herstelleraktion.AdminPasswortZuruecksetzen, fremd);
        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            Kontozugang.HerstellerAntwortAsync(factory, antwort, "admin", "neu123456"));
        // The failed answer leaves the administrator's password unchanged.
        Assert.NotNull(await Arbeitsbereich.AnmeldenAsync(factory, "admin", Passwort));
    }

    [Fact]
    public async Task Pruefpflicht_bestaetigen_gilt_fuer_den_mitgelieferten_Hinweis()
    {
        var (_, daten) = await EinrichtenAsync();
        Assert.Contains("prüfe", Pruefpflicht.Text);
        // Before confirmation, the lookup for the shipped check value returns null.
        Assert.Null(await daten.PruefpflichtAsync(Pruefpflicht.Pruefwert));

        await daten.PruefpflichtBestaetigenAsync(Pruefpflicht.Pruefwert, "im Programm");

        // Looking up the upper-cased value still finds the confirmation, so the comparison ignores
        // case.
        var bestaetigt = await daten.PruefpflichtAsync(Pruefpflicht.Pruefwert.ToUpperInvariant());
        Assert.Equal(("admin", "im Programm"), (bestaetigt!.Benutzer, bestaetigt.Quelle));
        // A check value computed from other bytes matches no confirmation.
        Assert.Null(await daten.PruefpflichtAsync(Pruefpflicht.PruefwertVon([1, 2, 3])));
    }

    [Fact]
    public async Task Pruefpflicht_Regeln_Pruefwert_Rechte_und_eigene_Einstellung()
    {
        var (factory, admin) = await EinrichtenAsync();
        await admin.BenutzerAnlegenAsync("leser", "Leser", "leser1234", Benutzerrolle.NurLesen);
        var leser = (await Arbeitsbereich.AnmeldenAsync(factory, "leser", "leser1234"))!;

        // "abc" is not a valid check value. A read-only user may not confirm. Setting the
        // Pruefpflicht.Einstellung directly is not supported.
        await Assert.ThrowsAsync<EingabeFehlerException>(() => admin.PruefpflichtBestaetigenAsync("abc", "im Programm"));
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => leser.PruefpflichtBestaetigenAsync(Pruefpflicht.Pruefwert, "im Programm"));
        await Assert.ThrowsAsync<NotSupportedException>(() => admin.EinstellungSetzenAsync(Pruefpflicht.Einstellung, "{}"));
    }

    [Fact]
    public void Setupnachweis_gilt_nur_fuer_denselben_Hinweis()
    {
        var datei = Path.Combine(Ordner, Pruefpflicht.Nachweisdatei);
        File.WriteAllText(datei, $$"""{"sha256":"{{Pruefpflicht.Pruefwert}}","bestaetigt":"2026-03-01T10:00:00","benutzer":"anna","rechner":"PC1","version":"1.0"}""");

        // The candidate paths are read in order; the missing first file is skipped and the second
        // is read.
        var nachweis = Pruefpflicht.SetupnachweisLesen(Pruefpflicht.Pruefwert, [Path.Combine(Ordner, "fehlt.json"), datei]);

        Assert.Equal((new DateTime(2026, 3, 1, 10, 0, 0), "anna", "PC1"), (nachweis!.Bestaetigt, nachweis.Benutzer, nachweis.Rechner));
        // A nachweis whose sha256 differs from the requested check value returns null.
        Assert.Null(Pruefpflicht.SetupnachweisLesen(Pruefpflicht.PruefwertVon([0]), [datei]));
    }
}
