/*
 * Validates entities before saving, deletes master data only when nothing still uses it, searches
 * articles, and reads or changes company data, settings and user accounts. Each public method
 * checks rights with Pruefe before touching the database. Each one opens its own short-lived
 * context from _factory, so no tracked state survives between calls. A change is written to the
 * audit log through _protokoll only after SaveChangesAsync succeeds. Settings are changed in
 * order: secret or special keys are refused, the old value is read through EinstellungAsync, the
 * new one is written by EinstellungInternAsync, and then old and new are logged.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Core.Zahlung;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Datenzugriff über eine lokale Datenbankdatei (Einzelplatz).</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>Prüft Pflichtangaben einer Ressource vor dem Speichern.</summary>
    private static List<string> Validiere(Entitaet e)
    {
        // All messages are collected rather than stopping at the first, so the caller sees every
        // problem at once; an empty list means the entity passes, and entity types not matched
        // below always return an empty list.
        List<string> m = [];
        switch (e)
        {
            case Firma firma:
                m.AddRange(firma.PruefePflichtangaben());
                // The logo is only checked when it has content; a null or zero-length logo is
                // accepted.
                if (firma.Logo is { Length: > 0 } && !ERechnung.Export.Pdf.PdfBild.IstLesbar(firma.Logo))
                    m.Add("Das Logo hat ein nicht unterstütztes Bildformat.");
                if (!string.IsNullOrWhiteSpace(firma.Iban) && !Iban.IstGueltig(firma.Iban))
                    m.Add("Die IBAN ist ungültig (Prüfziffer).");
                if (!string.IsNullOrWhiteSpace(firma.GlaeubigerId)
                    && !Glaeubiger.IstGueltig(firma.GlaeubigerId))
                    m.Add("Die Gläubiger-Identifikationsnummer ist ungültig (Aufbau DE + 2 Prüfziffern + ZZZ + 11 Stellen, z. B. DE98ZZZ09999999999).");
                // Both ends of the range are allowed: 1 and 60 pass, while 0 or 61 are rejected.
                if (firma.LastschriftVorlaufTage is < 1 or > 60)
                    m.Add("Der Vorlauf für Lastschriften muss zwischen 1 und 60 Tagen liegen.");
                break;

            case Kunde kunde:
                // The else-if chain reports only the first failing number rule; the range check
                // reads Debitorennummer, not the Kundennummer text.
                if (string.IsNullOrWhiteSpace(kunde.Kundennummer))
                    m.Add("Kundennummer fehlt (oder „nächste freie Nummer“ wählen).");
                else if (!kunde.Kundennummer.All(char.IsAsciiDigit))
                    m.Add("Die Kundennummer ist zugleich die Debitorennummer (DATEV) und darf nur Ziffern enthalten.");
                else if (kunde.Debitorennummer is not (>= 10000 and <= 999999999))
                    m.Add("Die Kundennummer (= Debitorennummer) muss zwischen 10000 und 999999999 liegen.");
                // Anschriften holds earlier addresses; each needs a name and must end before the
                // current address starts, e.g. with AnschriftGueltigAb 01.03, GueltigBis 01.03 is
                // rejected (>=) and 28.02 passes.
                for (int i = 0; i < kunde.Anschriften.Count; i++)
                {
                    Kundenanschrift alt = kunde.Anschriften[i];
                    if (string.IsNullOrWhiteSpace(alt.Firmenname) && string.IsNullOrWhiteSpace(alt.Nachname))
                        m.Add($"Frühere Anschrift (bis {alt.GueltigBis:dd.MM.yyyy}): Firmenname oder Nachname fehlt.");
                    if (kunde.AnschriftGueltigAb is { } ab && alt.GueltigBis >= ab)
                        m.Add($"Frühere Anschrift (bis {alt.GueltigBis:dd.MM.yyyy}) muss vor dem Beginn der aktuellen Anschrift ({ab:dd.MM.yyyy}) enden.");
                }

                // Once earlier addresses exist, the start date of the current one is required;
                // without it the end-date comparison above is skipped.
                if (kunde.Anschriften.Count > 0 && kunde.AnschriftGueltigAb is null)
                    m.Add("Bitte angeben, ab wann die aktuelle Anschrift gilt.");
                // Grouping by GueltigBis finds any date used by more than one earlier address.
                if (kunde.Anschriften.GroupBy(a => a.GueltigBis).Any(g => g.Count() > 1))
                    m.Add("Zwei frühere Anschriften haben dasselbe „gültig bis“-Datum.");
                if (string.IsNullOrWhiteSpace(kunde.Firmenname) && string.IsNullOrWhiteSpace(kunde.Nachname))
                    m.Add("Firmenname oder Nachname angeben.");
                if (string.IsNullOrWhiteSpace(kunde.Strasse) || string.IsNullOrWhiteSpace(kunde.Plz) || string.IsNullOrWhiteSpace(kunde.Ort))
                    m.Add("Anschrift (Straße, PLZ, Ort) vollständig angeben.");
                if (!string.IsNullOrWhiteSpace(kunde.Iban) && !Iban.IstGueltig(kunde.Iban))
                    m.Add("Die IBAN des Kunden ist ungültig.");
                // The mandate rules apply only when a reference is entered; unlike the general
                // IBAN check above, the IBAN check inside this block is not skipped for a blank
                // IBAN.
                if (!string.IsNullOrWhiteSpace(kunde.MandatsReferenz))
                {
                    // The reference fails if its trimmed form exceeds 35 characters, if
                    // Lastschriftdatei.Zeichen returns anything other than the trimmed text, or if
                    // it contains a space anywhere, leading and trailing spaces included.
                    if (kunde.MandatsReferenz.Trim().Length > 35
                        || kunde.MandatsReferenz.Trim() != Lastschriftdatei.Zeichen(kunde.MandatsReferenz, 35)
                        || kunde.MandatsReferenz.Contains(' '))
                        m.Add("Die Mandatsreferenz darf höchstens 35 Zeichen lang sein und nur Buchstaben (ohne Umlaute), Ziffern und + ? / - : ( ) . , ' enthalten, keine Leerzeichen.");
                    if (kunde.MandatDatum is null)
                        m.Add("Bitte das Datum angeben, an dem das Lastschriftmandat unterschrieben wurde.");
                    if (!Iban.IstGueltig(kunde.Iban))
                        m.Add("Für das Lastschriftmandat wird eine gültige IBAN des Kunden benötigt.");
                    if (kunde.Lastschriftart == Lastschriftart.Firmen && !kunde.IstUnternehmer)
                        m.Add("Die Firmenlastschrift ist nur bei Unternehmern zulässig.");
                }
                break;

            case Artikel artikel:
                if (string.IsNullOrWhiteSpace(artikel.Bezeichnung))
                    m.Add("Bezeichnung fehlt.");
                break;

            case Bankkonto konto:
                if (string.IsNullOrWhiteSpace(konto.Iban))
                    m.Add("IBAN fehlt.");
                else if (!Iban.IstGueltig(konto.Iban))
                    m.Add("Die IBAN ist ungültig (Prüfziffer).");
                // Only the standard account must be active; an inactive non-standard account is
                // accepted.
                if (konto.Standard && !konto.Aktiv)
                    m.Add("Das Standardkonto muss aktiv sein.");
                break;

            case Steuersatz satz:
                // Only findings of severity Fehler block saving; warnings from the tax check are
                // dropped here.
                m.AddRange(Steuerpruefung.PruefeSteuersatz(satz).Where(p => p.Schwere == Schwere.Fehler).Select(p => p.Text));
                break;

            case Zahlungsbedingung bed:
                // A blank Bezeichnung is filled in on the passed object before the check, so the
                // caller's entity is changed and is saved with the generated short name.
                if (string.IsNullOrWhiteSpace(bed.Bezeichnung))
                    bed.Bezeichnung = ERechnung.Core.Texte.Zahlungstexte.Kurzbezeichnung(bed);
                m.AddRange(ERechnung.Core.Texte.Zahlungstexte.Pruefe(bed)
                    .Where(p => p.Schwere == Schwere.Fehler).Select(p => p.Text));
                break;

            case Textbaustein baustein:
                if (string.IsNullOrWhiteSpace(baustein.Bezeichnung))
                    m.Add("Bezeichnung fehlt.");
                // The tripled braces in the interpolated string produce literal braces, so an
                // unknown placeholder x is reported as {x}.
                m.AddRange(Platzhalter.Unbekannte(baustein.Text).Select(u => $"Unbekannter Platzhalter {{{u}}}."));
                break;

            case Projekt projekt:
                if (string.IsNullOrWhiteSpace(projekt.Nummer))
                    m.Add("Auftragsnummer fehlt.");
                if (string.IsNullOrWhiteSpace(projekt.Bezeichnung))
                    m.Add("Bezeichnung fehlt.");
                if (projekt.KundeId <= 0)
                    m.Add("Bitte einen Kunden wählen.");
                // A null sum passes, because the pattern is < 0 is false for null.
                if (projekt.AuftragssummeNetto is < 0)
                    m.Add("Die Auftragssumme darf nicht negativ sein.");
                break;

            case Nummernkreis kreis:
                m.AddRange(Nummernformat.PruefeMuster(kreis.Muster, kreis.Ruecksetzung));
                if (kreis.NaechsteNummer < 1)
                    m.Add("Die nächste Nummer muss mindestens 1 sein.");
                break;
        }

        return m;
    }

    public async Task LoeschenAsync<T>(int id, CancellationToken ct = default) where T : Entitaet
    {
        // Belege take their own delete path, so the master-data and rights checks below are not
        // applied to them here.
        if (typeof(T) == typeof(Beleg))
        {
            await BelegLoeschenAsync(id, ct);
            return;
        }

        // Firma and Benutzer are refused before any rights check.
        if (typeof(T) == typeof(Firma) || typeof(T) == typeof(Benutzer))
            throw new NotSupportedException("Firma und Benutzer können nicht gelöscht werden (Benutzer deaktivieren).");

        // Both checks run before a context is opened, so a refused call never touches the
        // database.
        NurStammdaten(typeof(T), loeschen: true);
        Pruefe(Rechte.ZumSchreiben(typeof(T)));
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // If no entry has this id, nothing is deleted and nothing is logged, and no error is
        // raised.
        T? eintrag = await db.Set<T>().FindAsync([id], ct);
        if (eintrag is not null)
        {
            if (eintrag is Kunde musterKunde && musterKunde.IstMuster)
                throw new EingabeFehlerException(new[] { "Der Musterkunde kann nicht gelöscht werden (er dient zum Ausprobieren)." });
            // For customers the use in Belege is checked up front to give a clear message; any
            // other reference that makes the database refuse the delete surfaces as
            // DbUpdateException below.
            if (eintrag is Kunde && await db.Belege.AnyAsync(b => b.KundeId == id, ct))
                throw new InvalidOperationException("Der Kunde wird in Belegen verwendet und kann nicht gelöscht werden. Bitte stattdessen deaktivieren.");
            db.Remove(eintrag);
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                throw new InvalidOperationException("Der Eintrag wird noch verwendet und kann nicht gelöscht werden. Bitte stattdessen deaktivieren.");
            }

            // The log entry uses the type name as the entity name and is written only after the
            // save succeeded.
            await _protokoll.SchreibeAsync(typeof(T).Name, id, Protokollaktion.Geloescht, ct: ct);
        }
    }

    public async Task<List<Artikel>> ArtikelSuchenAsync(string? text, int max = 20, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // The text is wrapped in % for a substring match, e.g. "Schr" becomes %Schr%; empty or
        // blank text gives %%, which matches every article, and % or _ in the input act as
        // wildcards.
        string muster = $"%{text?.Trim()}%";
        // The ordering comes before Take, so the result is the first max articles alphabetically
        // by Bezeichnung.
        return await db.Artikel.AsNoTracking()
            .Where(a => EF.Functions.Like(a.Bezeichnung, muster)
                        || (a.Artikelnummer != null && EF.Functions.Like(a.Artikelnummer, muster)))
            .OrderBy(a => a.Bezeichnung)
            .Take(max)
            .ToListAsync(ct);
    }

    public async Task<Firma> FirmaAsync(CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // Only the first row is read, and a new empty Firma is returned when there is none, so
        // callers never receive null.
        return await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct) ?? new Firma();
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive: "Netz.Server" and "Smtp.Passwort" are secret,
    /// but "netz.server" is not.
    /// </summary>
    private static bool IstGeheim(string schluessel)
        => schluessel.StartsWith("Netz.", StringComparison.Ordinal)
           || schluessel.EndsWith("Passwort", StringComparison.Ordinal);

    public async Task<string?> EinstellungAsync(string schluessel, CancellationToken ct = default)
    {
        // Verbindungsdaten (Passwörter, Adressen) sind Geheimnisse und werden hier nicht herausgegeben.
        Pruefe(Recht.Lesen);
        // A secret key returns null, just like a key that does not exist.
        if (IstGeheim(schluessel))
            return null;
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Einstellung? eintrag = await db.Einstellungen.AsNoTracking()
            .SingleOrDefaultAsync(e => e.Schluessel == schluessel, ct);
        return eintrag?.Wert;
    }

    public async Task EinstellungSetzenAsync(string schluessel, string? wert, CancellationToken ct = default)
    {
        // Druckeinstellungen darf ändern, wer schreiben darf; alles andere verlangt das Verwaltungsrecht.
        Pruefe(schluessel.StartsWith("Druck.", StringComparison.Ordinal) ? Recht.BelegeBearbeiten : Recht.Verwaltung);
        // These keys are refused even for users with the Verwalten right.
        if (IstGeheim(schluessel) || schluessel.StartsWith("Lizenz.", StringComparison.Ordinal)
            || schluessel.StartsWith("Pruefpflicht.", StringComparison.Ordinal))
            throw new NotSupportedException("Diese Einstellung wird über ihre eigene Funktion gepflegt.");
        // The archive folder is checked before anything is read or written for this key.
        if (schluessel == "Archiv.Ordner")
            await ArchivordnerPruefenAsync(wert, ct);

        // Secret keys were refused above, so a null here only means the key is absent; an equal
        // value, including null for an absent key, causes no write and no log entry.
        string? bisher = await EinstellungAsync(schluessel, ct);
        if (bisher == wert)
            return; // nichts geändert, nichts zu protokollieren
        await EinstellungInternAsync(schluessel, wert, ct);
        // The log text shows the old and new values, each passed through Wert.
        await _protokoll.SchreibeAsync("Einstellung", null, Protokollaktion.Geaendert, $"{schluessel}: {Wert(bisher)} → {Wert(wert)}", ct);
    }

    /// <summary>Schreibt einen Schlüssel ohne Rechteprüfung und ohne Protokoll.</summary>
    private async Task EinstellungInternAsync(string schluessel, string? wert, CancellationToken ct)
    {
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Einstellung? eintrag = await db.Einstellungen.SingleOrDefaultAsync(x => x.Schluessel == schluessel, ct);
        // A null value deletes the row, so an absent key and a null value are the same state.
        if (wert is null)
        {
            if (eintrag is not null)
                db.Einstellungen.Remove(eintrag);
        }
        else if (eintrag is null)
            db.Einstellungen.Add(new Einstellung { Schluessel = schluessel, Wert = wert });
        else
            eintrag.Wert = wert;

        await db.SaveChangesAsync(ct);
    }

    public async Task<List<Benutzer>> BenutzerAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // Blanking the hash only changes the returned copies; they come from an untracked query
        // and are never saved.
        List<Benutzer> benutzer = await db.Benutzer.AsNoTracking().OrderBy(b => b.Anmeldename).ToListAsync(ct);
        foreach (Benutzer b in benutzer)
            b.PasswortHash = ""; // nie nach außen geben
        return benutzer;
    }

    public async Task BenutzerAendernAsync(int id, string anzeigename, string? email, Benutzerrolle rolle, bool aktiv, CancellationToken ct = default)
    {
        Pruefe(Recht.Verwaltung);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws if no user has this id.
        Benutzer benutzer = await db.Benutzer.SingleAsync(b => b.Id == id, ct);

        // The change is blocked only when this user is currently an active administrator, the
        // change would demote or deactivate them, and no other active administrator exists.
        // Because && short-circuits, the database query runs only when the first three conditions
        // hold. For example, with active administrators A and B, demoting A is allowed, but after
        // that demoting B is refused.
        bool letzterAdmin = benutzer.Rolle == Benutzerrolle.Administrator
                            && benutzer.Aktiv
                            && (rolle != Benutzerrolle.Administrator || !aktiv)
                            && !await db.Benutzer.AnyAsync(b => b.Id != id && b.Aktiv && b.Rolle == Benutzerrolle.Administrator, ct);
        if (letzterAdmin)
            throw new InvalidOperationException("Es muss mindestens ein aktiver Administrator bestehen bleiben.");

        benutzer.Anzeigename = anzeigename.Trim();
        // A blank email is stored as null; other values are stored trimmed.
        benutzer.Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        benutzer.Rolle = rolle;
        benutzer.Aktiv = aktiv;
        await db.SaveChangesAsync(ct);
        // The action is Deaktiviert whenever aktiv is false, even if the user was already
        // inactive.
        await _protokoll.SchreibeAsync("Benutzer", id, aktiv ? Protokollaktion.Geaendert : Protokollaktion.Deaktiviert, $"{benutzer.Anmeldename} ({rolle})", ct);
    }

    public async Task PasswortSetzenAsync(int id, string neuesPasswort, CancellationToken ct = default)
    {
        // Jeder darf für sich selbst ein neues Passwort setzen (z.B. Erstanmeldung, vergessen).
        if (id != Benutzer.Id)
            Pruefe(Recht.Verwaltung);
        // Only the length is checked, counted in UTF-16 characters, and before any database
        // access.
        if (neuesPasswort.Length < 8)
            throw new EingabeFehlerException(new[] { "Das Passwort muss mindestens 8 Zeichen lang sein." });

        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Benutzer benutzer = await db.Benutzer.SingleAsync(b => b.Id == id, ct);
        // Only the hash from PasswortHasher is stored; the plain password is not kept.
        benutzer.PasswortHash = PasswortHasher.Hash(neuesPasswort);
        benutzer.PasswortAendern = id != Benutzer.Id; // setzt der Admin das Passwort, muss der Nutzer es beim nächsten Anmelden ändern
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Benutzer", id, Protokollaktion.Geaendert, "Passwort geändert", ct);
    }

    public async Task<string> WiederherstellungsschluesselNeuAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Verwaltung);
        // The key is created by Kontozugang and returned to the caller, while the log entry
        // records only that a key was created, not the key itself.
        string schluessel = await Kontozugang.SchluesselErzeugenAsync(_factory, ct);
        await _protokoll.SchreibeAsync("Benutzer", Benutzer.Id, Protokollaktion.Geaendert, "Neuer Wiederherstellungsschlüssel erzeugt", ct);
        return schluessel;
    }
}
