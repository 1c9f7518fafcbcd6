/*
 * Serves master data, settings, users and document lists, each call creating its own EF context
 * that is disposed when it returns. Most public methods check a permission before opening that
 * context, and writes are followed by an entry through _protokoll once the save has succeeded.
 * Validiere gathers German error messages for a master-data entity by its runtime type, and
 * StandardEindeutigAsync clears the default flag on rival rows of the same kind. Both the setting
 * reader and the setting writer filter keys through IstGeheim. NeuerBelegAsync repeatedly reads
 * master data and asks the numbering service until a number is available.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Zahlung;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Export.Pdf;

namespace ERechnung.Anwendung;

/// <summary>Schicht 2: Zugriff auf die eigene Datenbank.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // ------------------------------------------------------------------ Stammdaten

    /// <summary>Nächste freie Kundennummer (= Debitorennummer für DATEV): höchste vorhandene + 1, mindestens 10001.</summary>
    public async Task<string> NaechsteKundennummerAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The nullable cast makes MaxAsync return null when there are no non-sample customers, so
        // ?? turns that into 10000 and the result is 10001.
        var hoechste = await db.Kunden.Where(k => !k.IstMuster)
            .MaxAsync(k => (long?)k.Debitorennummer, ct) ?? 10000L;
        // Math.Max keeps the floor: a highest number of 10050 gives 10051, while a highest of 500
        // still gives 10001.
        var naechste = Math.Max(10001L, hoechste + 1);
        return naechste.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Clears Standard on every other row of the same kind, whatever e's own flag is. Nothing is
    /// saved here; the rows are loaded tracked, so the changes persist with the caller's
    /// SaveChangesAsync. Entity types not listed are left unchanged.
    /// </summary>
    private static async Task StandardEindeutigAsync(ERechnungDbContext db, Entitaet e, CancellationToken ct)
    {
        if (e is Bankkonto b)
        {
            foreach (var anderes in await db.Bankkonten.Where(x => x.Standard && x.Id != b.Id).ToListAsync(ct))
                anderes.Standard = false;
        }
        else if (e is Zahlungsbedingung z)
        {
            foreach (var anderes in await db.Zahlungsbedingungen.Where(x => x.Standard && x.Id != z.Id).ToListAsync(ct))
                anderes.Standard = false;
        }
        else if (e is Textbaustein t)
        {
            // Für jeden Textort höchstens je einen Standard-Baustein — sonst ist unklar,
            // welcher vorgeschlagen wird.
            foreach (var anderes in await db.Textbausteine.Where(
                x => x.Standard && x.Textort == t.Textort && x.Id != t.Id).ToListAsync(ct))
                anderes.Standard = false;
        }
    }

    /// <summary>Prüfungen über die Pflichtfelder und Formate einer Stammdaten-Zeile hinaus.</summary>
    private static List<string> Validiere(Entitaet e)
    {
        // An empty list means valid. Each type branch returns early, and a type with no branch
        // falls through to the empty list at the end.
        var mängel = new List<string>();

        if (e is Firma firma)
        {
            mängel.AddRange(firma.PruefePflichtangaben());
            // The logo is checked only when it holds bytes, so a missing or empty logo raises no
            // message.
            if (firma.Logo is { Length: > 0 } logo && !PdfBild.IstLesbar(firma.Logo))
                mängel.Add("Das Logo hat ein nicht unterstütztes Bildformat.");
            if (!string.IsNullOrWhiteSpace(firma.Iban) && !Iban.IstGueltig(firma.Iban))
                mängel.Add("Die IBAN ist ungültig (Prüfziffer).");
            if (!string.IsNullOrWhiteSpace(firma.GlaeubigerId) && !Glaeubiger.IstGueltig(firma.GlaeubigerId))
                mängel.Add("Die Gläubiger-Identifikationsnummer ist ungültig "
                    + "(Aufbau DE + 2 Prüfziffern + ZZZ + 11 Stellen, z. B. DE98ZZZ09999999999).");
            // Der Vorlauf muss im SEPA-Zeitfenster liegen: zwischen einem und sechzig Tagen.
            if (firma.LastschriftVorlaufTage is < 1 or > 60)
                mängel.Add("Der Vorlauf für Lastschriften muss zwischen 1 und 60 Tagen liegen.");
            return mängel;
        }

        if (e is Kunde kunde)
        {
            // Die Kundennummer ist zugleich die Debitorennummer im DATEV-Export: vergeben
            // wird sie automatisch, bearbeitbar muss sie aber bleiben, damit eine
            // übernommene Bestandsnummer ihren Platz behält.
            if (string.IsNullOrWhiteSpace(kunde.Kundennummer))
                mängel.Add("Kundennummer fehlt (oder „nächste freie Nummer“ wählen).");
            else if (!kunde.Kundennummer.All(char.IsAsciiDigit))
                mängel.Add("Die Kundennummer ist zugleich die Debitorennummer (DATEV) und darf nur Ziffern enthalten.");
            else if (kunde.Debitorennummer is not (>= 10_000 and <= 999_999_999))
                mängel.Add("Die Kundennummer (= Debitorennummer) muss zwischen 10000 und 999999999 liegen.");

            // One former address can add two messages: a missing name and an end date that is too
            // late. With GueltigBis 31.03. and a current address valid from 31.03., the >=
            // comparison reports it, because the end must fall strictly before the start.
            for (var i = 0; i < kunde.Anschriften.Count; i++)
            {
                var früher = kunde.Anschriften[i];
                if (string.IsNullOrWhiteSpace(früher.Firmenname) && string.IsNullOrWhiteSpace(früher.Nachname))
                    mängel.Add($"Frühere Anschrift (bis {früher.GueltigBis:dd.MM.yyyy}): Firmenname oder Nachname fehlt.");
                if (kunde.AnschriftGueltigAb is { } ab && früher.GueltigBis >= ab)
                    mängel.Add($"Frühere Anschrift (bis {früher.GueltigBis:dd.MM.yyyy}) muss vor dem Beginn der aktuellen Anschrift ({ab:dd.MM.yyyy}) enden.");
            }
            // Eine frühere Anschrift ist nur vollständig, wenn zugleich klar ist, ab wann
            // die aktuelle gilt — sonst ließe sich das Ende der früheren nicht beurteilen.
            if (kunde.Anschriften.Count > 0 && kunde.AnschriftGueltigAb is null)
                mängel.Add("Bitte angeben, ab wann die aktuelle Anschrift gilt.");
            // Only one message is added, however many dates are duplicated.
            if (kunde.Anschriften.GroupBy(a => a.GueltigBis).Any(g => g.Count() > 1))
                mängel.Add("Zwei frühere Anschriften haben dasselbe „gültig bis“-Datum.");

            if (string.IsNullOrWhiteSpace(kunde.Firmenname) && string.IsNullOrWhiteSpace(kunde.Nachname))
                mängel.Add("Firmenname oder Nachname angeben.");
            if (string.IsNullOrWhiteSpace(kunde.Strasse) || string.IsNullOrWhiteSpace(kunde.Plz) || string.IsNullOrWhiteSpace(kunde.Ort))
                mängel.Add("Anschrift (Straße, PLZ, Ort) vollständig angeben.");
            // A blank customer IBAN is accepted here; only a filled one must pass the check digit.
            if (!string.IsNullOrWhiteSpace(kunde.Iban) && !Iban.IstGueltig(kunde.Iban))
                mängel.Add("Die IBAN des Kunden ist ungültig.");

            // Ohne Referenz, Datum und gültige IBAN ist kein Lastschriftmandat gültig.
            if (!string.IsNullOrWhiteSpace(kunde.MandatsReferenz))
            {
                // The reference is rejected if its trimmed text is longer than 35, if it differs
                // from what Lastschriftdatei.Zeichen returns for it, or if it contains any space.
                // Because the space test runs on the untrimmed value, leading and trailing spaces
                // fail too.
                if (kunde.MandatsReferenz.Trim().Length > 35
                    || kunde.MandatsReferenz.Trim()
                        != Core.Zahlung.Lastschriftdatei.Zeichen(kunde.MandatsReferenz, 35)
                    || kunde.MandatsReferenz.Contains(' '))
                    mängel.Add("Die Mandatsreferenz darf höchstens 35 Zeichen lang sein "
                        + "und nur Buchstaben (ohne Umlaute), Ziffern und + ? / - : ( ) . , ' enthalten, keine Leerzeichen.");
                if (kunde.MandatDatum is null)
                    mängel.Add("Bitte das Datum angeben, an dem das Lastschriftmandat unterschrieben wurde.");
                // Unlike the check above, the IBAN is tested here even when blank, because a
                // mandate needs one.
                if (!Iban.IstGueltig(kunde.Iban))
                    mängel.Add("Für das Lastschriftmandat wird eine gültige IBAN des Kunden benötigt.");
                // A business-to-business mandate (Lastschriftart.Firma) is refused for customers
                // who are not flagged IstUnternehmer.
                if (kunde.Lastschriftart == Lastschriftart.Firma && !kunde.IstUnternehmer)
                    mängel.Add("Die Firmenlastschrift ist nur bei Unternehmern zulässig.");
            }
            return mängel;
        }

        if (e is Artikel artikel)
        {
            if (string.IsNullOrWhiteSpace(artikel.Bezeichnung)) mängel.Add("Bezeichnung fehlt.");
            return mängel;
        }

        if (e is Bankkonto konto)
        {
            // The two checks are exclusive, so a missing IBAN yields only "IBAN fehlt." and never
            // the check-digit message as well.
            if (string.IsNullOrWhiteSpace(konto.Iban)) mängel.Add("IBAN fehlt.");
            else if (!Iban.IstGueltig(konto.Iban)) mängel.Add("Die IBAN ist ungültig (Prüfziffer).");
            if (konto.Standard && !konto.Aktiv) mängel.Add("Das Standardkonto muss aktiv sein.");
            return mängel;
        }

        // Only messages of severity Fehler block saving; warnings from PruefeSteuersatz are
        // dropped.
        if (e is Steuersatz satz)
        {
            // Eine falsche Bezeichnung landet wortgleich auf der Rechnung — §14 UStG fordert die
            // zutreffende Bezeichnung; wird die Steuer anders ermittelt, muss sie prüfbar bleiben.
            mängel.AddRange(Steuerpruefung.PruefeSteuersatz(satz)
                .Where(m => m.Schwere == Schwere.Fehler).Select(m => m.Text));
            return mängel;
        }

        if (e is Zahlungsbedingung zahlung)
        {
            // Die Bezeichnung kann leer bleiben; dann übernimmt sie die Kurzbezeichnung
            // der Zahlungsbedingung.
            if (string.IsNullOrWhiteSpace(zahlung.Bezeichnung))
                zahlung.Bezeichnung = Core.Texte.Zahlungstexte.Kurzbezeichnung(zahlung);
            // Validiere changes the entity here: a blank Bezeichnung is filled in before the
            // checks run, so the checks see the generated name and the caller keeps it.
            mängel.AddRange(Core.Texte.Zahlungstexte.Pruefe(zahlung)
                .Where(m => m.Schwere == Schwere.Fehler).Select(m => m.Text));
            return mängel;
        }

        if (e is Textbaustein textbaustein)
        {
            if (string.IsNullOrWhiteSpace(textbaustein.Bezeichnung)) mängel.Add("Bezeichnung fehlt.");
            // Ein unbekannter Platzhalter druckt sonst wortwörtlich auf der Rechnung.
            mängel.AddRange(Core.Texte.Platzhalter.Unbekannte(textbaustein.Text)
                .Select(u => "Unbekannter Platzhalter {" + u + "}."));
            return mängel;
        }

        if (e is Projekt projekt)
        {
            // A null AuftragssummeNetto passes the negativity check, and KundeId 0 counts as no
            // customer chosen.
            if (string.IsNullOrWhiteSpace(projekt.Nummer)) mängel.Add("Auftragsnummer fehlt.");
            if (string.IsNullOrWhiteSpace(projekt.Bezeichnung)) mängel.Add("Bezeichnung fehlt.");
            if (projekt.KundeId <= 0) mängel.Add("Bitte einen Kunden wählen.");
            if (projekt.AuftragssummeNetto is < 0) mängel.Add("Die Auftragssumme darf nicht negativ sein.");
            return mängel;
        }

        if (e is Nummernkreis nk)
        {
            // Pattern messages from PruefeMuster come first, followed by the starting-number rule.
            mängel.AddRange(Nummernformat.PruefeMuster(nk.Muster, nk.Ruecksetzung));
            if (nk.NaechsteNummer < 1) mängel.Add("Die nächste Nummer muss mindestens 1 sein.");
            return mängel;
        }

        return mängel;
    }

    /// <summary>
    /// The checks run in a fixed order. Beleg is handed to BelegLoeschenAsync before any permission
    /// check in this method. Firma and Benutzer are refused before the permission is checked. A
    /// missing id returns silently without writing a protocol entry.
    /// </summary>
    public async Task LoeschenAsync<T>(int id, CancellationToken ct = default) where T : Entitaet
    {
        if (typeof(T) == typeof(Beleg))
        {
            await BelegLoeschenAsync(id, ct);
            return;
        }
        if (typeof(T) == typeof(Firma) || typeof(T) == typeof(Benutzer))
            throw new NotSupportedException("Firma und Benutzer können nicht gelöscht werden (Benutzer deaktivieren).");
        Pruefe(Rechte.ZumSchreiben(typeof(T)));
        await using var db = await _factory.CreateDbContextAsync(ct);
        var entitaet = await db.Set<T>().FindAsync([id], ct);
        if (entitaet is null) return;
        if (entitaet is Kunde musterkunde && musterkunde.IstMuster)
            throw new EingabeFehlerException("Der Musterkunde kann nicht gelöscht werden (er dient zum Ausprobieren).");
        // Customers referenced by any document are refused before removal is attempted, so the
        // user sees this message rather than the generic one below.
        if (entitaet is Kunde && await db.Belege.AnyAsync(b => b.KundeId == id, ct))
            throw new InvalidOperationException("Der Kunde wird in Belegen verwendet und kann nicht gelöscht werden. Bitte stattdessen deaktivieren.");

        db.Set<T>().Remove(entitaet);
        try
        {
            // Any DbUpdateException on save is reported as still in use; the inner exception is
            // not passed on.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            throw new InvalidOperationException("Der Eintrag wird noch verwendet und kann nicht gelöscht werden. Bitte stattdessen deaktivieren.");
        }
        // The protocol entry is written only after a successful save.
        await _protokoll.SchreibeAsync(typeof(T).Name, id, Protokollaktion.Geloescht, ct: ct);
    }

    /// <summary>Artikel suchen (Bezeichnung oder Artikelnummer enthält den Suchtext), für die Zeilen-Stückliste.</summary>
    public async Task<List<Artikel>> ArtikelSuchenAsync(string text, int max = 20, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The search text is trimmed and wrapped in %, and any % or _ it contains keeps its LIKE
        // meaning. Empty text gives "%%", which matches every article, limited to max rows.
        var muster = "%" + text.Trim() + "%";
        return await db.Artikel.AsNoTracking()
            .Where(a => EF.Functions.Like(a.Bezeichnung, muster) || (a.Artikelnummer != null && EF.Functions.Like(a.Artikelnummer, muster)))
            .OrderBy(a => a.Bezeichnung).Take(max).ToListAsync(ct);
    }

    // ------------------------------------------------------------------ Firma

    public async Task<Firma> FirmaAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Runs without a permission check. When the table is empty it returns a new Firma that is
        // not stored; otherwise it returns the first row.
        return await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct) ?? new Firma();
    }

    // ------------------------------------------------------------------ Einstellungen

    /// <summary>Schlüssel, deren Wert nie nach außen gelangt — auch dem eigenen Benutzer nicht.</summary>
    private static bool IstGeheim(string schluessel) =>
        schluessel.StartsWith("Netz.", StringComparison.Ordinal)
        || schluessel.EndsWith("Passwort", StringComparison.Ordinal);

    public async Task<string?> EinstellungAsync(string schluessel, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        // A secret key returns null before the database is opened, just as a setting that does not
        // exist would.
        if (IstGeheim(schluessel))
            return null;
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleOrDefaultAsync throws if two rows share the key.
        var satz = await db.Einstellungen.AsNoTracking().SingleOrDefaultAsync(e => e.Schluessel == schluessel, ct);
        return satz?.Wert;
    }

    public async Task EinstellungSetzenAsync(string schluessel, string? wert, CancellationToken ct = default)
    {
        // Druckeinstellungen darf setzen, wer Belege bearbeitet; alle anderen
        // Einstellungen verlangen das Verwaltungsrecht.
        Pruefe(schluessel.StartsWith("Druck.", StringComparison.Ordinal) ? Recht.Belegbearbeiten
            : Recht.Verwalten);
        // This refusal applies after the permission check, so even administrators cannot set
        // secret, Lizenz. or Pruefpflicht. keys through this method.
        if (IstGeheim(schluessel) || schluessel.StartsWith("Lizenz.", StringComparison.Ordinal)
            || schluessel.StartsWith("Pruefpflicht.", StringComparison.Ordinal))
            throw new NotSupportedException("Diese Einstellung wird über ihre eigene Funktion gepflegt.");
        await EinstellungInternAsync(schluessel, wert, ct);
    }

    /// <summary>
    /// A null value deletes the row, and deleting a key that does not exist does nothing. Any other
    /// value updates the existing row or adds a new one. The query is tracked so that the change to
    /// satz.Wert is saved.
    /// </summary>
    private async Task EinstellungInternAsync(string schluessel, string? wert, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var satz = await db.Einstellungen.SingleOrDefaultAsync(e => e.Schluessel == schluessel, ct);
        if (wert is null)
        {
            if (satz is not null)
                db.Einstellungen.Remove(satz);
        }
        else if (satz is null)
            db.Einstellungen.Add(new Einstellung { Schluessel = schluessel, Wert = wert });
        else
            satz.Wert = wert;
        await db.SaveChangesAsync(ct);
    }

    public async Task<List<Benutzer>> BenutzerAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The hashes are blanked on untracked copies, so the stored hashes stay unchanged.
        var benutzer = await db.Benutzer.AsNoTracking().OrderBy(b => b.Anmeldename).ToListAsync(ct);
        foreach (var b in benutzer)
            b.PasswortHash = ""; // nie nach außen geben
        return benutzer;
    }

    public async Task<Benutzer> BenutzerAnlegenAsync(string anmeldename, string anzeigename, string passwort,
        Benutzerrolle rolle, CancellationToken ct = default)
    {
        Pruefe(Recht.Verwalten);
        // Kontozugang creates the account, and the second element of its result is discarded.
        var (benutzer, _) = await Kontozugang.LegeAnAsync(_factory, anmeldename, anzeigename,
            passwort, rolle, ct);
        await _protokoll.SchreibeAsync("Benutzer", benutzer.Id, Protokollaktion.Erstellt, $"{benutzer.Anmeldename} ({rolle})", ct);
        return benutzer;
    }

    public async Task BenutzerAendernAsync(int id, string anzeigename, string? email, Benutzerrolle rolle, bool aktiv, CancellationToken ct = default)
    {
        Pruefe(Recht.Verwalten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var benutzer = await db.Benutzer.SingleAsync(b => b.Id == id, ct);
        // Der letzte aktive Administrator darf weder herabgestuft noch deaktiviert werden.
        var letzterAdministrator = !(rolle == Benutzerrolle.Administrator && aktiv)
            && benutzer.Rolle == Benutzerrolle.Administrator && benutzer.Aktiv
            && !await db.Benutzer.AnyAsync(x => x.Id != id && x.Aktiv && x.Rolle == Benutzerrolle.Administrator, ct);
        // This is true only when the call would take administrator rights or active status away
        // from the only active administrator. Setting that user to inactive is refused, while the
        // same call goes through if another active administrator exists.
        if (letzterAdministrator)
            throw new InvalidOperationException("Es muss mindestens ein aktiver Administrator bestehen bleiben.");
        benutzer.Anzeigename = anzeigename.Trim();
        // A blank email is stored as null, not as an empty string.
        benutzer.Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        benutzer.Rolle = rolle;
        benutzer.Aktiv = aktiv;
        await db.SaveChangesAsync(ct);
        // Deaktiviert is logged whenever aktiv is false, even if the user was already inactive.
        await _protokoll.SchreibeAsync("Benutzer", id, aktiv ? Protokollaktion.Geaendert : Protokollaktion.Deaktiviert, $"{benutzer.Anmeldename} ({rolle})", ct);
    }

    public async Task PasswortSetzenAsync(int id, string neuesPasswort, CancellationToken ct = default)
    {
        // An id equal to Benutzer.Id counts as the user's own password and needs no permission.
        var eigenesPasswort = id == Benutzer.Id;
        // Das eigene Passwort ändert jeder für sich; fremde nur mit Verwaltungsrecht.
        if (!eigenesPasswort)
            Pruefe(Recht.Verwalten);
        // Only the length is checked, counting characters, and this happens before any context is
        // opened.
        if (neuesPasswort.Length < 8)
            throw new EingabeFehlerException("Das Passwort muss mindestens 8 Zeichen lang sein.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        var benutzer = await db.Benutzer.SingleAsync(b => b.Id == id, ct);
        benutzer.PasswortHash = Core.Sicherheit.PasswortHasher.Hash(neuesPasswort);
        // Eigenes Passwort: nicht „bei Anmeldung ändern“.
        benutzer.PasswortAendern = !eigenesPasswort;
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Benutzer", id, Protokollaktion.Geaendert, "Passwort geändert", ct);
    }

    public async Task<string> WiederherstellungsschluesselNeuAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Verwalten);
        // The key itself goes only to the caller; the protocol records just that a new one was
        // created.
        var schluessel = await Kontozugang.SchluesselErzeugenAsync(_factory, ct);
        var id = Benutzer.Id;
        await _protokoll.SchreibeAsync("Benutzer", id, Protokollaktion.Geaendert,
            "Neuer Wiederherstellungsschlüssel erzeugt", ct);
        return schluessel;
    }

    // ------------------------------------------------------------------ Belege

    public async Task<List<Belegzeile>> BelegeAsync(Belegfilter filter, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var anfrage = db.Belege.AsNoTracking().Where(b => b.Belegart == filter.Art);

        if (filter.Zeitraum is { } z)
        {
            // Both bounds are inclusive, and either can be missing.
            if (z.ist.HasValue) anfrage = anfrage.Where(b => b.Belegdatum >= z.ist.Value);
            if (z.bis.HasValue) anfrage = anfrage.Where(b => b.Belegdatum <= z.bis.Value);
        }
        // A customer id takes precedence, so the search text is ignored whenever KundeId is set.
        if (filter.KundeId is { } kunde) anfrage = anfrage.Where(b => b.KundeId == kunde);
        else if (!string.IsNullOrWhiteSpace(filter.Suchtext))
        {
            var muster = "%" + filter.Suchtext.Trim() + "%";
            // kundeIds is not executed on its own; it is composed into the document query as a
            // subquery, so matching names cost no extra round trip.
            var kundeIds = db.Kunden.AsNoTracking()
                .Where(k => EF.Functions.Like(k.Firmenname, muster)
                    || (k.Nachname != null && EF.Functions.Like(k.Nachname, muster))
                    || EF.Functions.Like(k.Kundennummer, muster)).Select(k => k.Id);
            anfrage = anfrage.Where(b => (b.KundeneigeneBezeichnung != null
                    && EF.Functions.Like(b.KundeneigeneBezeichnung, muster))
                || (b.KundenbezeichnungText != null
                    && EF.Functions.Like(b.KundenbezeichnungText, muster))
                || (b.KundeId != null && kundeIds.Contains(b.KundeId.Value)));
        }

        var belege = await anfrage
            .Include(b => b.Kunde).ThenInclude(k => k!.Rolle)
            .Include(b => b.Positionen).ThenInclude(p => p.Steuersatz)
            .Include(b => b.Positionen) // Unterpositionen lädt die Oberstruktur gleich mit
            .Include(b => b.AnforderungsVorgaenge)
            .OrderByDescending(b => b.Id)
            .ToListAsync(ct);

        var nummern = belege.Select(b => b.Id).ToHashSet();
        // The interpolated value is passed to SQL as a parameter, and only rows for the loaded
        // document ids are kept.
        var nummerDaten = await db.Database
            .SqlQuery<NummerVerwendung>($"SELECT * FROM dbo.NummerVerwendungen({filter.Art.ToString()})")
            .Where(v => nummern.Contains(v.BelegId))
            .ToListAsync(ct);
        var steuerpflichtig = SteuerpflichtStatus.IstAktiv(
            await db.Einstellungen.AsNoTracking().Where(e => e.Schluessel
                == SteuerpflichtStatus.Schluessel).Select(e => e.Wert).FirstOrDefaultAsync(ct));
        // The inner Join keeps only documents that have a row in nummerDaten. Zahlungsseite is
        // true only when both the setting and that row are marked as tax-liable.
        var liste = await _sammler.SammleAsync(
            belege.Select(b => (b.Id, b.Nummer, b.Belegdatum, b.Faelligkeit, (Belegstatus?)b.Status,
                (LastschriftStatus?)b.LastschriftStatus, b.VersendetAm, b.Notiz, b.Kunde,
                b.KundeneigeneBezeichnung, b.KundenbezeichnungText,
                b.Positionen.Select(p => (p.NettoEingabe, p.MengeStunden, p.Praxisstunden,
                        p.Abrechnungsart, p.PreisProEinheit, p.RabattSatz, p.Steuersatz, p.ArtikelId))
                    .ToList(), b.Belegwaehrung, b.WaehrungsNetto, b.WaehrungsSteuer,
                b.WaehrungsWechselkurs, b.WaehrungsKurszeitpunkt, b.WechselkursBestaedigt,
                b.AnforderungsVorgaenge.Any(v => v.Ergebnis == null)))
                .Join(nummerDaten, z => z.Id, v => v.BelegId,
                    (z, v) => (Beleg: z, v.Nummer, v.Wiederholt, Zahlungsseite: steuerpflichtig && v.Steuerpflichtig)).ToList(), ct);
        // Each row pairs belege[i] with liste[i] by position. Ueberfaellig needs status
        // NichtAbschliessend and a due date before today, so a document due today is not yet
        // overdue.
        return belege
            .Select((beleg, i) => new Belegzeile(
                beleg, liste[i].Netto, liste[i].Steuer, liste[i].Gesamt,
                Ueberfaellig: beleg.Status == Belegstatus.NichtAbschliessend
                    && beleg.Faelligkeit is { } f && f < DateOnly.FromDateTime(DateTime.Today),
                liste[i].Wiederholt, liste[i].Eintrag, liste[i].Zahlungsseite))
            .ToList();
    }

    public async Task<Beleg> NeuerBelegAsync(Belegart art, int? kundeId, CancellationToken ct = default)
    {
        Pruefe(Rechte.ZumSchreiben(TypVon(art)));
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Both a null kundeId and an unknown id leave kunde null.
        var kunde = kundeId is null ? null : await db.Kunden.AsNoTracking().Include(k => k.Rolle).SingleOrDefaultAsync(k => k.Id == kundeId, ct);
        Nummernkreis nk; string kundennummer; int konditionen; PreisUndRabattDatum stand;
        // The loop ends only when a number other than 0 is read or when an exception is thrown.
        // After each successful service call, the master data is read again.
        for (;;)
        {
            (nk, kundennummer, konditionen, stand) = await StammdatenEinlesenAsync(db, kunde, art, ct);
            if (nk.AktuelleNummer != 0)
                break; // Solange kein Stand des Nummernkreisdienstes lesbar ist, gibt es keinen Beleg.
            if (!await RufeNummernkreisdienstAnAsync(ct))
                throw new InvalidOperationException(
                    "Der Nummernkreis-Dienst ist nicht zu erreichen. Bitte am Server den Dienst starten (Verknüpfung 99_…_Nummernkreis), dann erneut versuchen.");
        }
        var beginnt = Konditionatur.BeginntAb(kunde, stand);
        await HinweisAusDemDienstAsync(ct);
        // The document is built from the values read in the last pass of the loop.
        return StammdatenEinlesung.BelegAus(art, kunde, kundennummer, nk, konditionen, beginnt, stand);
    }
}
