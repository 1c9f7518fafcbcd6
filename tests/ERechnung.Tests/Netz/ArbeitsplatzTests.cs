/*
 * These tests have a workstation talk to a running main instance over the network, which the
 * Netzbetrieb base class sets up with the same database that Daten opens locally. The first test
 * goes through the whole session: check the connection, log in with the fingerprint it returned,
 * create a customer and an invoice, then log out. The second test shows how server-side refusals
 * reach the caller. A wrong fingerprint raises NetzwerkException. A wrong password gives null. A
 * missing right, bad input and a failed check each arrive as their own app exception.
 */
using ERechnung.Anwendung;
using ERechnung.Anwendung.Netz;
using ERechnung.Client;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.Tests.Netz;

public class ArbeitsplatzTests : Netzbetrieb
{
    [Fact]
    public async Task Arbeitsplatz_prueft_meldet_sich_an_arbeitet_ueber_RPC_und_meldet_sich_ab()
    {
        // The check runs before any login and returns the company info and the certificate
        // fingerprint, so the workstation can compare them with the main instance's own
        // fingerprint.
        Verbindungstest test = await Fernverbindung.PruefenAsync(Host, Port);
        Assert.Equal("Muster GmbH", test.Info.Name);
        Assert.Equal(await Netz.FingerabdruckAsync(), test.Fingerabdruck);

        // The fingerprint from the check is passed on to the login, and the client name is what
        // later shows up in the server's session list. The `!` is needed because a wrong password
        // makes the login return null, not throw.
        IDatenzugriff daten = (await Fernverbindung.AnmeldenAsync(Host, Port, test.Fingerabdruck, "admin", Passwort, client: "Platz 2"))!;
        Assert.Equal("Anna Admin", daten.Benutzer.Anzeigename);
        var kunde = await daten.SpeichernAsync(new Kunde
        {
            Kundennummer = await daten.NaechsteKundennummerAsync(), Firmenname = "Kunde AG", Strasse = "Weg 2", Plz = "20095", Ort = "Hamburg",
        });
        Assert.Equal("Kunde AG", (await daten.LadeAsync<Kunde>(kunde.Id)).Firmenname);
        // Daten is the local access held by the base class, so finding the customer here proves
        // the remote save landed in the shared database.
        Assert.Contains(await Daten.ListeAsync<Kunde>(), k => k.Firmenname == "Kunde AG");

        var satz = (await daten.ListeAsync<Steuersatz>()).First(s => s.Prozent == 19);
        var beleg = await daten.NeuerBelegAsync(Belegart.Rechnung, kunde.Id);
        beleg.Positionen.Add(new Belegposition
        {
            Art = Positionsart.Leistung, Bezeichnung = "Beratung", Menge = 1, EinzelpreisNetto = 100, SteuersatzId = satz.Id, SteuerProzent = satz.Prozent,
        });
        beleg = await daten.BelegSpeichernAsync(beleg);
        // One unit at 100 net with the 19 % rate gives 100 × 1.19 = 119 gross, and that total
        // comes back in the receipt list after saving.
        Assert.Equal(119m, Assert.Single(await daten.BelegeAsync(new Belegfilter()), z => z.Id == beleg.Id).SummeBrutto);

        Assert.Equal("Platz 2", Assert.Single(Netz.Dienst!.Sitzungen).Client);
        // The connection is only reachable through the Fernzugriff implementation. After logout
        // the server drops the session, so any later call fails with SitzungAbgelaufenException.
        await ((Fernzugriff)daten).Verbindung!.AbmeldenAsync();
        Assert.Empty(Netz.Dienst.Sitzungen);
        await Assert.ThrowsAsync<SitzungAbgelaufenException>(() => daten.FirmaAsync());
    }

    [Fact]
    public async Task Falscher_Fingerabdruck_falsches_Passwort_fehlendes_Recht_Eingabe_und_Pruefung_kommen_als_die_Ausnahmen_der_App()
    {
        string fp = await Netz.FingerabdruckAsync();
        // 64 'A' characters do not match the server certificate, so the login fails before the
        // password is checked.
        var fremd = await Assert.ThrowsAsync<NetzwerkException>(() =>
            Fernverbindung.AnmeldenAsync(Host, Port, new string('A', 64), "admin", Passwort));
        Assert.Contains("Fingerabdruck", fremd.Message);
        Assert.Null(await Fernverbindung.AnmeldenAsync(Host, Port, fp, "admin", "falsch"));

        // The user is created through the local access. Over the network the role allows reading
        // but refuses saving.
        await Daten.BenutzerAnlegenAsync("leser", "Lea Leser", Passwort, Benutzerrolle.NurLesen);
        IDatenzugriff leser = (await Fernverbindung.AnmeldenAsync(Host, Port, fp, "leser", Passwort))!;
        Assert.NotEmpty(await leser.ListeAsync<Steuersatz>());
        await Assert.ThrowsAsync<KeineBerechtigungException>(() => leser.SpeichernAsync(new Kunde { Firmenname = "X" }));

        IDatenzugriff admin = (await Fernverbindung.AnmeldenAsync(Host, Port, fp, "admin", Passwort))!;
        // An empty customer fails validation, and the messages are collected in Fehler.
        var eingabe = await Assert.ThrowsAsync<EingabeFehlerException>(() => admin.SpeichernAsync(new Kunde()));
        Assert.Contains("Firmenname oder Nachname angeben.", eingabe.Fehler);
        var kunde = await admin.SpeichernAsync(new Kunde
        {
            Kundennummer = await admin.NaechsteKundennummerAsync(), Firmenname = "Kunde AG", Strasse = "Weg 2", Plz = "20095", Ort = "Hamburg",
        });
        var leer = await admin.BelegSpeichernAsync(await admin.NeuerBelegAsync(Belegart.Rechnung, kunde.Id));
        // An invoice with no lines saves, but fixing it fails the check with at least one
        // error-level message.
        var pruefung = await Assert.ThrowsAsync<PruefungFehlgeschlagenException>(() => admin.FestschreibenAsync(leer.Id));
        Assert.Contains(pruefung.Meldungen, m => m.Schwere == ERechnung.Core.Berechnung.Schwere.Fehler);
    }
}
