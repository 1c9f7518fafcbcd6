/*
 * Builds a complete demonstration workspace at a given path and returns the open data access for
 * it. Any earlier database file, its -wal and -shm companions and an "Archiv" folder beside it are
 * deleted before the workspace is opened and set up with a sample company and login. A test phase
 * is started, and the archive folder setting is pointed at that same folder. Then one bank
 * account, four customers and six articles are stored, followed by documents for the first
 * customer only. These cover finalized, draft and paid invoices, an offer, and a project with two
 * installment invoices and a final invoice.
 */
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>Beispielmandant, Kunden und Belege für die erste Vorführung und die Uploadprobe.</summary>
public static class Demodaten
{
    /// <summary>
    /// Login name passed to the initial setup; Passwort belongs to the same account.
    /// </summary>
    public const string Benutzer = "demo";
    public const string Passwort = "demo1234";

    /// <summary>Legt eine frische Arbeitsdatei unter <paramref name="dateipfad"/> an und befüllt sie. Ein vorhandener Bestand wird überschrieben.</summary>
    public static async Task<IDatenzugriff> AnlegenAsync(string dateipfad, CancellationToken ct = default)
    {
        // The two suffixed companions are deleted along with the main file, so nothing left from a
        // previous database sits next to the new one.
        foreach (var weg in new[] { dateipfad, dateipfad + "-wal", dateipfad + "-shm" })
        {
            if (File.Exists(weg)) File.Delete(weg);
        }
        // Ein altes Archiv neben der Datei wird mit entfernt
        var archiv = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dateipfad))!, "Archiv");
        if (Directory.Exists(archiv))
        {
            // Directory.Delete fails on read-only files, so every file's attributes are reset
            // first.
            foreach (var datei in Directory.GetFiles(archiv, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(datei, System.IO.FileAttributes.Normal);
            }
            Directory.Delete(archiv, recursive: true);
        }
        // Opening happens only after cleanup, so the setup writes into an empty file.
        var fabrik = await Arbeitsbereich.OeffnenAsync(dateipfad, ct);

        var firma = new Firma
        {
            Name = "Muster Haustechnik GmbH",
            Strasse = "Industriestraße 5",
            Plz = "12345",
            Ort = "Musterstadt",
            Telefon = "01234 56789-0",
            Email = "rechnung@muster-haustechnik.example",
            Webseite = "www.muster-haustechnik.example",
            Steuernummer = "123/456/78901",
            UStIdNr = "DE123456789",
            Handelsregister = "HRB 4711 Amtsgericht Musterstadt",
            Geschaeftsfuehrer = "Erika Mustermann",
            Bankname = "Musterbank",
            Iban = "DE02120300000000202051",
            Bic = "BYLADEM1001",
        };
        // The setup creates the company and first account, and per the comment further down also
        // the default tax rates and payment terms that the lookups below depend on.
        var daten = await Arbeitsbereich.ErsteinrichtungAsync(fabrik, firma, Benutzer, "Demo-Benutzer", Passwort, ct);

        // Demodaten sollen fakturierbar sein, ohne sie von Hand zu öffnen
        var heute = DateOnly.FromDateTime(DateTime.Today);
        // The test code is derived from today's year and half-year, so a rerun in a later
        // half-year produces a different code.
        await daten.TestphaseStartenAsync(ERechnung.Core.Lizenzierung.Testcode.Fuer(
            heute.Year, ERechnung.Core.Lizenzierung.Testcode.Halbjahr(heute).haelfte), ct);
        // Archiv im Ordner neben der Datei
        await daten.EinstellungSetzenAsync(Einstellungsschluessel.Archivordner,
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dateipfad))!, "Archiv"), ct);

        // Steuersätze und Zahlungsbedingungen kommen mit der Ersteinrichtung
        var zahlungsbedingungen = await daten.ListeAsync<Zahlungsbedingung>(ct);
        // Throws if the setup supplied no payment term with a 2 percent first cash discount; only
        // the first customer gets this term.
        var zahl = zahlungsbedingungen.First(z => z.Skonto1Prozent == 2);

        // Ein zweites Bankkonto, das einem Kunden zugeordnet wird
        var konto2 = await daten.SpeichernAsync(new Bankkonto
        {
            Bezeichnung = "Sparkasse (Geschäftskonto 2)",
            Bankname = "Sparkasse Musterstadt",
            Iban = "DE89370400440532013000",
            Bic = "COBADEFFXXX",
        }, ct);

        // The four customers cover different cases: a company with a contact person and payment
        // term, a public office with a Leitweg ID, a private person (IstUnternehmer false), and an
        // Austrian company with a foreign VAT ID and the second bank account.
        var kunde1 = await daten.SpeichernAsync(new Kunde
        {
            Kundennummer = "10001",
            Debitorennummer = 10001,
            Firmenname = "Bäckerei Sonnenschein GmbH",
            Strasse = "Hauptstraße 12",
            Plz = "80331",
            Ort = "München",
            Email = "buchhaltung@baeckerei-sonnenschein.example",
            ZahlungsbedingungId = zahl.Id,
            Ansprechpartner = [new Ansprechpartner
            {
                Anrede = "Frau", Vorname = "Anna", Nachname = "Schmidt", IstRechnungsempfaenger = true,
            }],
        }, ct);
        await daten.SpeichernAsync(new Kunde
        {
            Kundennummer = "10002",
            Debitorennummer = 10002,
            Firmenname = "Stadt Musterhausen – Bauamt",
            Strasse = "Rathausplatz 1",
            Plz = "54321",
            Ort = "Musterhausen",
            Email = "rechnungseingang@musterhausen.example",
            LeitwegId = "991-12345-67",
        }, ct);
        await daten.SpeichernAsync(new Kunde
        {
            Kundennummer = "10003",
            Debitorennummer = 10003,
            Anrede = "Herr",
            Vorname = "Max",
            Nachname = "Beispiel",
            Strasse = "Lindenweg 3",
            Plz = "10115",
            Ort = "Berlin",
            Email = "max.beispiel@example.org",
            IstUnternehmer = false,
        }, ct);

        await daten.SpeichernAsync(new Kunde
        {
            Kundennummer = "10004",
            Debitorennummer = 10004,
            Firmenname = "Alpen Bau GmbH",
            Strasse = "Bergstraße 7",
            Plz = "6020",
            Ort = "Innsbruck",
            Land = "AT",
            UStIdNr = "ATU12345678",
            Email = "office@alpenbau.example",
            BankkontoId = konto2.Id,
        }, ct);

        var saetze = await daten.ListeAsync<Steuersatz>(ct);
        // Both lookups throw if the setup lacks a standard rate or a 7 percent rate; only the book
        // article uses the reduced rate.
        var regel = saetze.First(s => s.Standard);
        var ermaessigt = saetze.First(s => s.Prozent == 7);

        var artikel = new[]
        {
            new Artikel { Artikelnummer = "W-100", Bezeichnung = "Wartung Heizungsanlage", Langtext = "inkl. Abgasmessung und Funktionsprüfung", Einheit = "LS", PreisNetto = 189m, SteuersatzId = regel.Id, Gruppe = "Wartung" },
            new Artikel { Artikelnummer = "A-001", Bezeichnung = "Arbeitszeit Meister", Einheit = "HUR", PreisNetto = 78m, SteuersatzId = regel.Id, Gruppe = "Arbeitszeit" },
            new Artikel { Artikelnummer = "A-002", Bezeichnung = "Arbeitszeit Geselle", Einheit = "HUR", PreisNetto = 62m, SteuersatzId = regel.Id, Gruppe = "Arbeitszeit" },
            new Artikel { Artikelnummer = "F-001", Bezeichnung = "Anfahrtspauschale", Einheit = "LS", PreisNetto = 35m, SteuersatzId = regel.Id, Gruppe = "Pauschalen" },
            new Artikel { Artikelnummer = "M-210", Bezeichnung = "Thermostatventil", Einheit = "H87", PreisNetto = 24.90m, SteuersatzId = regel.Id, Gruppe = "Material" },
            new Artikel { Artikelnummer = "B-001", Bezeichnung = "Fachbuch Heizungstechnik", Einheit = "H87", PreisNetto = 39.90m, SteuersatzId = ermaessigt.Id, Gruppe = "Material" },
        };
        foreach (var a in artikel) await daten.SpeichernAsync(a, ct);

        // The chart of accounts is read from the stored company and passed to every position built
        // below.
        var rahmen = (await daten.FirmaAsync(ct)).Kontenrahmen;

        var rech = await daten.NeuerBelegAsync(Belegart.Rechnung, kunde1.Id, ct);
        rech.Betreff = "Wartung Heizungsanlage Filiale Hauptstraße";
        rech.LeistungsdatumVon = rech.Datum.AddDays(-5);
        rech.Positionen.AddRange([
            PositionAus(artikel[0], 1, ref saetze, rahmen),
            PositionAus(artikel[2], 1.5m, ref saetze, rahmen),
            PositionAus(artikel[4], 2, ref saetze, rahmen),
            PositionAus(artikel[3], 1, ref saetze, rahmen),
        ]);
        // The returned document replaces the local one, and its Id is what gets finalized.
        rech = await daten.BelegSpeichernAsync(rech, ct);
        await daten.FestschreibenAsync(rech.Id, ct);

        var zweite = await daten.NeuerBelegAsync(Belegart.Rechnung, kunde1.Id, ct);
        // If the new document starts dated today, moving it back 45 days with a 14-day term puts
        // its due date 31 days in the past, and no payment is recorded for it.
        zweite.Datum = zweite.Datum.AddDays(-45);
        zweite.ZahlungszielTage = 14;
        // Discount and payment text are cleared so this invoice shows only the plain payment term.
        zweite.SkontoProzent = null;
        zweite.SkontoTage = null;
        zweite.Zahlungstext = null;
        zweite.Betreff = "Notdienst Heizungsausfall";
        zweite.Positionen.AddRange([
            PositionAus(artikel[1], 3, ref saetze, rahmen),
            PositionAus(artikel[3], 1, ref saetze, rahmen),
        ]);
        await daten.FestschreibenAsync((await daten.BelegSpeichernAsync(zweite, ct)).Id, ct);

        var dritte = await daten.NeuerBelegAsync(Belegart.Rechnung, kunde1.Id, ct);
        dritte.Betreff = "Austausch Thermostatventile";
        // Heading and subtotal rows are built directly rather than from an article and carry no
        // quantity; the book after the subtotal brings a second tax rate into the invoice.
        dritte.Positionen.AddRange([
            new Belegposition { Art = Positionsart.Zwischenueberschrift, Bezeichnung = "Erdgeschoss" },
            PositionAus(artikel[4], 4, ref saetze, rahmen),
            PositionAus(artikel[1], 2, ref saetze, rahmen),
            new Belegposition { Art = Positionsart.Zwischensumme, Bezeichnung = "Zwischensumme Erdgeschoss" },
            PositionAus(artikel[5], 1, ref saetze, rahmen),
        ]);
        // Saved without finalizing, so it stays an editable draft.
        await daten.BelegSpeichernAsync(dritte, ct);

        // Ein Angebot
        var angebot = await daten.NeuerBelegAsync(Belegart.Angebot, kunde1.Id, ct);
        angebot.Betreff = "Erneuerung Heizungsverteilung";
        angebot.Positionen.AddRange([
            PositionAus(artikel[1], 8, ref saetze, rahmen),
            PositionAus(artikel[2], 16, ref saetze, rahmen),
            PositionAus(artikel[4], 12, ref saetze, rahmen),
        ]);
        await daten.BelegSpeichernAsync(angebot, ct);

        // Ein Projekt mit Auftragssumme, zwei Abschlägen und Schlussrechnung
        var projekt = await daten.SpeichernAsync(new Projekt
        {
            Nummer = $"P-{DateTime.Today.Year}-001",
            Bezeichnung = "Erneuerung Heizungsverteilung",
            KundeId = kunde1.Id,
            AuftragssummeNetto = 12000m,
        }, ct);
        // The first installment is requested through the third constructor argument with the
        // second left null; the later one passes an amount as the second argument.
        var erster = await daten.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, null, 30m), ct);
        var festErster = await daten.FestschreibenAsync(erster.Id, ct);
        // The payment takes date and amount from the finalized document returned by
        // FestschreibenAsync, so the first installment counts as fully paid while the second stays
        // open.
        await daten.ZahlungErfassenAsync(festErster.Id, new Zahlung { Datum = festErster.Datum, Betrag = festErster.Zahlbetrag, Bemerkung = "Überweisung" }, ct);
        var zweiter = await daten.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, 3000m), ct);
        await daten.FestschreibenAsync(zweiter.Id, ct);
        // Positions are appended to the document this call returns and then saved, leaving the
        // final invoice as a draft.
        var schluss = await daten.SchlussrechnungAnlegenAsync(projekt.Id, false, ct);
        schluss.Positionen.AddRange([
            PositionAus(artikel[1], 40, ref saetze, rahmen),
            PositionAus(artikel[2], 80, ref saetze, rahmen),
            PositionAus(artikel[4], 60, ref saetze, rahmen),
        ]);
        await daten.BelegSpeichernAsync(schluss, ct);

        return daten;
    }

    /// <summary>
    /// Looks up the article's tax rate by its SteuersatzId, which throws if no rate matches. The
    /// position is built from article, rate and chart of accounts, and the given quantity then
    /// replaces whatever quantity that produced.
    /// </summary>
    private static Belegposition PositionAus(Artikel a, decimal menge, ref List<Steuersatz> saetze, Kontenrahmen rahmen)
    {
        var p = ERechnung.Core.Belege.Belegvorlage.PositionAusArtikel(a, saetze.First(s => s.Id == a.SteuersatzId), rahmen);
        p.Menge = menge;
        return p;
    }
}
