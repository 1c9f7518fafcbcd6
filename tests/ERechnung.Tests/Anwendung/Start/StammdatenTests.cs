/*
 * Tests settings, firm data, master data maintenance and CSV import through IDatenzugriff. Each
 * test sets up a fresh database as administrator. AngemeldetAlsAsync adds and logs in a user with
 * a chosen role, so rights can be checked on the same file. Rules covered include blocked secret
 * settings, the IBAN check, unique and numeric customer numbers, locks on records in use, a single
 * standard entry per table, and all-or-nothing import.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Import;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.Tests.Anwendung.Start;

/// <summary>Einstellungen, Firmendaten, Stammdatenpflege und CSV-Import über IDatenzugriff, wie ERechnung.App sie aufruft.</summary>
public class StammdatenTests : Arbeitsplatz
{
    [Fact]
    public async Task Einstellung_setzen_lesen_und_loeschen()
    {
        var (_, daten) = await EinrichtenAsync();

        await daten.EinstellungSetzenAsync("Sicherung.Ordner", "/daten/sicherung");
        Assert.Equal("/daten/sicherung", await daten.EinstellungAsync("Sicherung.Ordner"));
        // Setting null deletes the setting, so the following read returns null.
        await daten.EinstellungSetzenAsync("Sicherung.Ordner", null);

        Assert.Null(await daten.EinstellungAsync("Sicherung.Ordner"));
    }

    [Fact]
    public async Task Geheime_Einstellungen_sind_gesperrt()
    {
        var (_, daten) = await EinrichtenAsync();

        // The SMTP password cannot be set this way, and nothing gets stored.
        await Assert.ThrowsAsync<NotSupportedException>(() => daten.EinstellungSetzenAsync("Smtp.Passwort", "x"));
        Assert.Null(await daten.EinstellungAsync("Smtp.Passwort"));
    }

    [Fact]
    public async Task Einstellungen_nur_mit_Verwaltungsrecht_Druckeinstellungen_schon_beim_Sachbearbeiter()
    {
        var daten = await AngemeldetAlsAsync((await EinrichtenAsync()).Daten, Benutzerrolle.Sachbearbeitung);

        // Druck.* settings are open to Sachbearbeitung, while Sicherung.* needs the right to
        // administer.
        await daten.EinstellungSetzenAsync("Druck.Drucker", "Büro");
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => daten.EinstellungSetzenAsync("Sicherung.Ordner", "/x"));
        Assert.Equal("Büro", await daten.EinstellungAsync("Druck.Drucker"));
    }

    [Fact]
    public async Task Firmendaten_aendern()
    {
        var (_, daten) = await EinrichtenAsync();
        var firma = await daten.FirmaAsync();
        firma.Ort = "Potsdam";
        firma.Iban = "DE02120300000000202051";

        await daten.SpeichernAsync(firma);

        // The firm is read again to confirm that both fields were saved.
        Assert.Equal(("Potsdam", "DE02120300000000202051"), ((await daten.FirmaAsync()).Ort, (await daten.FirmaAsync()).Iban));
    }

    [Fact]
    public async Task Firmendaten_mit_falscher_IBAN_oder_ohne_Recht_werden_abgelehnt()
    {
        var (_, daten) = await EinrichtenAsync();
        var firma = await daten.FirmaAsync();
        // This IBAN has wrong check digits, so validation rejects it.
        firma.Iban = "DE00120300000000202051";
        await Assert.ThrowsAsync<EingabeFehlerException>(() => daten.SpeichernAsync(firma));

        var buch = await AngemeldetAlsAsync(daten, Benutzerrolle.Buchhaltung);
        // Buchhaltung may read the firm but not save it.
        await Assert.ThrowsAsync<KeineBerechtigungException>(async () => await buch.SpeichernAsync(await buch.FirmaAsync()));
        // The firm cannot be deleted at all; this throws NotSupportedException rather than a
        // permission error.
        await Assert.ThrowsAsync<NotSupportedException>(() => daten.LoeschenAsync<Firma>(firma.Id));
    }

    [Fact]
    public async Task Stammdaten_anlegen_aendern_und_loeschen()
    {
        var (_, d) = await EinrichtenAsync();

        // The same round trip runs for six master data types, each with one changed field.
        await RundlaufAsync(d, new Kunde { Kundennummer = await d.NaechsteKundennummerAsync(), Firmenname = "A GmbH", Strasse = "W 1", Plz = "1", Ort = "O" },
            k => k.Firmenname = "B GmbH", k => k.Firmenname);
        await RundlaufAsync(d, new Artikel { Artikelnummer = "X-1", Bezeichnung = "Schraube", PreisNetto = 0.5m },
            a => a.PreisNetto = 0.6m, a => a.PreisNetto);
        await RundlaufAsync(d, new Bankkonto { Bezeichnung = "Zweitkonto", Iban = "DE89370400440532013000" },
            b => b.Bezeichnung = "Konto 2", b => b.Bezeichnung);
        await RundlaufAsync(d, new Zahlungsbedingung { ZielTage = 21 }, z => z.ZielTage = 28, z => z.ZielTage);
        await RundlaufAsync(d, new Textbaustein { Bezeichnung = "Gruß", Text = "Mit freundlichen Grüßen" },
            t => t.Text = "Viele Grüße", t => t.Text);
        await RundlaufAsync(d, new Steuersatz { Bezeichnung = "16 %", Prozent = 16, Kategorie = Steuerkategorie.S },
            s => s.Bezeichnung = "16 % (alt)", s => s.Bezeichnung);

        // Single throws unless exactly one number range exists for quotes.
        var kreis = (await d.ListeAsync<Nummernkreis>()).Single(n => n.Belegart == Belegart.Angebot);
        kreis.Muster = "ANG-(JJJJ)-(#####)";
        await d.SpeichernAsync(kreis);
        Assert.Equal("ANG-(JJJJ)-(#####)", (await d.LadeAsync<Nummernkreis>(kreis.Id)).Muster);
    }

    /// <summary>
    /// Saves the record, finds it in the list, loads it, changes it, saves it again, then compares
    /// the field against a fresh load. Finally it deletes the record and checks it is gone. wert
    /// returns object, so Assert.Equal compares boxed values with Equals, and 0.6m equals 0.6m.
    /// </summary>
    private static async Task RundlaufAsync<T>(IDatenzugriff d, T neu, Action<T> aendern, Func<T, object> wert) where T : Entitaet
    {
        var gespeichert = await d.SpeichernAsync(neu);
        Assert.Contains(await d.ListeAsync<T>(), e => e.Id == gespeichert.Id);
        var geladen = await d.LadeAsync<T>(gespeichert.Id);
        aendern(geladen);
        await d.SpeichernAsync(geladen);
        Assert.Equal(wert(geladen), wert(await d.LadeAsync<T>(gespeichert.Id)));

        await d.LoeschenAsync<T>(gespeichert.Id);
        Assert.DoesNotContain(await d.ListeAsync<T>(), e => e.Id == gespeichert.Id);
    }

    [Fact]
    public async Task Kundennummer_folgt_der_hoechsten_und_bleibt_eindeutig()
    {
        var (_, d) = await EinrichtenAsync();
        // On a fresh database the first customer number is 10001.
        Assert.Equal("10001", await d.NaechsteKundennummerAsync());
        // "10 500" with a space is accepted and counts as 10500: the next number is 10501, and a
        // second "10500" is rejected as a duplicate.
        await d.SpeichernAsync(new Kunde { Kundennummer = "10 500", Firmenname = "A", Strasse = "W", Plz = "1", Ort = "O" });

        Assert.Equal("10501", await d.NaechsteKundennummerAsync());
        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            d.SpeichernAsync(new Kunde { Kundennummer = "10500", Firmenname = "B", Strasse = "W", Plz = "1", Ort = "O" }));
    }

    [Theory]
    [InlineData("K-1", "A")]      // nur Ziffern
    [InlineData("999", "A")]      // ab 10000
    [InlineData("10001", "")]     // Name fehlt
    public async Task Ungueltige_Kunden_werden_nicht_gespeichert(string nummer, string name)
    {
        var (_, d) = await EinrichtenAsync();

        await Assert.ThrowsAsync<EingabeFehlerException>(() =>
            d.SpeichernAsync(new Kunde { Kundennummer = nummer, Firmenname = name, Strasse = "W", Plz = "1", Ort = "O" }));
    }

    [Fact]
    public async Task Stammdatenrechte_und_Sperren()
    {
        var (_, admin) = await EinrichtenAsync();
        var kunde = await admin.SpeichernAsync(new Kunde { Kundennummer = "10001", Firmenname = "A", Strasse = "W", Plz = "1", Ort = "O" });
        // Ein Beleg an einen echten Kunden braucht einen nutzbaren Stand: die Testphase wie bei den Demodaten.
        var (jahr, haelfte) = Testcode.Halbjahr(DateOnly.FromDateTime(DateTime.Today));
        // The test phase must be started first, otherwise the quote for a real customer could not
        // be created.
        await admin.TestphaseStartenAsync(Testcode.Fuer(jahr, haelfte));
        await admin.BelegSpeichernAsync(await admin.NeuerBelegAsync(Belegart.Angebot, kunde.Id));
        var leser = await AngemeldetAlsAsync(admin, Benutzerrolle.NurLesen);

        // A customer that has a document cannot be deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.LoeschenAsync<Kunde>(kunde.Id));
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => leser.SpeichernAsync(new Artikel { Bezeichnung = "X" }));
        // A read-only user may not even ask for the next customer number.
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => leser.NaechsteKundennummerAsync());
        // Users cannot be listed through the generic ListeAsync, and payments cannot be saved
        // through the generic SpeichernAsync.
        await Assert.ThrowsAsync<NotSupportedException>(() => admin.ListeAsync<Benutzer>());
        await Assert.ThrowsAsync<NotSupportedException>(() => admin.SpeichernAsync(new Zahlung()));
    }

    [Fact]
    public async Task Artikel_suchen_nach_Bezeichnung_oder_Nummer()
    {
        var (_, d) = await EinrichtenAsync();
        foreach (var (nr, text) in new[] { ("S-1", "Schraube"), ("M-2", "Mutter"), ("S-3", "Scheibe") })
            await d.SpeichernAsync(new Artikel { Artikelnummer = nr, Bezeichnung = text });

        // "sch" matches regardless of case, and results are ordered by name: Scheibe comes before
        // Schraube, although by number S-1 (Schraube) would come first.
        Assert.Equal(["Scheibe", "Schraube"], (await d.ArtikelSuchenAsync("sch")).Select(a => a.Bezeichnung));
        Assert.Equal("Mutter", Assert.Single(await d.ArtikelSuchenAsync("M-2")).Bezeichnung);
        // An empty search term with max 1 returns exactly one article.
        Assert.Single(await d.ArtikelSuchenAsync("", max: 1));
    }

    [Fact]
    public async Task Nur_ein_Standard_je_Tabelle_und_Standardkonto_wird_Firmenbank()
    {
        var (_, d) = await EinrichtenAsync();
        var erstes = await d.SpeichernAsync(new Bankkonto { Bezeichnung = "Eins", Iban = "DE02120300000000202051", Standard = true });
        // Saving a second standard account clears the flag on the first, and the firm's IBAN
        // becomes that of the new standard account.
        await d.SpeichernAsync(new Bankkonto { Bezeichnung = "Zwei", Iban = "DE89370400440532013000", Bankname = "Commerzbank", Standard = true });
        await d.SpeichernAsync(new Zahlungsbedingung { ZielTage = 10, Standard = true });

        Assert.Equal("Zwei", Assert.Single(await d.ListeAsync<Bankkonto>(), k => k.Standard).Bezeichnung);
        Assert.False((await d.LadeAsync<Bankkonto>(erstes.Id)).Standard);
        // Single proves that only one standard payment term remains after the new one is saved.
        Assert.Equal(10, Assert.Single(await d.ListeAsync<Zahlungsbedingung>(), z => z.Standard).ZielTage);
        Assert.Equal("DE89370400440532013000", (await d.FirmaAsync()).Iban);
        // Textbausteine: Standard je Art und Belegart.
        await d.SpeichernAsync(new Textbaustein { Bezeichnung = "Kopf", Art = Textbausteinart.Kopftext, Belegart = Belegart.Angebot, Text = "A", Standard = true });
        Assert.Single(await d.ListeAsync<Textbaustein>(), t => t.Standard && t.Art == Textbausteinart.Kopftext && t.Belegart == Belegart.Angebot);
    }

    [Theory]
    [InlineData(Importziel.Kunden)]
    [InlineData(Importziel.Artikel)]
    public async Task Csv_Import_der_Musterdatei(Importziel ziel)
    {
        var (_, d) = await EinrichtenAsync();
        // The sample file is turned into bytes, parsed back, and its columns are mapped
        // automatically.
        var datei = Csv.Lesen(Csv.AlsBytes(Stammdatenimport.Musterdatei(ziel)));
        var zuordnung = Stammdatenimport.AutomatischZuordnen(ziel, datei.Spalten);
        var optionen = new Importoptionen(Dublettenregel.Ueberspringen, false);

        // The check functions receive the existing records so they can apply the duplicate rule;
        // only their Uebernahme goes to ImportierenAsync.
        var ergebnis = ziel == Importziel.Kunden
            ? await d.ImportierenAsync(Stammdatenimport.KundenPruefen(datei, zuordnung, await d.ListeAsync<Kunde>(), optionen).Uebernahme, "kunden.csv")
            : await d.ImportierenAsync(Stammdatenimport.ArtikelPruefen(datei, zuordnung, await d.ListeAsync<Artikel>(), await d.ListeAsync<Steuersatz>(), optionen).Uebernahme, "artikel.csv");

        // The sample file yields four new records for either target.
        Assert.Equal(4, ergebnis.Neu);
        if (ziel == Importziel.Kunden)
            Assert.Contains(await d.ListeAsync<Kunde>(), k => k.Kundennummer == "10003" && k.Ort == "Wien");
        else
            Assert.Contains(await d.ListeAsync<Artikel>(), a => a.Artikelnummer == "B-001" && a.PreisNetto == 39.90m && a.SteuersatzId != null);
    }

    [Fact]
    public async Task Csv_Import_ist_ganz_oder_gar_nicht()
    {
        var (_, d) = await EinrichtenAsync();
        // Neu sets the Debitorennummer to the customer number parsed as a long.
        Kunde Neu(string nr) => new() { Kundennummer = nr, Debitorennummer = long.Parse(nr), Firmenname = "K" + nr, Strasse = "W", Plz = "1", Ort = "O" };

        await Assert.ThrowsAsync<EingabeFehlerException>(() => d.ImportierenAsync<Kunde>([Neu("10001"), Neu("12")], "x.csv"));
        // Bank accounts cannot be imported, even as an empty list.
        await Assert.ThrowsAsync<NotSupportedException>(() => d.ImportierenAsync<Bankkonto>([], "x.csv"));
        var leser = await AngemeldetAlsAsync(d, Benutzerrolle.NurLesen);
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => leser.ImportierenAsync<Kunde>([Neu("10001")], "x.csv"));

        Assert.DoesNotContain(await d.ListeAsync<Kunde>(), k => k.Kundennummer == "10001");
    }

    /// <summary>Ein weiterer Benutzer mit dieser Rolle, angelegt vom Administrator und angemeldet.</summary>
    private async Task<IDatenzugriff> AngemeldetAlsAsync(IDatenzugriff admin, Benutzerrolle rolle)
    {
        // A second factory on the same file gives the new user a session of their own.
        var factory = await Arbeitsbereich.OeffnenAsync(Pfad);
        // The login name is built from the role's number, so each role can be added only once per
        // database; a second call with the same role would hit the duplicate-name rule.
        await admin.BenutzerAnlegenAsync("rolle" + (int)rolle, "Rolle", "rolle1234", rolle);
        return (await Arbeitsbereich.AnmeldenAsync(factory, "rolle" + (int)rolle, "rolle1234"))!;
    }
}
