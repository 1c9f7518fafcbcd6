/*
 * Records payments and their reversals, recomputes the document status from them, and handles mail
 * settings, templates and the two ways of sending a document. ZahlungErfassenAsync and
 * ZahlungStornierenAsync save a booking first and then call StatusNeuAsync on the same context.
 * That method derives the status from the amount due, the sum from BezahltAsync and whether any
 * successful dispatch exists. Mail settings are stored as "Mail."-keyed settings. MailwerteAsync
 * reads them into a dictionary, KontoAus turns that into a MailKonto with defaults for missing or
 * unreadable values, and MailEinstellungenSpeichernAsync writes them back. VersendenAsync sends
 * directly while VersandUebergebenAsync hands over to the mail program, and both first run
 * VersandauftragPruefenAsync and build their entry with Protokolleintrag.
 */
using System.Globalization;

using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Mail;

using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Erfasst eine Zahlung zu einer festgeschriebenen Rechnung und setzt danach den
    /// Status der Rechnung nach.
    /// </summary>
    public async Task ZahlungErfassenAsync(int belegId, Zahlung zahlung, CancellationToken ct = default)
    {
        Pruefe(Recht.Buchhaltung);

        // A booking needs an amount or a discount. A plain Zahlung with amount 0 and a positive
        // discount passes, and these checks place no lower limit on the amount of a plain Zahlung.
        if (zahlung.Betrag == 0 && zahlung.Skonto == 0)
            throw new EingabeFehlerException(["Bitte einen Betrag angeben."]);
        if (zahlung.Skonto < 0)
            throw new EingabeFehlerException(["Der Skontoabzug darf nicht negativ sein."]);
        // Withholdings and write-offs must be positive, and a withholding also needs a due date.
        if (zahlung.Art != Zahlungsart.Zahlung && zahlung.Betrag <= 0)
            throw new EingabeFehlerException(["Einbehalt und Ausbuchung brauchen einen positiven Betrag."]);
        if (zahlung.Art == Zahlungsart.Einbehalt && zahlung.FaelligAm is null)
            throw new EingabeFehlerException(
                ["Bitte angeben, ab wann der einbehaltene Betrag fällig ist (z. B. Ende der Gewährleistung)."]);

        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Beleg b = await db.Belege.SingleAsync(x => x.Id == belegId, ct);
        // Only finalised invoice documents accept bookings.
        if (!(b.IstFestgeschrieben && b.IstRechnungsbeleg))
            throw new InvalidOperationException(
                "Zahlungen können nur für festgeschriebene Rechnungen erfasst werden.");
        // Einbehalt und Ausbuchung sind Mahnwesen-Handwerkszeug; die Vorschau einer
        // Musterdatenbank darf das immer
        if (zahlung.Art != Zahlungsart.Zahlung && !b.IstMuster)
            await ModulPruefenAsync("mahnwesen-op", ct);
        // This is checked after the module check, so for a cancelled invoice a missing module is
        // reported first.
        if (b.Status == Belegstatus.Storniert)
            throw new InvalidOperationException("Die Rechnung ist storniert.");

        decimal zahlbetrag = b.Zahlbetrag;
        var bezahlt = await BezahltAsync(db, new[] { belegId }, ct);
        // Open amount is amount due minus booked sum, with 0 for a document without bookings.
        // Example: due 100, paid 60, open 40. A write-off of 40.004 passes, and 40.01 fails
        // because it exceeds 40.005. Plain payments are not capped.
        decimal offen = zahlbetrag - bezahlt.GetValueOrDefault(belegId);
        // ein halber Cent Rundungsspielraum; mehr nicht
        if (zahlung.Art != Zahlungsart.Zahlung && zahlung.Betrag > offen + 0.005m)
            throw new EingabeFehlerException(
                [$"Der Betrag ist höher als der offene Betrag ({Euro(offen)})."]);

        // Only chosen fields are copied. The discount is kept only for Zahlung and the due date
        // only for Einbehalt, so other values from the input are dropped.
        db.Zahlungen.Add(new Zahlung
        {
            BelegId = belegId, Datum = zahlung.Datum, Betrag = zahlung.Betrag,
            Skonto = zahlung.Art == Zahlungsart.Zahlung ? zahlung.Skonto : 0,
            Bemerkung = zahlung.Bemerkung, Art = zahlung.Art,
            FaelligAm = zahlung.Art == Zahlungsart.Einbehalt ? zahlung.FaelligAm : null
        });
        // The booking is saved before the status is recomputed from the bookings.
        await db.SaveChangesAsync(ct);
        var (vorher, nachher) = await StatusNeuAsync(db, b, ct);

        string art = zahlung.Art switch
        {
            Zahlungsart.Einbehalt => "Einbehalt",
            Zahlungsart.Ausbuchung => "Ausbuchung",
            _ => "Zahlung"
        };
        // The log names the kind, amount, optional discount, date, optional due date and the
        // status change.
        await _protokoll.SchreibeAsync("Beleg", belegId, Protokollaktion.Bezahlt,
            $"{art} {Euro(zahlung.Betrag)}"
            + (zahlung.Skonto != 0 ? $" + Skonto {Euro(zahlung.Skonto)}" : "")
            + $" am {zahlung.Datum:dd.MM.yyyy}"
            + (zahlung.FaelligAm is { } f ? $", fällig ab {f:dd.MM.yyyy}" : "")
            + $"; Status {vorher} → {nachher}",
            ct);
    }

    /// <summary>Storniert eine Buchung mit Gegenbuchung.</summary>
    public async Task ZahlungStornierenAsync(int zahlungId, string grund, CancellationToken ct = default)
    {
        Pruefe(Recht.Buchhaltung);
        if (string.IsNullOrWhiteSpace(grund))
            throw new EingabeFehlerException(["Bitte einen Grund für das Storno angeben."]);

        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Zahlung zahlung = await db.Zahlungen.SingleAsync(x => x.Id == zahlungId, ct);
        // A booking can be reversed once, and a reversal itself cannot be reversed.
        if (zahlung.Storniert)
            throw new InvalidOperationException("Diese Zahlung ist bereits storniert.");
        if (zahlung.StornoVonId != null)
            throw new InvalidOperationException("Eine Stornobuchung kann nicht storniert werden.");

        // The original stays and is flagged. The counter-booking negates amount and discount (50
        // and 2 become -50 and -2), is dated today, links back through StornoVonId and is flagged
        // too, so the pair sums to zero.
        zahlung.Storniert = true;
        db.Zahlungen.Add(new Zahlung
        {
            BelegId = zahlung.BelegId, Datum = DateOnly.FromDateTime(_zeit.GetLocalNow().DateTime),
            Betrag = -zahlung.Betrag, Skonto = -zahlung.Skonto,
            Art = zahlung.Art, FaelligAm = zahlung.FaelligAm,
            StornoVonId = zahlung.Id, Storniert = true,
            Bemerkung = $"Storno der Buchung vom {zahlung.Datum:dd.MM.yyyy}: {grund.Trim()}"
        });
        await db.SaveChangesAsync(ct);

        // The invoice is loaded after the save so the status reflects the reversal.
        Beleg b = await db.Belege.SingleAsync(x => x.Id == zahlung.BelegId, ct);
        var (vorher, nachher) = await StatusNeuAsync(db, b, ct);
        await _protokoll.SchreibeAsync("Beleg", b.Id, Protokollaktion.Bezahlt,
            $"Storno {Euro(zahlung.Betrag)} vom {zahlung.Datum:dd.MM.yyyy} ({grund.Trim()}); Status {vorher} → {nachher}", ct);
    }

    /// <summary>Setzt den Belegstatus aus offenem Zahlbetrag und Zahlungen nach.</summary>
    private static async Task<(Belegstatus Vorher, Belegstatus Nachher)> StatusNeuAsync(
        ERechnungDbContext db, Beleg b, CancellationToken ct)
    {
        var vorher = b.Status;
        // A document with amount due of zero or less, or a cancelled one, keeps its status and
        // nothing is saved.
        if (b.Zahlbetrag > 0 && b.Status != Belegstatus.Storniert)
        {
            var bezahlt = await BezahltAsync(db, new[] { b.Id }, ct);
            decimal offen = b.Zahlbetrag - bezahlt.GetValueOrDefault(b.Id);
            // The checks run in order. Open at most 0.005 means Bezahlt. Otherwise a paid sum
            // above 0.005 means TeilweiseBezahlt. Otherwise a successful dispatch means Versendet,
            // else Festgeschrieben. Example: due 100, paid 99.996, open 0.004, so Bezahlt. After
            // reversing the only payment of a sent invoice the status falls back to Versendet.
            b.Status = offen <= 0.005m
                ? Belegstatus.Bezahlt
                : bezahlt.GetValueOrDefault(b.Id) > 0.005m
                    ? Belegstatus.TeilweiseBezahlt
                    : await db.Versandprotokolle.AnyAsync(
                          v => v.BelegId == b.Id && v.Erfolgreich, ct)
                        ? Belegstatus.Versendet
                        : Belegstatus.Festgeschrieben;
            await db.SaveChangesAsync(ct);
        }
        // Returns both values for the audit log message.
        return (vorher, b.Status);
    }

    /// <summary>
    /// A stored null becomes an empty string, so in KontoAus a null from GetValueOrDefault means
    /// the key is absent.
    /// </summary>
    private async Task<Dictionary<string, string>> MailwerteAsync(
        ERechnungDbContext db, CancellationToken ct) =>
        await db.Einstellungen.AsNoTracking().Where(e => e.Schluessel.StartsWith("Mail."))
            .ToDictionaryAsync(e => e.Schluessel, e => e.Wert ?? "", ct);

    /// <summary>
    /// The Weg fallback: when no stored Weg parses, a non-empty server or a present account key
    /// selects Direkt, else Mailprogramm. Missing or unparsable ports default to 587 and 993,
    /// encryption to StartTls and Art to Smtp. The password is decrypted only when mitPasswort is
    /// set. Client ID and secret fall back to the built-in Produkt values, and an empty built-in
    /// Microsoft ID becomes null.
    /// </summary>
    private static MailKonto KontoAus(Dictionary<string, string> w, bool mitPasswort) => new()
    {
        // ohne gespeicherten Weg entscheidet, ob Server oder Konto eingerichtet sind
        Weg = System.Enum.TryParse(w.GetValueOrDefault("Mail.Weg"), out Versandweg wg) ? wg
            : w.GetValueOrDefault("Mail.Server")?.Length > 0
              || w.GetValueOrDefault("Mail.MicrosoftKonto") is not null
              || w.GetValueOrDefault("Mail.GoogleKonto") is not null
                ? Versandweg.Direkt : Versandweg.Mailprogramm,
        AbsenderName = w.GetValueOrDefault("Mail.AbsenderName") ?? "",
        AbsenderAdresse = w.GetValueOrDefault("Mail.AbsenderAdresse") ?? "",
        Antwortadresse = w.GetValueOrDefault("Mail.Antwortadresse"),
        Server = w.GetValueOrDefault("Mail.Server") ?? "",
        Port = int.TryParse(w.GetValueOrDefault("Mail.Port") ?? "587",
            out int port) ? port : 587,
        Verschluesselung = System.Enum.TryParse(w.GetValueOrDefault("Mail.Verschluesselung"),
            out Verschluesselung vs) ? vs : Verschluesselung.StartTls,
        Benutzer = w.GetValueOrDefault("Mail.Benutzer"),
        // das Passwort nur auf Wunsch
        Passwort = mitPasswort ? Geheimnis.Entschluesseln(w.GetValueOrDefault("Mail.Passwort")) : null,
        BccKopie = w.GetValueOrDefault("Mail.BccKopie"),
        ImapAblegen = w.GetValueOrDefault("Mail.ImapAblegen") == "1",
        ImapServer = w.GetValueOrDefault("Mail.ImapServer"),
        ImapPort = int.TryParse(w.GetValueOrDefault("Mail.ImapPort") ?? "993",
            out int imapPort) ? imapPort : 993,
        Art = Enum.TryParse(w.GetValueOrDefault("Mail.Art"), out Versandart v) ? v : Versandart.Smtp,
        MicrosoftClientId = w.GetValueOrDefault("Mail.MicrosoftClientId")
                            ?? (string.IsNullOrEmpty(ERechnung.Core.Produkt.MicrosoftClientId) ? null : ERechnung.Core.Produkt.MicrosoftClientId),
        MicrosoftKonto = w.GetValueOrDefault("Mail.MicrosoftKonto"),
        GoogleClientId = w.GetValueOrDefault("Mail.GoogleClientId") ?? ERechnung.Core.Produkt.GoogleClientId,
        GoogleClientSecret = w.GetValueOrDefault("Mail.GoogleClientSecret") ?? ERechnung.Core.Produkt.GoogleClientSecret,
        GoogleKonto = w.GetValueOrDefault("Mail.GoogleKonto")
    };

    /// <summary>Die eigene Kopie aus den Mail-Einstellungen; ohne gespeicherte Art gilt eine vorhandene Adresse als BCC.</summary>
    private static Eigenkopie EigenkopieAus(Dictionary<string, string> w)
    {
        // The address is trimmed, and a blank value counts as none.
        var adresse = w.TryGetValue("Mail.BccKopie", out var bcc) && bcc.Trim().Length > 0 ? bcc.Trim() : null;
        var art = w.TryGetValue("Mail.KopieArt", out var text) && Enum.TryParse<Eigenkopieart>(text, out var gelesen)
            ? gelesen
            : adresse is null ? Eigenkopieart.Aus : Eigenkopieart.Bcc;
        return new Eigenkopie(art, adresse);
    }

    // ----- E-Mail und Vorlagen -----

    /// <summary>
    /// Speichert das Absenderkonto. Das Passwort ändert sich erst mit einem Wert
    /// ungleich null — ein leerer ist der Wunsch, das Passwort zu löschen.
    /// </summary>
    public async Task MailEinstellungenSpeichernAsync(MailKonto konto, string? neuesPasswort,
        CancellationToken ct = default)
    {
        Pruefe(Recht.Verwaltung);
        // All validation messages are reported together, and nothing is written when any exist.
        IReadOnlyList<string> meldungen = konto.Pruefe();
        if (meldungen.Count > 0)
            throw new EingabeFehlerException(meldungen);

        // Empty client ID or secret is stored as null so that KontoAus falls back to the built-in
        // value.
        Dictionary<string, string?> werte = new()
        {
            ["Mail.AbsenderName"] = konto.AbsenderName,
            ["Mail.AbsenderAdresse"] = konto.AbsenderAdresse.Trim(),
            ["Mail.Antwortadresse"] = konto.Antwortadresse?.Trim(),
            ["Mail.Server"] = konto.Server.Trim(),
            ["Mail.Port"] = konto.Port.ToString(CultureInfo.InvariantCulture),
            ["Mail.Verschluesselung"] = konto.Verschluesselung.ToString(),
            ["Mail.Benutzer"] = konto.Benutzer?.Trim(),
            ["Mail.BccKopie"] = konto.BccKopie?.Trim(),
            ["Mail.ImapAblegen"] = konto.ImapAblegen ? "1" : "0",
            ["Mail.ImapServer"] = konto.ImapServer?.Trim(),
            ["Mail.ImapPort"] = konto.ImapPort.ToString(CultureInfo.InvariantCulture),
            ["Mail.Art"] = konto.Art.ToString(),
            // leer gespeichert heißt: den Werkschlüssel verwenden (keine gespeicherte Vorgabe)
            ["Mail.MicrosoftClientId"] = konto.MicrosoftClientId == "" ? null : konto.MicrosoftClientId?.Trim(),
            ["Mail.MicrosoftKonto"] = konto.MicrosoftKonto?.Trim(),
            ["Mail.GoogleClientId"] = konto.GoogleClientId?.Trim() == "" ? null : konto.GoogleClientId?.Trim(),
            ["Mail.GoogleClientSecret"] = konto.GoogleClientSecret?.Trim() == "" ? null : konto.GoogleClientSecret?.Trim(),
            ["Mail.GoogleKonto"] = konto.GoogleKonto?.Trim(),
            ["Mail.Weg"] = konto.Weg.ToString()
        };

        // Null leaves the stored password untouched, an empty string clears it, and any other
        // value is stored encrypted.
        if (neuesPasswort != null)
            werte["Mail.Passwort"] = neuesPasswort.Length == 0
                ? null : Geheimnis.Verschluesseln(neuesPasswort);

        foreach (var (schluessel, wert) in werte)
            await EinstellungInternAsync(schluessel, string.IsNullOrWhiteSpace(wert) ? null : wert, ct);
        await _protokoll.SchreibeAsync("Einstellungen", null, Protokollaktion.Geaendert,
            "E-Mail-Konto", ct);
    }

    /// <summary>Ändert nur den Versandweg der E-Mails.</summary>
    public async Task MailwegSpeichernAsync(Versandweg weg, CancellationToken ct = default)
    {
        Pruefe(Recht.Verwaltung);
        // Only the route changes, and the other mail settings stay as they are.
        await EinstellungInternAsync("Mail.Weg", weg.ToString(), ct);
        await _protokoll.SchreibeAsync("Einstellungen", null, Protokollaktion.Geaendert,
            weg == Versandweg.Mailprogramm
                ? "E-Mail-Versand über das E-Mail-Programm"
                : "E-Mail-Versand direkt aus OBVOLIN-Kontor", ct);
    }

    private async Task<Versandweg> VersandwegAsync(CancellationToken ct)
    {
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // Reads the account without decrypting the password, since only the route is needed.
        return KontoAus(await MailwerteAsync(db, ct), false).Weg;
    }

    public async Task<Mailvorlage> MailvorlageAsync(Belegart art, CancellationToken ct = default)
    {
        // Subject and text fall back to the default independently, so a stored subject can pair
        // with the default text.
        Mailvorlage standard = Standardvorlagen.Fuer(art);
        return new Mailvorlage(
            await EinstellungAsync(MailSchluessel.VorlageBetreff(art), ct) ?? standard.Betreff,
            await EinstellungAsync(MailSchluessel.VorlageText(art), ct) ?? standard.Text);
    }

    /// <summary>
    /// Speichert die eigene Fassung, bei der Standardfassung wird der eigene Wert
    /// gelöscht — so bleibt die Fassung der OBVOLIN-Version, wenn sich die ändert.
    /// </summary>
    public async Task MailvorlageSpeichernAsync(Belegart art, Mailvorlage vorlage,
        CancellationToken ct = default)
    {
        Pruefe(Recht.Verwaltung);
        // Unknown placeholders from subject and text are deduplicated and reported together before
        // anything is saved.
        List<string> unbekannte = Platzhalter.Unbekannte(vorlage.Betreff)
            .Concat(Platzhalter.Unbekannte(vorlage.Text)).Distinct().ToList();
        if (unbekannte.Count > 0)
            throw new EingabeFehlerException(
                unbekannte.Select(u => $"Unbekannter Platzhalter {{{u}}}.").ToList());

        Mailvorlage standard = Standardvorlagen.Fuer(art);
        // A value equal to the default is stored as null, so the template follows later changes of
        // the default. The comparison is exact, and one changed character keeps the own version.
        await EinstellungSetzenAsync(MailSchluessel.VorlageBetreff(art),
            vorlage.Betreff == standard.Betreff ? null : vorlage.Betreff, ct);
        await EinstellungSetzenAsync(MailSchluessel.VorlageText(art),
            vorlage.Text == standard.Text ? null : vorlage.Text, ct);
    }

    public async Task TestmailAsync(string an, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        // The address is checked before the database is opened.
        if (!Adressen.IstGueltig(an))
            throw new EingabeFehlerException([$"„{an}“ ist keine gültige E-Mail-Adresse."]);

        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        MailKonto konto = KontoAus(await MailwerteAsync(db, ct), true);

        // Sends to the single To address with no copies and no attachments. The body describes the
        // route in use, and null is passed where VersendenAsync passes its hint collector.
        await MailVersand.SendenAsync(konto,
            new Nachricht([an], [], [],
                "OBVOLIN-Kontor – Testmail",
                $"Diese Testmail wurde am {DateTime.Now:dd.MM.yyyy} um {DateTime.Now:HH:mm} Uhr von OBVOLIN-Kontor gesendet.\n\n"
                + (konto.Art switch
                {
                    Versandart.Microsoft => $"Versand über Microsoft (angemeldet: {konto.MicrosoftKonto})",
                    Versandart.Google => $"Versand über Gmail (angemeldet: {konto.GoogleKonto})",
                    _ => $"Server: {konto.Server}:{konto.Port} ({konto.Verschluesselung})\n"
                            + $"Absender: {konto.AbsenderName} <{konto.AbsenderAdresse}>"
                }),
                []),
            null, ct);
    }

    // ----- Versand -----

    /// <summary>Der Dateiname eines Beleges, wie er in den Anhang kommt.</summary>
    private static string Belegdateiname(Beleg b) =>
        Festschreibung.Dateiname(b.Nummer ?? "Entwurf");

    /// <summary>Größe einer Datei im Archiv; 0, wenn sie fehlt.</summary>
    private static long Groesse(string wurzel, string? relativ)
    {
        // A missing path or file gives 0 instead of an exception.
        if (relativ == null || !File.Exists(Path.Combine(wurzel, relativ)))
            return 0;
        return new FileInfo(Path.Combine(wurzel, relativ)).Length;
    }

    /// <summary>
    /// Der Archivordner aus den Einstellungen; ohne Angabe der Ordner „Archiv“ neben
    /// der Datenbankdatei.
    /// </summary>
    private static async Task<string> ArchivwurzelAsync(ERechnungDbContext db, CancellationToken ct)
    {
        string? ordner = (await db.Einstellungen.AsNoTracking()
            .SingleOrDefaultAsync(e => e.Schluessel == "Archiv.Ordner", ct))?.Wert;
        // A blank or missing setting selects the Archiv folder beside the database file.
        return string.IsNullOrWhiteSpace(ordner) ? StandardArchivwurzel(db) : ordner;
    }

    /// <summary>Der Ordner „Archiv“ neben der Datenbankdatei.</summary>
    private static string StandardArchivwurzel(ERechnungDbContext db) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db.Database.GetDbConnection().DataSource)) ?? ".", "Archiv");

    /// <summary>
    /// Versendet den festgeschriebenen Beleg direkt über das hinterlegte Konto
    /// (<see cref="MailVersand"/>) und schreibt das Versandprotokoll — auch für einen
    /// Fehlversuch, dessen Fehler danach weitergereicht wird.
    /// </summary>
    public async Task<Versandergebnis> VersendenAsync(int belegId, Versandauftrag auftrag,
        CancellationToken ct = default)
    {
        // With anMussSein true, at least one To recipient and a subject are required.
        var (beleg, konto, an, cc, bcc, anhaenge) =
            await VersandauftragPruefenAsync(belegId, auftrag, true, ct);

        List<string> hinweise = [];
        // The entry is built before sending so that a failure is logged with the same recipients
        // and attachments.
        Versandprotokoll protokoll = Protokolleintrag(belegId, auftrag, an, cc, bcc, anhaenge);
        try
        {
            // Hints reported during sending are collected and returned with the result.
            await MailVersand.SendenAsync(konto,
                new Nachricht(an, cc, bcc, protokoll.Betreff, auftrag.Text, anhaenge), hinweise.Add, ct);
            protokoll.Erfolgreich = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed attempt is stored with its message and Erfolgreich false, then rethrown. A
            // cancellation skips this catch and writes no entry.
            protokoll.Fehlermeldung = ex.Message;
            await ProtokollSpeichernAsync(protokoll, beleg, ct);
            throw;
        }
        // Only a successful send reaches this line, which also raises Festgeschrieben to
        // Versendet.
        await ProtokollSpeichernAsync(protokoll, beleg, ct);
        return new Versandergebnis(protokoll, hinweise);
    }

    /// <summary>An das E-Mail-Programm übergeben.</summary>
    public async Task<Uebergabe> VersandUebergebenAsync(int belegId, Versandauftrag auftrag,
        CancellationToken ct = default)
    {
        // With anMussSein false, To and subject may be empty, and the mail account is not used.
        var (beleg, _, an, cc, bcc, anhaenge) =
            await VersandauftragPruefenAsync(belegId, auftrag, false, ct);

        Versandprotokoll protokoll = Protokolleintrag(belegId, auftrag, an, cc, bcc, anhaenge);
        // The entry stays unsuccessful, so the document status is unchanged until
        // VersandBestaetigenAsync records an answer.
        protokoll.UeberMailprogramm = true;
        protokoll.Fehlermeldung = Uebergeben;

        // Saved here rather than through ProtokollSpeichernAsync, so no status change takes place.
        await using (ERechnungDbContext db = await _factory.CreateDbContextAsync(ct))
        {
            db.Versandprotokolle.Add(protokoll);
            await db.SaveChangesAsync(ct);
        }
        await _protokoll.SchreibeAsync("Beleg", beleg.Id, Protokollaktion.Versendet,
            "an das E-Mail-Programm übergeben" + (an.Count > 0 ? $" (an {protokoll.An})" : ""),
            ct);

        // Returns the entry together with the attachment data built from the archive.
        return new Uebergabe(protokoll, anhaenge);
    }

    /// <summary>Der Eintrag im Versandprotokoll für einen Versandauftrag.</summary>
    private Versandprotokoll Protokolleintrag(int belegId, Versandauftrag auftrag,
        List<string> an, List<string> cc, List<string> bcc, List<Anhang> anhaenge) => new()
        {
            BelegId = belegId,
            Zeitpunkt = _zeit.GetLocalNow().DateTime,
            Benutzer = Benutzer.Anmeldename,
            An = string.Join(", ", an),
            Cc = cc.Count > 0 ? string.Join(", ", cc) : null,
            Bcc = bcc.Count > 0 ? string.Join(", ", bcc) : null,
            Betreff = auftrag.Betreff.Trim(),
            Anhaenge = string.Join(", ", anhaenge.Select(a => a.Dateiname))
        };
}
