/*
 * Builds a self-contained test package in a target folder: two freshly created workspace
 * databases, a set of finalized sample documents written out as PDF and, where present, XML, three
 * accounting exports and a Markdown guide listing every case. ErzeugenAsync drives the whole run,
 * using ArbeitsbereichAnlegenAsync for each workspace, local helpers to build positions and
 * documents, and FalleAsync to archive a finalized document and record it as a Prueffall in the
 * shared list. Several cases depend on earlier ones: the cancellation uses case 01, the final
 * invoice follows both progress invoices, and the reminder needs the overdue invoice. Anleitung
 * turns the collected case list into the guide, and the same list is returned to the caller.
 */
using System.Text;
using ERechnung.Core.Belege;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Export.Datev;
using ERechnung.Export.Pdf;

namespace ERechnung.Anwendung;

/// <summary>OBVOLIN-Kontor-Prüfpaket für einen externen Prüfer (E-Rechnung-Dienstleister, DATEV-Partner):
/// synthetische Stammdaten, Belege je Fall mit Steuersätzen 19/7/0/KU, je Fall PDF- und, soweit vorhanden,
/// XML-Datei, Exporte DATEV-Belegtransfer, DATEV-EXTF und Simba sowie eine Anleitung zu den externen Prüfwerkzeugen
/// (veraPDF, Mustang-Validator, KoSIT-Validator, DATEV-Prüftool, Banking-App für den GiroCode)</summary>
public static class Pruefpaket
{
    /// <summary>
    /// Throws if a database file already exists in the target folder, because
    /// ArbeitsbereichAnlegenAsync refuses to overwrite. The returned list holds cases 01–14 and the
    /// export entry "20" in the order they were produced.
    /// </summary>
    public static async Task<IReadOnlyList<Prueffall>> ErzeugenAsync(string zielordner, CancellationToken ct = default)
    {
        Directory.CreateDirectory(zielordner);
        var faelle = new List<Prueffall>();
        var belegeOrdner = Path.Combine(zielordner, "Belege");
        Directory.CreateDirectory(belegeOrdner);

        // Hauptakte mit allen Beispielrechnungen (Kleinunternehmer aus)
        IDatenzugriff d = await ArbeitsbereichAnlegenAsync(Path.Combine(zielordner, "Datenbank", "Pruefpaket.avokontor"), false, ct);
        List<Steuersatz> saetze = await d.ListeAsync<Steuersatz>(ct);
        Firma firma = await d.FirmaAsync(ct);

        // Only this customer gets a contact person, marked as invoice recipient; the other
        // customers differ in country, VAT ID, routing ID or business status so that each case
        // exercises a different combination.
        Kunde b2b = await d.SpeichernAsync(new Kunde { Kundennummer = "10001", Debitorennummer = 10001, Firmenname = "Bäckerei Sonnenschein GmbH", Strasse = "Hauptstraße 12", Plz = "80331", Ort = "München", Email = "buchhaltung@sonnenschein.example", UStIdNr = "DE111222333",
            Ansprechpartner = new() { new Ansprechpartner { Anrede = "Frau", Vorname = "Anna", Nachname = "Schmidt", IstRechnungsempfaenger = true } } }, ct);
        Kunde b2c = await d.SpeichernAsync(new Kunde { Kundennummer = "10002", Debitorennummer = 10002, Anrede = "Herr", Vorname = "Max", Nachname = "Beispiel", Strasse = "Lindenweg 3", Plz = "10115", Ort = "Berlin", IstUnternehmer = false }, ct);
        Kunde behoerde = await d.SpeichernAsync(new Kunde { Kundennummer = "10003", Debitorennummer = 10003, Firmenname = "Stadt Musterhausen – Bauamt", Strasse = "Rathausplatz 1", Plz = "54321", Ort = "Musterhausen", Email = "rechnungseingang@musterhausen.example", LeitwegId = "991-12345-67" }, ct);
        Kunde bau = await d.SpeichernAsync(new Kunde { Kundennummer = "10004", Debitorennummer = 10004, Firmenname = "Hochbau Nord GmbH", Strasse = "Kranweg 9", Plz = "20095", Ort = "Hamburg", UStIdNr = "DE444555666" }, ct);
        Kunde eu = await d.SpeichernAsync(new Kunde { Kundennummer = "10005", Debitorennummer = 10005, Firmenname = "Alpen Bau GmbH", Strasse = "Bergstraße 7", Plz = "6020", Ort = "Innsbruck", Land = "AT", UStIdNr = "ATU12345678" }, ct);
        Kunde ch = await d.SpeichernAsync(new Kunde { Kundennummer = "10006", Debitorennummer = 10006, Firmenname = "Helvetia Technik AG", Strasse = "Seestrasse 20", Plz = "8002", Ort = "Zürich", Land = "CH" }, ct);
        Kunde lieferant = await d.SpeichernAsync(new Kunde { Kundennummer = "70001", Debitorennummer = 70001, Firmenname = "Subunternehmer Elektro GmbH", Strasse = "Werkstraße 3", Plz = "54321", Ort = "Baustadt", Steuernummer = "98/765/43210", Iban = "DE89370400440532013000" }, ct);

        // Picks the first active tax rate with the given category and percent; First throws
        // InvalidOperationException if the new workspace has no such rate, which would stop the
        // whole package.
        Steuersatz S(Steuerkategorie k, decimal p = 0) => saetze.First(s => s.Kategorie == k && s.Prozent == p && s.Aktiv);
        var s19 = S(Steuerkategorie.S, 19);
        var s7 = S(Steuerkategorie.S, 7);
        DateOnly heute = DateOnly.FromDateTime(DateTime.Today);

        // Builds a position from a throwaway article so price, unit and account follow the same
        // path as a real article, then overrides the quantity, which PositionAusArtikel does not
        // take.
        Belegposition Pos(string text, decimal menge, decimal preis, Steuersatz s, string einheit = "H87")
        {
            var p = Belegvorlage.PositionAusArtikel(new Artikel { Bezeichnung = text, PreisNetto = preis, Einheit = einheit }, s, firma.Kontenrahmen);
            p.Menge = menge;
            return p;
        }
        // Creates, fills, saves and finalizes a document in one step and returns the finalized
        // version, so every caller gets a document ready for archiving.
        async Task<Beleg> NeuAsync(Belegart art, int kundeId, string betreff, Action<Beleg> fuellen)
        {
            var b = await d.NeuerBelegAsync(art, kundeId, ct);
            b.Betreff = betreff;
            // Only set when the new document has no service date yet; it then starts three days
            // before the document date.
            b.LeistungsdatumVon ??= b.Datum.AddDays(-3);
            fuellen(b);
            // FestschreibenAsync receives only the id, so positions added by the callback must be
            // saved first or they would not be part of the finalized document.
            b = await d.BelegSpeichernAsync(b, ct);
            return await d.FestschreibenAsync(b.Id, ct);
        }
        async Task FalleAsync(string nr, string titel, string pruefung, Beleg b)
        {
            BelegDateien dateien = await d.ArchivAsync(b.Id, ct);
            string basis = $"{nr}_{Dateiname(titel)}_{b.Nummer}";
            var liste = new List<string>();
            await File.WriteAllBytesAsync(Path.Combine(belegeOrdner, basis + ".pdf"), dateien.Pdf, ct); liste.Add(basis + ".pdf");
            if (dateien.Xml != null) { await File.WriteAllBytesAsync(Path.Combine(belegeOrdner, basis + ".xml"), dateien.Xml, ct); liste.Add(basis + ".xml"); }
            faelle.Add(new Prueffall(nr, titel, pruefung, liste));
        }

        // 01 Rechnung 19 %: Standardfall (B2B)
        Beleg r = await NeuAsync(Belegart.Rechnung, b2b.Id, "Wartung Heizungsanlage", b =>
        {
            b.Positionen.Add(Pos("Wartung Heizungsanlage inkl. Abgasmessung", 1, 189, s19, "LS"));
            b.Positionen.Add(Pos("Arbeitszeit Geselle", 1.5m, 62, s19, "HUR"));
            b.Positionen.Add(Pos("Thermostatventil", 2, 24.90m, s19));
        });
        // Keeps case 01 because r is reused for every later case and the cancellation in case 10
        // must refer to this invoice.
        Beleg r1 = r;
        await FalleAsync("01", "Rechnung 19 Prozent", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App", r1);

        // 02 Rechnung 19 % und 7 %, Skonto, mehrseitig mit Übertrag
        r = await NeuAsync(Belegart.Rechnung, b2b.Id, "Material und Fachliteratur", b =>
        {
            // Clearing Zahlungstext leaves the payment text to whatever the document produces from
            // the discount and payment terms.
            b.SkontoProzent = 2; b.SkontoTage = 10; b.ZahlungszielTage = 30; b.Zahlungstext = null;
            // Forty positions force a multi-page document with carry-over. Quantity cycles 2, 3,
            // 4, 5, 1 and the price rises linearly: i = 1 gives 2 × 3.75, i = 4 gives 5 × 15.00, i
            // = 5 gives 1 × 18.75.
            for (int i = 1; i <= 40; i++) b.Positionen.Add(Pos($"Materialposition {i} – Kupferrohr 15 mm, Fittings und Kleinteile", i % 5 + 1, 3.75m * i, s19));
            // The single reduced-rate position adds a second tax rate to the same invoice.
            b.Positionen.Add(Pos("Fachbuch Heizungstechnik", 2, 39.90m, s7));
        });
        await FalleAsync("02", "Rechnung 19 und 7 Prozent mit Skonto mehrseitig", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App, Übertrag auf Folgeseiten", r);

        // 03 Rechnung an Verbraucher
        r = await NeuAsync(Belegart.Rechnung, b2c.Id, "Reparatur Warmwasserbereiter", b => { b.Positionen.Add(Pos("Reparatur Warmwasserbereiter", 1, 245, s19, "LS")); });
        await FalleAsync("03", "Rechnung an Verbraucher", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App", r);

        // 04 öffentlicher Auftraggeber: XRechnung mit Leitweg-ID und Bestellnummer;
        // die eigentliche Prüfung ist der KoSIT-Validator mit Konfiguration XRechnung über die XML-Datei
        r = await NeuAsync(Belegart.Rechnung, behoerde.Id, "Wartung Heizung Rathaus", b => { b.Bestellnummer = "BA-2026-0815"; b.Positionen.Add(Pos("Wartung Heizungsanlage Rathaus", 1, 890, s19, "LS")); });
        await FalleAsync("04", "XRechnung oeffentlicher Auftraggeber", "KoSIT-Validator mit XRechnung-Konfiguration (XML), veraPDF (PDF)", r);

        // 05 Reverse Charge § 13b (Kategorie AE)
        r = await NeuAsync(Belegart.Rechnung, bau.Id, "Elektroinstallation Bauvorhaben Kranweg", b => { b.Positionen.Add(Pos("Elektroinstallation Rohbau", 1, 12500, S(Steuerkategorie.AE, 0), "LS")); });
        await FalleAsync("05", "Reverse Charge 13b", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (Kategorie AE, Hinweis § 13b)", r);

        // 06 innergemeinschaftliche Lieferung (Kategorie K)
        r = await NeuAsync(Belegart.Rechnung, eu.Id, "Lieferung Heizungsverteiler", b => { b.Positionen.Add(Pos("Heizungsverteiler 8-fach", 4, 412, S(Steuerkategorie.K, 0))); });
        await FalleAsync("06", "Innergemeinschaftliche Lieferung", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (Kategorie K, USt-IdNr. beider Parteien)", r);

        // 07 Ausfuhr Drittland: Kategorie G
        r = await NeuAsync(Belegart.Rechnung, ch.Id, "Lieferung Regelungstechnik", b => { b.Positionen.Add(Pos("Regelungsmodul", 10, 149, S(Steuerkategorie.G, 0))); });
        await FalleAsync("07", "Ausfuhr Drittland", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (Kategorie G)", r);

        // 08 steuerfreie Leistung § 4 Nr. 21 UStG (Kategorie E)
        r = await NeuAsync(Belegart.Rechnung, b2b.Id, "Schulung (steuerfrei)", b => { b.Positionen.Add(Pos("Schulungsleistung nach § 4 Nr. 21 UStG", 1, 600, S(Steuerkategorie.E, 0), "LS")); });
        await FalleAsync("08", "Steuerfrei nach 4 UStG", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (Kategorie E)", r);

        // 09 Abschlagsrechnungen und Schlussrechnung mit Abzug der Abschlaege (§ 14 Abs. 5 UStG)
        Projekt projekt = await d.SpeichernAsync(new Projekt { Nummer = $"P-{heute.Year}-001", Bezeichnung = "Erneuerung Heizungsverteilung", KundeId = b2b.Id, AuftragssummeNetto = 12000m }, ct);
        // The first progress invoice is requested as a percentage of the project, the second one
        // below as a fixed net amount, so both ways of calling AbschlagAnlegenAsync are covered.
        r = await d.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, Prozent: 30m), ct);
        Beleg a1 = await d.FestschreibenAsync(r.Id, ct);
        await FalleAsync("09a", "1. Abschlagsrechnung", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App", a1);
        r = await d.AbschlagAnlegenAsync(new Abschlagauftrag(projekt.Id, BetragNetto: 3000m), ct);
        Beleg a2 = await d.FestschreibenAsync(r.Id, ct);
        await FalleAsync("09b", "2. Abschlagsrechnung", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App", a2);
        // Must run after both progress invoices are finalized so the final invoice can deduct
        // them. It is created without the extra positions, which are appended, saved and then
        // finalized by id.
        Beleg schluss = await d.SchlussrechnungAnlegenAsync(projekt.Id, teilschluss: false, ct);
        schluss.Positionen.AddRange(new[] { Pos("Arbeitszeit Meister", 40, 78, s19, "HUR"), Pos("Arbeitszeit Geselle", 80, 62, s19, "HUR"), Pos("Heizkreisverteiler", 2, 1150, s19) });
        schluss = await d.BelegSpeichernAsync(schluss, ct);
        r = await d.FestschreibenAsync(schluss.Id, ct);
        await FalleAsync("09c", "Schlussrechnung mit Abzug der Abschlaege", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (BT-113 Vorauszahlung, Abzugstabelle § 14 Abs. 5 UStG)", r);

        // 10 Storno zu Rechnung 01
        Korrekturergebnis korrektur = await d.KorrigierenAsync(r1.Id, false, ct);
        await FalleAsync("10", "Rechnungskorrektur Storno von 01", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (Typ 384, Bezug auf Rechnung 01, negative Beträge)", korrektur.Storno);

        // 11 Gutschrift an den Lieferanten
        r = await NeuAsync(Belegart.Gutschrift, lieferant.Id, "Abrechnung Subunternehmerleistung Oktober", b => { b.Positionen.Add(Pos("Elektroarbeiten Oktober", 1, 4200, s19, "LS")); });
        await FalleAsync("11", "Gutschrift 14 Abs 2 Satz 2 UStG", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (Typ 389, Lieferant als Verkäufer)", r);

        // 12 überfällige Rechnung und Mahnung dazu
        r = await d.NeuerBelegAsync(Belegart.Rechnung, b2b.Id, ct);
        Beleg alt = r;
        // Date 45 days back with 14 days payment term means the due date lies 31 days before
        // today, so the invoice is overdue on the reminder's cutoff date. Discount fields are
        // cleared so no discount period applies.
        alt.Datum = heute.AddDays(-45); alt.ZahlungszielTage = 14; alt.SkontoProzent = null; alt.SkontoTage = null; alt.Zahlungstext = null;
        alt.Betreff = "Notdienst Heizungsausfall";
        alt.Positionen.Add(Pos("Notdiensteinsatz", 3, 78, s19, "HUR"));
        r = await d.FestschreibenAsync((await d.BelegSpeichernAsync(alt, ct)).Id, ct);
        alt = r;
        await FalleAsync("12a", "Ueberfaellige Rechnung", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App", alt);
        // The reminder covers only the overdue invoice, at level 1 with interest, flat fee and
        // charge, using today as cutoff date.
        Beleg mahnung = await d.MahnungErstellenAsync(new Mahnauftrag(new[] { alt.Id }, Stufe: 1, Zinsen: true, Pauschale: true, Gebuehr: true, Stichtag: heute), ct);
        mahnung = await d.FestschreibenAsync(mahnung.Id, ct);
        await FalleAsync("12b", "Mahnung mit Zinsen und Pauschale", "veraPDF (PDF/A-3b), QR-Code mit Banking-App (Gesamtforderung) – keine E-Rechnung", mahnung);

        // 13 Angebot
        Beleg angebot = await d.NeuerBelegAsync(Belegart.Angebot, b2b.Id, ct);
        angebot.Betreff = "Angebot Erneuerung Heizungsverteilung";
        angebot.Positionen.AddRange(new[] { Pos("Arbeitszeit Meister", 8, 78, s19, "HUR"), Pos("Heizkreisverteiler", 1, 1150, s19) });
        angebot = await d.FestschreibenAsync((await d.BelegSpeichernAsync(angebot, ct)).Id, ct);
        await FalleAsync("13", "Angebot", "veraPDF (PDF/A-3b) – keine E-Rechnung, kein QR-Code", angebot);

        // 14 Kleinunternehmer: zweiter Arbeitsbereich mit Kleinunternehmer ein, Steuersatz § 19 UStG
        IDatenzugriff dk = await ArbeitsbereichAnlegenAsync(Path.Combine(zielordner, "Datenbank", "Pruefpaket-Kleinunternehmer.avokontor"), true, ct);
        Kunde kk = await dk.SpeichernAsync(new Kunde { Kundennummer = "10001", Debitorennummer = 10001, Firmenname = "Café Morgenrot", Strasse = "Marktplatz 2", Plz = "01067", Ort = "Dresden" }, ct);
        var kSaetze = await dk.ListeAsync<Steuersatz>(ct);
        // Finds the rate by a substring of its description; First throws if no rate text in the
        // new workspace contains "§ 19".
        Steuersatz ks = kSaetze.First(s => s.Bezeichnung.Contains("§ 19"));
        r = await dk.NeuerBelegAsync(Belegart.Rechnung, kk.Id, ct);
        Beleg kb = r;
        kb.Betreff = "Gestaltung Speisekarte";
        kb.LeistungsdatumVon = kb.Datum.AddDays(-2);
        // The chart of accounts is passed as a constant because no Firma is read from this second
        // workspace.
        var kp = Belegvorlage.PositionAusArtikel(new Artikel { Bezeichnung = "Grafikdesign Speisekarte", PreisNetto = 480, Einheit = "LS" }, ks, Kontenrahmen.SKR04);
        kb.Positionen.Add(kp);
        r = await dk.FestschreibenAsync((await dk.BelegSpeichernAsync(kb, ct)).Id, ct);
        kb = r;
        // FalleAsync is bound to the main workspace and cannot archive from dk, so this case is
        // written and recorded inline. Unlike FalleAsync, the XML file is written and listed
        // unconditionally.
        BelegDateien kd = await dk.ArchivAsync(kb.Id, ct);
        string kname = "14_Kleinunternehmer_19_UStG_" + kb.Nummer;
        await File.WriteAllBytesAsync(Path.Combine(belegeOrdner, kname + ".pdf"), kd.Pdf, ct);
        await File.WriteAllBytesAsync(Path.Combine(belegeOrdner, kname + ".xml"), kd.Xml!, ct);
        faelle.Add(new Prueffall("14", "Kleinunternehmer § 19 UStG", "veraPDF (PDF/A-3b), Mustang/KoSIT (EN 16931), QR-Code mit Banking-App (Kategorie E, Hinweis § 19, keine USt)", new[] { kname + ".pdf", kname + ".xml" }));

        // --- Exporte aus der Hauptakte
        string exportOrdner = Path.Combine(zielordner, "Export");
        DateOnly bis = heute;
        var exp = new List<string>();
        foreach ((Exportziel ziel, bool mitEigenleistung, string unter) in new[] { (Exportziel.DatevXmlOnline, false, "DATEV-Belegtransfer"), (Exportziel.DatevExtf, true, "DATEV-EXTF"), (Exportziel.Simba, false, "Simba") })
        {
            // Only the export with own services widens its range: when the date sixty days back
            // lies in the previous year, the range starts on the first day of the current year
            // instead, so it never crosses a year boundary; otherwise all three exports cover the
            // last sixty days up to today.
            DateOnly von = mitEigenleistung && heute.AddDays(-60).Year < heute.Year ? new DateOnly(heute.Year, 1, 1) : heute.AddDays(-60);
            Exportergebnis ergebnis = await d.ExportierenAsync(new Exportauftrag(ziel, von, bis) { BereitsExportierteEinbeziehen = true }, ct);
            // Speichern returns the paths it wrote; they are made relative to the target folder so
            // the guide can list them like the document files.
            exp.AddRange(ergebnis.Speichern(Path.Combine(exportOrdner, unter)).Select(p => Path.GetRelativePath(zielordner, p)));
        }
        // Recorded as case "20" so it follows the document cases in the guide table.
        faelle.Add(new Prueffall("20", "Exporte DATEV und Simba", "DATEV-Prüftool (ZIP), Test-Import DATEV Belegtransfer/Unternehmen online, EXTF-Import in DATEV Rechnungswesen, Simba-Buchungsdatenimport", exp));

        // UTF8Encoding(true) writes a byte order mark before the Markdown text.
        await File.WriteAllTextAsync(Path.Combine(zielordner, "Pruefanleitung.md"), Anleitung(faelle), new UTF8Encoding(true), ct);
        return faelle;
    }

    /// <summary>Arbeitsbereich im Zielordner anlegen (neue Datei; Archiv neben der Datei)</summary>
    private static async Task<IDatenzugriff> ArbeitsbereichAnlegenAsync(string pfad, bool kleinunternehmer, CancellationToken ct)
    {
        // Refuses an existing database so a second run never mixes into an earlier package; the
        // check happens per file, so the main database is already filled when the second file is
        // checked.
        if (File.Exists(pfad)) throw new InvalidOperationException("Im Zielordner existiert bereits ein Prüfpaket (" + pfad + "). Bitte einen leeren Ordner wählen.");
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        // The workspace is opened first and then set up with the company data and a login; the
        // user name and password are also printed in the guide by Anleitung and must stay in step
        // with it.
        var ctxFactory = await Arbeitsbereich.OeffnenAsync(pfad, ct);
        var firma = new Firma
        {
            Name = kleinunternehmer ? "Atelier Klein – Grafikdesign" : "Muster Haustechnik GmbH", Strasse = "Industriestraße 5", Plz = "12345", Ort = "Musterstadt",
            Telefon = "01234 56789-0", Email = "rechnung@muster.example",
            Steuernummer = "123/456/78901", UStIdNr = kleinunternehmer ? null : "DE123456789", Handelsregister = kleinunternehmer ? null : "HRB 4711 Amtsgericht Musterstadt",
            Geschaeftsfuehrer = "Erika Mustermann", Bankname = "Musterbank", Iban = "DE02120300000000202051", Bic = "BYLADEM1001", Kleinunternehmer = kleinunternehmer,
            DatevBeraternummer = 1001, DatevMandantennummer = 1
        };
        IDatenzugriff d = await Arbeitsbereich.ErsteinrichtungAsync(ctxFactory, firma, "pruefer", "Prüfer", "pruefen123", ct);
        var heute = DateOnly.FromDateTime(DateTime.Today);
        // Only the end of the half-year range is used, to derive the test code for the current
        // year.
        var (von, bis) = Testcode.Halbjahr(heute);
        await d.TestphaseStartenAsync(Testcode.Fuer(heute.Year, bis), ct);
        // The archive goes next to the database file, in a folder named "Archiv-" plus the file
        // name without extension, e.g. "Archiv-Pruefpaket" for the main workspace.
        await d.EinstellungSetzenAsync("Archiv.Ordner", Path.Combine(Path.GetDirectoryName(pfad)!, "Archiv-" + Path.GetFileNameWithoutExtension(pfad)), ct);
        return d;
    }

    /// <summary>
    /// Turns a case title into a file name part: every non-letter, non-digit becomes '_', one pass
    /// collapses "__" to "_", edge underscores are trimmed and German umlauts and ß are spelled
    /// out. "Rechnung 19 und 7 Prozent" becomes "Rechnung_19_und_7_Prozent".
    /// </summary>
    private static string Dateiname(string s) => new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Replace("__", "_").Trim('_')
        .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss");

    /// <summary>
    /// Builds the Markdown guide: header with creation time and program version, a fixed tool table
    /// and one table row per collected case with an empty result column for the checker.
    /// </summary>
    private static string Anleitung(IReadOnlyList<Prueffall> faelle)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Prüfpaket OBVOLIN-Kontor – externe Abnahme");
        sb.AppendLine();
        // Uses local time and the program version from Netz.Rpc so the guide shows when and with
        // which build the package was made.
        sb.AppendLine($"Erzeugt am {DateTime.Now:dd.MM.yyyy HH:mm} mit OBVOLIN-Kontor {Netz.Rpc.Programmversion}. Alle Daten sind Beispieldaten.");
        sb.AppendLine("Die Datenbanken unter `Datenbank/` können mit OBVOLIN-Kontor geöffnet werden (Benutzer `pruefer`, Passwort `pruefen123`).");
        sb.AppendLine();
        sb.AppendLine("## Werkzeuge (Rechner mit Java 17 oder neuer)");
        sb.AppendLine();
        sb.AppendLine("| Prüfung | Werkzeug | Aufruf |");
        sb.AppendLine("|---|---|---|");
        sb.AppendLine("| PDF/A-3b | veraPDF (https://verapdf.org, Open Source) | `verapdf --flavour 3b Belege/*.pdf` |");
        sb.AppendLine("| ZUGFeRD/Factur-X EN 16931 (PDF mit eingebetteter XML) | Mustang-Validator (https://www.mustangproject.org, Apache 2.0) | `java -jar Mustang-CLI.jar --action validate --source Belege/<Datei>.pdf` |");
        sb.AppendLine("| XRechnung (Fall 04) und EN 16931 (XML) | KoSIT-Validator + Konfiguration XRechnung (https://github.com/itplr-kosit) | `java -jar validationtool-standalone.jar -s scenarios.xml -r <Konfigurationsordner> -h Belege/*.xml` |");
        sb.AppendLine("| DATEV XML-Schnittstelle online | DATEV-Prüftool (lokal installiert) | ZIP aus `Export/DATEV-Belegtransfer` öffnen |");
        sb.AppendLine("| DATEV-Import | DATEV Belegtransfer → Unternehmen online (Testmandant); EXTF in DATEV Rechnungswesen | Dateien aus `Export/` |");
        sb.AppendLine("| Simba | Zentrale Dienste → Datenverwaltung → Buchungsdatenimport, „DATEV Unternehmen online XML, Dokumententyp invoice“ | ZIP aus `Export/Simba` (nicht entpacken) |");
        sb.AppendLine("| GiroCode (EPC-QR) | Banking-App (Foto-Überweisung) | QR-Code im PDF scannen: Empfänger, IBAN, Betrag, Verwendungszweck = Rechnungsnummer prüfen |");
        sb.AppendLine();
        sb.AppendLine("## Fälle");
        sb.AppendLine();
        sb.AppendLine("| Nr. | Fall | Prüfung | Dateien | Ergebnis |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (Prueffall f in faelle)
        {
            // A case's files are joined with "<br>" inside one table cell, each wrapped in
            // backticks; a case without files would leave the cell empty.
            sb.AppendLine($"| {f.Nr} | {f.Titel} | {f.Pruefung} | {string.Join("<br>", f.Dateien.Select(x => "`" + x + "`"))} | ☐ ok ☐ Fehler |");
        }
        sb.AppendLine();
        sb.AppendLine("## Rückmeldung");
        sb.AppendLine();
        // The closing section asks for the tool's report and the affected file to be sent back.
        sb.AppendLine("Bei Fehlern bitte den Prüfbericht des Werkzeugs (Text oder HTML) und die betroffene Datei zurückgeben.");
        return sb.ToString();
    }
}
