/*
 * Reads and writes the mail settings, which are stored as key/value rows whose keys start with
 * "Mail.". It rebuilds the account and the own-copy setting from those rows, filling gaps with
 * fallbacks, and saves templates and sends test mails. For sending, VersendenAsync or
 * VersandUebergebenAsync writes a handover row to Versandprotokolle. VersandBestaetigenAsync later
 * accepts that row exactly once, adds a linked confirmation row and may move the document from
 * Festgeschrieben to Versendet. The file also builds the index.xml table descriptions and the
 * readme text for the tax-audit data export.
 */
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using ERechnung.Export;
using ERechnung.Export.XRechnung;
using ERechnung.Core;
using ERechnung.Core.Dienste;
using ERechnung.Core.Kalkulation;
using ERechnung.Core.Model;
using ERechnung.Core.Normen;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Data;
using ERechnung.Data.Suche;
using ERechnung.Pdf;
using ERechnung.Mail;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Datenzugriff gegen die lokale SQLite-Datenbank der Einzelplatzinstallation.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>Die Tabellenbeschreibung einer CSV-Datei für die index.xml (Beschreibungsstandard).</summary>
    private static XElement Tabellenbeschreibung<T>(string datei, string name, string beschreibung, DateOnly von, DateOnly bis, Spalte<T>[] spalten)
    {
        // The first column becomes the variable primary key and all later columns become ordinary
        // columns, so spalten must hold at least one entry; an empty array makes this index throw.
        var schluessel = spalten[0];
        // Both validity dates use the invariant culture so the text always matches the declared
        // DD.MM.YYYY format. Range From 2 declares that records start on the second line. Every
        // column with a Verweis, the key column included, also gets a ForeignKey element naming
        // the referenced table.
        return new XElement("Table",
            new XElement("URL", datei),
            new XElement("Name", name),
            new XElement("Description", beschreibung),
            new XElement("Validity",
                new XElement("Range",
                    new XElement("From", von.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)),
                    new XElement("To", bis.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))),
                new XElement("Format", "DD.MM.YYYY")),
            new XElement("UTF8"),
            new XElement("DecimalSymbol", ","),
            new XElement("DigitGroupingSymbol", "."),
            new XElement("Range", new XElement("From", 2)),
            new XElement("VariableLength",
                new XElement("ColumnDelimiter", ";"),
                new XElement("RecordDelimiter", "\r\n"),
                new XElement("TextEncapsulator", "\""),
                new XElement("VariablePrimaryKey", new XElement("Name", schluessel.Name), Typangabe(schluessel.Typ)),
                spalten.Skip(1).Select(s => new XElement("VariableColumn", new XElement("Name", s.Name), Typangabe(s.Typ))),
                spalten.Where(s => s.Verweis != null).Select(s => new XElement("ForeignKey", new XElement("Name", s.Name), new XElement("References", s.Verweis)))));
    }

    /// <summary>Der Liesmich-Text der Datenträgerüberlassung.</summary>
    private static string Liesmich(string firma, DateOnly von, DateOnly bis, int belege, bool mitArchiv) =>
        $"Datenträgerüberlassung nach § 147 Abs. 6 AO (GoBD Z3) – {firma}\r\n" +
        $"Zeitraum: {von:dd.MM.yyyy} bis {bis:dd.MM.yyyy}, {belege} festgeschriebene Belege\r\n" +
        "Erstellt mit REE-Kontor.\r\n" +
        "\r\n" +
        "index.xml       Beschreibung der Tabellen nach dem Beschreibungsstandard (gdpdu-01-09-2004.dtd)\r\n" +
        "belege.csv      Belegköpfe mit Summen, Status, Festschreibung und SHA-256-Prüfsumme der Originale\r\n" +
        "positionen.csv  Positionen (Fremdschlüssel BelegId)\r\n" +
        "zahlungen.csv   Zahlungen, Einbehalte, Ausbuchungen, Stornobuchungen\r\n" +
        "versand.csv     E-Mail-Versandprotokoll\r\n" +
        "kunden.csv      Kunden der Belege\r\n" +
        "protokoll.csv   Änderungsprotokoll im Zeitraum\r\n" +
        (mitArchiv
            ? "Archiv/         archivierte Originale (PDF/A-3 mit eingebetteter E-Rechnung bzw. XRechnung-XML), unverändert"
            : "Archivoriginale: auf Anforderung separat (Option „mit Archiv“)") + "\r\n" +
        "\r\n" +
        "Zeichensatz UTF-8, Trennzeichen Semikolon, Dezimalkomma, Datum TT.MM.JJJJ.\r\n" +
        "Die SHA-256-Prüfsumme in belege.csv bezieht sich auf PDF und XML eines Belegs (siehe Verfahrensdokumentation).";

    // ------------------------------------------------------------------------
    // Mail: Versand – Einstellungen
    // ------------------------------------------------------------------------

    /// <summary>Alle Einstellungen mit dem Präfix <c>Mail.</c>.</summary>
    private async Task<Dictionary<string, string>> MailwerteAsync(ERechnungDbContext db, CancellationToken ct) =>
        await db.Einstellungen.AsNoTracking().Where(e => e.Schluessel.StartsWith("Mail.")).ToDictionaryAsync(e => e.Schluessel, e => e.Wert ?? "", ct);

    /// <summary>Die eigene Kopie aus den Mail-Einstellungen; ohne gespeicherte Art gilt eine vorhandene Adresse als BCC.</summary>
    private static Eigenkopie EigenkopieAus(Dictionary<string, string> w)
    {
        // A missing or whitespace-only Mail.BccKopie counts as no address; otherwise the address
        // is kept trimmed.
        var adresse = w.TryGetValue("Mail.BccKopie", out var bcc) && bcc.Trim().Length > 0 ? bcc.Trim() : null;
        var art = w.TryGetValue("Mail.KopieArt", out var text) && Enum.TryParse<Eigenkopieart>(text, out var gelesen)
            ? gelesen
            : adresse is null ? Eigenkopieart.Aus : Eigenkopieart.Bcc;
        return new Eigenkopie(art, adresse);
    }

    /// <summary>Das Mail-Konto aus den Mail-Einstellungen.</summary>
    private static MailKonto KontoAus(Dictionary<string, string> w, bool mitPasswort)
    {
        // Wert turns missing and empty values alike into null, so an unset server ends up as an
        // empty string here.
        var server = Wert("Mail.Server") ?? "";
        var kopie = EigenkopieAus(w);
        // Without a parsable Mail.Weg the route is derived: Direkt as soon as a server, a
        // Microsoft account or a Google account is stored, otherwise Mailprogramm. The ports
        // default to 587 and 993. The password is decrypted only when mitPasswort is set. BccKopie
        // is filled only for an active own copy of kind Bcc. Only the exact value "1" enables
        // ImapAblegen.
        return new MailKonto
        {
            Weg = Enum.TryParse<Versandweg>(Wert("Mail.Weg"), out var weg)
                ? weg
                : server.Length > 0 || Wert("Mail.MicrosoftKonto") is not null || Wert("Mail.GoogleKonto") is not null ? Versandweg.Direkt : Versandweg.Mailprogramm,
            AbsenderName = Wert("Mail.AbsenderName") ?? "",
            AbsenderAdresse = Wert("Mail.AbsenderAdresse") ?? "",
            Antwortadresse = Wert("Mail.Antwortadresse"),
            Server = server,
            Port = int.TryParse(Wert("Mail.Port"), out var port) ? port : 587,
            Verschluesselung = Enum.TryParse<Verschluesselung>(Wert("Mail.Verschluesselung"), out var verschluesselung) ? verschluesselung : default,
            Benutzer = Wert("Mail.Benutzer"),
            Passwort = mitPasswort ? Geheimnis.Entschluesseln(Wert("Mail.Passwort")) : null,
            BccKopie = kopie.Aktiv && kopie.Art == Eigenkopieart.Bcc ? kopie.Adresse : null,
            ImapAblegen = Wert("Mail.ImapAblegen") == "1",
            ImapServer = Wert("Mail.ImapServer"),
            ImapPort = int.TryParse(Wert("Mail.ImapPort"), out var imapPort) ? imapPort : 993,
            Art = Enum.TryParse<Versandart>(Wert("Mail.Art"), out var art) ? art : default,
            MicrosoftClientId = Wert("Mail.MicrosoftClientId") ?? OhneLeere(""),
            MicrosoftKonto = Wert("Mail.MicrosoftKonto"),
            GoogleClientId = Wert("Mail.GoogleClientId") ?? OhneLeere(""),
            GoogleClientSecret = Wert("Mail.GoogleClientSecret") ?? OhneLeere(""),
            GoogleKonto = Wert("Mail.GoogleKonto"),
        };

        // Treats an empty stored value like a missing key, so every ?? default below also applies
        // to empty rows.
        string? Wert(string schluessel) => w.TryGetValue(schluessel, out var wert) && wert.Length > 0 ? wert : null;

        // Maps the empty string to null, so a client id fallback written as OhneLeere("") yields
        // null.
        static string? OhneLeere(string text) => string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>Die Mail-Versandeinstellungen.</summary>
    public async Task<MailEinstellungen> MailEinstellungenAsync(CancellationToken ct = default)
    {
        // This read is gated by the Einstellungen right, like saving.
        Pruefe(Recht.Einstellungen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var w = await MailwerteAsync(db, ct);
        // The password is never decrypted here; callers learn only whether one is stored, through
        // the flag on the next line.
        var konto = KontoAus(w, mitPasswort: false);
        // The flag is true only when a non-empty Mail.Passwort row exists.
        return new MailEinstellungen(konto, w.TryGetValue("Mail.Passwort", out var passwort) && passwort.Length > 0);
    }

    /// <summary>Die Mail-Versandeinstellungen speichern. <paramref name="neuesPasswort"/>: <see langword="null"/> lässt das gespeicherte unverändert, ein leerer Text löscht es.</summary>
    public async Task MailEinstellungenSpeichernAsync(MailKonto konto, string? neuesPasswort, CancellationToken ct = default)
    {
        Pruefe(Recht.Einstellungen);
        // Any validation message aborts the save before a single key is written.
        var fehler = konto.Pruefe();
        if (fehler.Count > 0)
        {
            throw new EingabeFehlerException(fehler);
        }

        // Text values are trimmed. Empty Microsoft or Google client ids become null so that
        // reading them back falls to null as well.
        var werte = new Dictionary<string, string?>
        {
            ["Mail.AbsenderName"] = konto.AbsenderName,
            ["Mail.AbsenderAdresse"] = konto.AbsenderAdresse.Trim(),
            ["Mail.Antwortadresse"] = konto.Antwortadresse?.Trim(),
            ["Mail.Server"] = konto.Server.Trim(),
            ["Mail.Port"] = konto.Port.ToString(CultureInfo.InvariantCulture),
            ["Mail.Verschluesselung"] = konto.Verschluesselung.ToString(),
            ["Mail.Benutzer"] = konto.Benutzer?.Trim(),
            ["Mail.ImapAblegen"] = konto.ImapAblegen ? "1" : "0",
            ["Mail.ImapServer"] = konto.ImapServer?.Trim(),
            ["Mail.ImapPort"] = konto.ImapPort.ToString(CultureInfo.InvariantCulture),
            ["Mail.Art"] = konto.Art.ToString(),
            ["Mail.MicrosoftClientId"] = konto.MicrosoftClientId == "" ? null : konto.MicrosoftClientId?.Trim(),
            ["Mail.MicrosoftKonto"] = konto.MicrosoftKonto?.Trim(),
            ["Mail.GoogleClientId"] = konto.GoogleClientId?.Trim() == "" ? null : konto.GoogleClientId?.Trim(),
            ["Mail.GoogleClientSecret"] = konto.GoogleClientSecret?.Trim() == "" ? null : konto.GoogleClientSecret?.Trim(),
            ["Mail.GoogleKonto"] = konto.GoogleKonto?.Trim(),
            ["Mail.Weg"] = konto.Weg.ToString(),
        };
        // Mail.BccKopie and Mail.KopieArt are written only for a non-blank copy address. A blank
        // one leaves both stored values as they were.
        if (!string.IsNullOrWhiteSpace(konto.BccKopie))
        {
            werte["Mail.BccKopie"] = konto.BccKopie.Trim();
            werte["Mail.KopieArt"] = "Bcc";
        }

        // Password handling has three states: null keeps the stored secret, an empty string passes
        // null, and any other text is stored encrypted.
        if (neuesPasswort is not null)
        {
            werte["Mail.Passwort"] = neuesPasswort.Length == 0 ? null : Geheimnis.Verschluesseln(neuesPasswort);
        }

        foreach (var (schluessel, wert) in werte)
        {
            // Keys are written one call at a time in insertion order. Blank or whitespace values
            // are passed as null rather than as text.
            await EinstellungInternAsync(schluessel, string.IsNullOrWhiteSpace(wert) ? null : wert, ct);
        }

        // A single audit entry covers the whole save and carries no values, so the password never
        // reaches the log.
        await _protokoll.SchreibeAsync("Einstellungen", null, Protokollaktion.Geaendert, "E-Mail-Konto", ct);
    }

    /// <summary>Der Mail-Versandweg (Versandeinstellungen).</summary>
    public async Task MailwegSpeichernAsync(Versandweg weg, CancellationToken ct = default)
    {
        Pruefe(Recht.Einstellungen);
        // Writes only Mail.Weg. Because KontoAus prefers a parsable stored Weg, this overrides the
        // server-based fallback.
        await EinstellungInternAsync("Mail.Weg", weg.ToString(), ct);
        await _protokoll.SchreibeAsync("Einstellungen", null, Protokollaktion.Geaendert,
            weg == Versandweg.Mailprogramm ? "E-Mail-Versand über das E-Mail-Programm" : "E-Mail-Versand direkt aus REE-Kontor", ct);
    }

    /// <summary>Die eigene Kopie der ausgehenden E-Mails.</summary>
    public async Task<Eigenkopie> EigenkopieAsync(CancellationToken ct = default)
    {
        // Reading the own copy needs only the Lesen right, while saving it needs Einstellungen.
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        return EigenkopieAus(await MailwerteAsync(db, ct));
    }

    /// <summary>Die eigene Kopie der ausgehenden E-Mails speichern.</summary>
    public async Task EigenkopieSpeichernAsync(Eigenkopie kopie, CancellationToken ct = default)
    {
        Pruefe(Recht.Einstellungen);
        var adresse = kopie.Adresse?.Trim();
        // An address is required and must be valid for every kind except Aus. With Aus, even an
        // invalid non-empty address is accepted and stored.
        if (kopie.Art != Eigenkopieart.Aus && (string.IsNullOrEmpty(adresse) || !Adressen.IstGueltig(adresse)))
        {
            throw new EingabeFehlerException([$"Bitte eine gültige E-Mail-Adresse für die eigene Kopie angeben{(string.IsNullOrEmpty(adresse) ? "" : $" („{adresse}“ ist ungültig)")}."]);
        }

        // Storing the kind explicitly means EigenkopieAus no longer derives it from the presence
        // of an address.
        await EinstellungInternAsync("Mail.KopieArt", kopie.Art.ToString(), ct);
        await EinstellungInternAsync("Mail.BccKopie", string.IsNullOrEmpty(adresse) ? null : adresse, ct);
        await _protokoll.SchreibeAsync("Einstellungen", null, Protokollaktion.Geaendert,
            kopie.Art == Eigenkopieart.Aus ? "Eigene Kopie der E-Mails: aus" : $"Eigene Kopie der E-Mails: {kopie.Art.ToString().ToUpperInvariant()} an {adresse}", ct);
    }

    /// <summary>
    /// Reads the route through KontoAus so that it follows the same fallback as the settings
    /// dialog.
    /// </summary>
    private async Task<Versandweg> VersandwegAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var w = await MailwerteAsync(db, ct);
        return KontoAus(w, mitPasswort: false).Weg;
    }

    /// <summary>Die Vorlage für die Belegart: die hinterlegte, sonst der Rahmentext.</summary>
    public async Task<Mailvorlage> MailvorlageAsync(Belegart art, CancellationToken ct = default)
    {
        // Subject and body fall back to the built-in standard for the document kind independently
        // of each other whenever the stored setting comes back null.
        var std = Standardvorlagen.Fuer(art);
        var betreff = await EinstellungAsync(MailSchluessel.VorlageBetreff(art), ct);
        var text = await EinstellungAsync(MailSchluessel.VorlageText(art), ct);
        return new Mailvorlage(betreff ?? std.Betreff, text ?? std.Text);
    }

    /// <summary>Die Vorlage für die Belegart speichern. Der Standardrahmen wird gelöscht (Einstellungen auf Standard setzen).</summary>
    public async Task MailvorlageSpeichernAsync(Belegart art, Mailvorlage vorlage, CancellationToken ct = default)
    {
        Pruefe(Recht.Einstellungen);
        // Placeholders unknown in subject or body are merged and deduplicated, so each unknown
        // name is reported only once.
        var unbekannt = Platzhalter.Unbekannte(vorlage.Betreff).Concat(Platzhalter.Unbekannte(vorlage.Text)).Distinct().ToList();
        if (unbekannt.Count > 0)
        {
            // The tripled braces produce literal braces around the name, for example "Unbekannter
            // Platzhalter {Foo}."
            throw new EingabeFehlerException(unbekannt.Select(u => $"Unbekannter Platzhalter {{{u}}}.").ToList());
        }

        var std = Standardvorlagen.Fuer(art);
        // A subject or body identical to the standard is passed as null instead of a copy, so
        // MailvorlageAsync serves the current standard for it.
        await EinstellungSetzenAsync(MailSchluessel.VorlageBetreff(art), vorlage.Betreff == std.Betreff ? null : vorlage.Betreff, ct);
        await EinstellungSetzenAsync(MailSchluessel.VorlageText(art), vorlage.Text == std.Text ? null : vorlage.Text, ct);
    }

    /// <summary>Eine Testmail mit den hinterlegten Zugangsdaten senden.</summary>
    public async Task TestmailAsync(string an, CancellationToken ct = default)
    {
        Pruefe(Recht.Versenden);
        // The address is checked before any database access, so an invalid address never loads the
        // account.
        if (!Adressen.IstGueltig(an))
        {
            throw new EingabeFehlerException([$"„{an}“ ist keine gültige E-Mail-Adresse."]);
        }

        await using var db = await _factory.CreateDbContextAsync(ct);
        var w = await MailwerteAsync(db, ct);
        // Only the test mail and real sending need the decrypted password.
        var konto = KontoAus(w, mitPasswort: true);
        var betreff = "REE-Kontor – Testmail";
        // The body names the route actually used: the signed-in Microsoft or Google account, or
        // server, port, encryption and sender for plain SMTP.
        var text = $"Diese Testmail wurde am {DateTime.Now:dd.MM.yyyy} um {DateTime.Now:HH:mm} Uhr von REE-Kontor gesendet.\n\n" +
            (konto.Art == Versandart.Microsoft
                ? $"Versand über Microsoft (angemeldet: {konto.MicrosoftKonto})"
                : konto.Art == Versandart.Google
                    ? $"Versand über Gmail (angemeldet: {konto.GoogleKonto})"
                : $"Server: {konto.Server}:{konto.Port} ({konto.Verschluesselung})\nAbsender: {konto.AbsenderName} <{konto.AbsenderAdresse}>");
        // The given address is the only recipient, and the other lists and the attachments are
        // empty.
        var nachricht = new Nachricht([an], [], [], betreff, text, []);
        await MailVersand.SendenAsync(konto, nachricht, ct: ct);
    }

    // ------------------------------------------------------------------------
    // Festschreiben und Versand – lokale Abbildung der Portalregeln
    // ------------------------------------------------------------------------

    private static string Belegdateiname(Beleg b) => Festschreibung.Dateiname(b.Nummer ?? "Entwurf");

    /// <summary>Zugangsdaten, Absender und Vorschlag für den Versand.</summary>
    public async Task<Versandentwurf> VersandVorbereitenAsync(int belegId, CancellationToken ct = default)
    {
        // Preparing a draft needs only the Lesen right; the account is read without the password.
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var w = await MailwerteAsync(db, ct);
        var konto = KontoAus(w, mitPasswort: false);
        var beleg = await BelegLadenAsync(db, belegId, ct);
        var kunde = await KundeZuBelegAsync(db, beleg, ct);
        // The cast to string? lets the ?? chain pick the first of Microsoft account, Google
        // account and sender address.
        var farbe = (string?)konto.MicrosoftKonto ?? konto.GoogleKonto ?? konto.AbsenderAdresse;
        var vorlage = await MailvorlageAsync(beleg.Art, ct);
        // Placeholder values come from the document, the sender name, the customer number and the
        // header line of the print layout.
        var platzhalter = Platzhalter.Belegwerte(beleg.Art, beleg.Nummer, beleg.RechnungsdatumOderKalenderdatum, konto.AbsenderName, beleg.Kunde.Kundennummer,
            DruckLayoutLaden().Kopfzeile, "Ihr zuständiger Ansprechpartner bei REE-Kontor");
        var mindestbetrag = MahngebuehrGiltig(w);
        // The newest protocol row of any kind for this document, whether handover or confirmation,
        // fills the last-sent time and recipient of the draft.
        var bislang = await db.Versandprotokolle.AsNoTracking().Where(x => x.BelegId == belegId)
            .OrderByDescending(x => x.Zeitpunkt).Select(x => new { x.Zeitpunkt, x.An }).FirstOrDefaultAsync(ct);
        // The second line says the send will be recorded when the document already has a number,
        // and otherwise asks to finalize first. Both customer addresses are offered as recipients
        // and may be null or equal.
        return new Versandentwurf(konto.Weg,
            konto.Art == Versandart.Microsoft ? $"Versand kommt über das Microsoft-358-Konto {konto.MicrosoftKonto} an (EWS)"
            : konto.Art == Versandart.Google ? $"Versand kommt über das Gmail-Konto {konto.GoogleKonto} an"
            : $"Versand kommt über {konto.AbsenderName} <{konto.AbsenderAdresse}> ({konto.Server})",
            beleg.Nummer is null ? "Festschreiben und Kopie versenden" : "Versand wird protokolliert", farbe, beleg, kunde.Ansprechpartner,
            [kunde.RechnungsEmail, kunde.Email],
            platzhalter.Ersetze(vorlage.Betreff), platzhalter.Ersetze(vorlage.Text),
            bislang?.Zeitpunkt, bislang?.An, mindestbetrag, [],
            await BelegPdfAsync(belegId, ct));
    }

    /// <summary>Die zuletzt nach dem Katalog versendeten Belege, als angehängte PDFs im Versand habend.</summary>
    private static async Task<List<Beleg>> GemahnteRechnungenAsync(ERechnungDbContext db, Beleg mahnung, CancellationToken ct)
    {
        // Without a Katalog there is nothing to look up.
        if (mahnung.Katalog is null)
        {
            return [];
        }

        // Takes the newest row that went through the mail program, is the confirmation of a
        // handover, is marked successful, and whose attachment list contains "Ausbuchung" and ends
        // in ".pdf" regardless of case.
        var zuletzt = await db.Versandprotokolle.AsNoTracking()
            .Where(v => v.UeberMailprogramm && v.UebergabeId != null && v.Erfolgreich)
            .OrderByDescending(v => v.Zeitpunkt)
            .Select(v => new { v.BelegId, v.Anhaenge })
            .FirstOrDefaultAsync(v => v.Anhaenge != null && v.Anhaenge.Contains("Ausbuchung") && v.Anhaenge.ToLower().EndsWith(".pdf"), ct);
        if (zuletzt is null)
        {
            return [];
        }

        // dieselben Belege wie beim letzten Katalogversand: über die Anhangs-PDFs des Protokolls
        var rechnungen = new List<Beleg>();
        // Splits on ", " because attachment names are joined with that separator when they are
        // recorded. Here the prefix and the ".pdf" ending are matched case-sensitively.
        foreach (var dateiname in (zuletzt.Anhaenge ?? "").Split(", ", StringSplitOptions.RemoveEmptyEntries)
                     .Where(d => d.StartsWith(nameof(Belegart.Ausbuchung)) && d.EndsWith(".pdf")))
        {
            // Drops ".pdf" and takes the second space-separated token as the number. For example,
            // "Ausbuchung A-17.pdf" becomes ["Ausbuchung", "A-17"] and so the number "A-17". Names
            // with no space are skipped.
            var teile = dateiname[..^4].Split(' ');
            if (teile.Length < 2)
            {
                continue;
            }

            var nummer = teile[1];
            // Only Ausbuchung documents are matched. A number with no matching document is skipped
            // silently, and the result keeps the order of the attachment list.
            var beleg = await db.Belege.AsNoTracking().Include(x => x.Kunde).FirstOrDefaultAsync(x => x.Art == Belegart.Ausbuchung && x.Nummer == nummer, ct);
            if (beleg is not null)
            {
                rechnungen.Add(beleg);
            }
        }

        return rechnungen;
    }

    /// <summary>Die Größe der Archivdatei, relativ zur Archivwurzel (0, wenn nicht auflösbar).</summary>
    private static long Groesse(string wurzel, string? relativ) => relativ is not null && File.Exists(Path.Combine(wurzel, relativ)) ? new FileInfo(Path.Combine(wurzel, relativ)).Length : 0;

    /// <summary>Die Archiv-Wurzel: Einstellung <c>Archiv.Ordner</c> oder der Standardordner neben der Datenbank.</summary>
    private static async Task<string> ArchivwurzelAsync(ERechnungDbContext db, CancellationToken ct)
    {
        // Reads the Archiv.Ordner setting directly, without tracking.
        var ordner = (await db.Einstellungen.AsNoTracking().SingleOrDefaultAsync(e => e.Schluessel == "Archiv.Ordner", ct))?.Wert;
        // A blank setting falls back to an "Archiv" folder beside the database file. When the file
        // has no parent directory, "." is used.
        return string.IsNullOrWhiteSpace(ordner) ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db.Database.GetDbConnection().DataSource)) ?? ".", "Archiv") : ordner;
    }

    /// <summary>Eine Mahnung festschreiben und versenden: DSN, Protokoll, Archiv samt Vorgangsmappe, PDF-Eigenkopie.</summary>
    public async Task<Versandergebnis> VersendenAsync(int belegId, Versandauftrag auftrag, CancellationToken ct = default)
    {
        // The tuple carries the checked document, the account, the recipient lists and the raw
        // PDF. The fee flag is passed on so the check can take it into account.
        var (beleg, konto, recipients, cc, bcc, rohPdf) = await VersandauftragPruefenAsync(belegId, auftrag, auftrag.MahngebuehrGefordert, ct);
        // This one timestamp, taken from the injected clock, is what the protocol row records.
        var punkt = _zeit.GetLocalNow().DateTime;

        // Mindestbetrag nach § 288 Abs. 5 BGB: erst mit einer wirksam zugegangenen zweiten Mahnung
        if (auftrag.MahngebuehrGefordert)
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            var kunde = await db.Kunden.AsNoTracking().SingleAsync(k => k.Id == beleg.KundeId, ct);
            // A second reminder counts as received when another reminder of the same customer has
            // a number ending in M2, has at least one successful protocol row, and has no
            // Ausbuchung with Tage set. SQLite LIKE ignores ASCII case by default.
            var zweiteMahnungZugegangen = await db.Belege.AsNoTracking().AnyAsync(m => m.KundeId == beleg.KundeId && m.Art == Belegart.Mahnung
                && m.Id != belegId && m.Nummer != null && EF.Functions.Like(m.Nummer, "%M2")
                && db.Versandprotokolle.Any(v => v.BelegId == m.Id && v.Erfolgreich) && !db.Ausbuchungen.Any(a => a.MahnungId == m.Id && a.Tage != null), ct);
            // IstPflicht decides from the customer's Mahnbuch, the reminder level and the flag
            // above, and may supply an explanatory hinweis.
            var pflicht = MahnungenBerechnung.IstPflicht(kunde.Mahnbuch, beleg.Mahnstufe, zweiteMahnungZugegangen, out var hinweis);
            // The threshold is a setting defaulting to 5. With that default, a reminder Betrag of
            // 4.50 is refused.
            var notfrei = await EinstellungInternAsync<decimal>("Mail.MahngebuehrMindestbetrag", 5, ct);
            // This check runs before any of the writes below, so a refusal records nothing here.
            // With a hinweis, its legal citation suffix is removed before it goes into the
            // message.
            if (!pflicht || beleg.Betrag < notfrei)
            {
                throw new InvalidOperationException($"Der Mindestbetrag zur Durchsetzung der Mahngebühr ist nicht erreicht." +
                    (hinweis is null ? $" (Notverzicht ab {notfrei:N2} €; die Gebühr ist einzutreiben.)" : $" {hinweis.Replace(" (§ 288 Abs. 5 Satz 3 BGB).", "")}."));
            }
        }

        // fällige Ausbuchungen des angehängten Katalogversands erfüllen
        foreach (var ausbi in auftrag.PdfAnhaengeDiesesVersands)
        {
            // Each Ausbuchung is fulfilled in its own context with its own FestgeschriebenAm.
            await using var db = await _factory.CreateDbContextAsync(ct);
            await AusbuchungErfuellenAsync(db, ausbi.Id, ausbi.FestgeschriebenAm, ct);
        }

        // angehängte Rechnungen (solange noch nicht ausgebucht): als Kopie im Archiv ablegen, vor dem Versand
        var anhaenge = new List<string>();
        if (!string.IsNullOrWhiteSpace(auftrag.AnhaengeBelegIdsKsv))
        {
            await using var db0 = await _factory.CreateDbContextAsync(ct);
            // Ids are parsed lazily one by one, so a non-numeric entry throws only after the
            // earlier ids have been archived. An id with no document makes FirstAsync throw.
            foreach (var id in auftrag.AnhaengeBelegIdsKsv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse))
            {
                var bezogen = await db0.Belege.AsNoTracking().Include(x => x.Kunde).FirstAsync(x => x.Id == id, ct);
                // Unnumbered drafts are neither attached nor archived.
                if (bezogen.Nummer is null)
                {
                    continue;
                }

                // These file names, joined with ", ", are what GemahnteRechnungenAsync later
                // parses back into document numbers.
                anhaenge.Add($"{Belegdateiname(bezogen)}.pdf");
                using var docs = await AuswertungExportGenerator.KsvAnhangAsync(db0, bezogen);
                // The PDF passes through PdfAParken.Beginnen, and the XML gets an archive stamp
                // with the current time and the local signing.
                docs.PdfRohbytes = PdfAParken.Beginnen(docs.PdfRohbytes);
                docs.XmlRohbytes = Archivstempel.Einbetten(docs.XmlRohbytes, DateTimeOffset.Now, LokaleSignierung());
                await _protokoll.SchreibeAsync("Beleg", id, Protokollaktion.Exportiert, $"durch {Benutzer.Vollname}; Grundlage {docs.ArchivHerkunft}", ct);
                // Archiving happens before the handover, so the copy exists even if the mail is
                // never sent.
                await ArchivierenAsync(db0, bezogen, docs.PdfRohbytes, docs.XmlRohbytes, AuswertungExportGenerator.Dateiname(bezogen, AuswertungExportGenerator.Format.Pdf), ct);
            }
        }

        // Übergabe an das Mailprogramm des Betriebssystems statt direkter SMTP-/Graph-Versendung
        if (konto.Weg == Versandweg.Mailprogramm)
        {
            // A handover row carries UeberMailprogramm, no UebergabeId, Erfolgreich at its default
            // and the Uebergeben marker. This is exactly the shape VersandBestaetigenAsync
            // requires.
            var protokoll = new Versandprotokoll
            {
                BelegId = belegId, Zeitpunkt = punkt, Benutzer = Benutzer.Anmeldename,
                An = string.Join(", ", recipients), Cc = cc.Count > 0 ? string.Join(", ", cc) : null, Bcc = bcc.Count > 0 ? string.Join(", ", bcc) : null,
                Betreff = auftrag.Betreff.Trim(), Anhaenge = string.Join(", ", anhaenge),
                UeberMailprogramm = true, Fehlermeldung = Uebergeben,
            };
            // The row is saved before it is used, so that EF has filled protokoll.Id, which is
            // returned as Uebergabe below.
            await using (var db = await _factory.CreateDbContextAsync(ct))
            {
                db.Versandprotokolle.Add(protokoll);
                await db.SaveChangesAsync(ct);
            }

            await _protokoll.SchreibeAsync("Beleg", beleg.Id, Protokollaktion.Gesendet,
                $"an das E-Mail-Programm übergeben{(recipients.Count > 0 ? $" (an {protokoll.An})" : "")}" + (anhaenge.Count == 0 ? "" : $"; Anhang {protokoll.Anhaenge}"), ct);
            // The own PDF copy is archived from the raw PDF returned by the check. The status is
            // not changed here; that happens only on confirmation.
            return new Versandergebnis(konto.Weg, [], [], [], recipients, cc, bcc, NachgehendeDokumente(recipients, anhaenge),
                $"Der Versand wurde an das E-Mail-Programm {Mailprogramm.Ermittlung?.Anwendung ?? ""} übergeben. Die Nachricht liegt im Entwurfsordner.",
                BriefdokumentId: null, Einschreiben: false, KeinEinschreibenAntwort: false, PortalLink: null, AnhaengeErzeugt: anhaenge,
                KopieAbgelegt: false, PdfEigenkopie: await ArchivierenAsync(beleg.Id, Belegdateiname(beleg), rohPdf!),
                AnsprechpartnerhinweisAdressat: true, Protokoll: protokoll, Uebergabe: protokoll.Id,
                WeiterButtonTitel: null, WeiterBesonderheit: $"{Uebergeben} Die Nachricht liegt im Entwurfsordner des Mailkontos; dort von Hand versenden.");
        }

        // Only the Mailprogramm route returns; every other Weg ends in this exception.
        throw new InvalidOperationException("Der direkte Versand ist nicht verfügbar.");
    }

    /// <summary>Übergibt den Versand an das E-Mail-Programm und vermerkt die Übergabe im Versandprotokoll.</summary>
    public async Task<Uebergabe> VersandUebergebenAsync(int belegId, Versandauftrag auftrag, CancellationToken ct = default)
    {
        // The fee check is skipped (false). The attachments returned here are objects whose
        // Dateiname is recorded.
        var (beleg, _, an, cc, bcc, anhaenge) = await VersandauftragPruefenAsync(belegId, auftrag, false, ct);
        // Builds the same handover shape as VersendenAsync, so the row can be confirmed later.
        var protokoll = new Versandprotokoll
        {
            BelegId = belegId, Zeitpunkt = _zeit.GetLocalNow().DateTime, Benutzer = Benutzer.Anmeldename,
            An = string.Join(", ", an), Cc = cc.Count > 0 ? string.Join(", ", cc) : null, Bcc = bcc.Count > 0 ? string.Join(", ", bcc) : null,
            Betreff = auftrag.Betreff.Trim(), Anhaenge = string.Join(", ", anhaenge.Select(a => a.Dateiname)),
            UeberMailprogramm = true, Fehlermeldung = Uebergeben,
        };
        // Saving in its own context assigns the Id the caller needs for the later confirmation.
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            db.Versandprotokolle.Add(protokoll);
            await db.SaveChangesAsync(ct);
        }

        await _protokoll.SchreibeAsync("Beleg", beleg.Id, Protokollaktion.Gesendet,
            $"an das E-Mail-Programm übergeben{(an.Count > 0 ? $" (an {protokoll.An})" : "")}", ct);
        // The caller receives the saved row and the attachments to hand to the mail program.
        return new Uebergabe(protokoll, anhaenge);
    }

    /// <summary>Bestätigt eine Übergabe an das E-Mail-Programm: <paramref name="versendet"/> bedeutet, dass die Nachricht verschickt wurde; mit <c>false</c> wurde sie nicht versendet. Den Nachweis liefert das Versandprotokoll.</summary>
    public async Task<Versandprotokoll> VersandBestaetigenAsync(int protokollId, bool versendet, CancellationToken ct = default)
    {
        Pruefe(Recht.Versenden);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A missing id raises an error instead of returning null.
        var uebergabe = await db.Versandprotokolle.AsNoTracking().SingleOrDefaultAsync(x => x.Id == protokollId, ct)
            ?? throw new InvalidOperationException("Der Eintrag im Versandprotokoll wurde nicht gefunden.");
        // Only an unconfirmed handover qualifies: sent through the mail program, not a
        // confirmation itself, and not marked successful.
        if (!uebergabe.UeberMailprogramm || uebergabe.UebergabeId is not null || uebergabe.Erfolgreich)
        {
            throw new InvalidOperationException("Dieser Eintrag ist keine Übergabe an das E-Mail-Programm.");
        }

        // Each handover takes exactly one answer; a second call fails whether the first answer was
        // sent or not sent.
        if (await db.Versandprotokolle.AnyAsync(x => x.UebergabeId == protokollId, ct))
        {
            throw new InvalidOperationException("Dieser Versand wurde bereits bestätigt bzw. als nicht versendet vermerkt.");
        }

        // The original row is never modified. The answer is a new row that copies the address,
        // subject and attachment fields and points back through UebergabeId.
        var bestaetigung = new Versandprotokoll
        {
            BelegId = uebergabe.BelegId, Zeitpunkt = _zeit.GetLocalNow().DateTime, Benutzer = Benutzer.Anmeldename,
            An = uebergabe.An, Cc = uebergabe.Cc, Bcc = uebergabe.Bcc, Betreff = uebergabe.Betreff, Anhaenge = uebergabe.Anhaenge,
            UeberMailprogramm = true, UebergabeId = uebergabe.Id, Erfolgreich = versendet,
            Fehlermeldung = versendet ? UebergabeBestaetigt : UebergabeNichtVersendet,
        };
        db.Versandprotokolle.Add(bestaetigung);
        // Only a confirmed send changes the status, and only from Festgeschrieben to Versendet.
        // Any other status, and any not-sent answer, leaves the document unchanged.
        if (versendet)
        {
            var beleg = await db.Belege.SingleAsync(x => x.Id == uebergabe.BelegId, ct);
            if (beleg.Status == Belegstatus.Festgeschrieben)
            {
                beleg.Status = Belegstatus.Versendet;
            }
        }

        // One SaveChanges writes the confirmation row and the status change together.
        await db.SaveChangesAsync(ct);
        // The audit entry names the recipients only when the handover recorded any.
        await _protokoll.SchreibeAsync("Beleg", uebergabe.BelegId, Protokollaktion.Gesendet,
            versendet ? $"Versand über das E-Mail-Programm bestätigt{(uebergabe.An.Length > 0 ? $" (an {uebergabe.An})" : "")}" : "über das E-Mail-Programm nicht versendet", ct);
        return bestaetigung;
    }
}
