/*
 * Manages recurring-billing subscriptions in the database, always through short-lived contexts
 * taken from the factory. Saving checks the input, carries the caller's version into the
 * concurrency check and recomputes the next due date. Invoice generation holds a static semaphore,
 * so runs in one process never overlap. It loads the due subscriptions, the company and the tax
 * rates once, then creates one invoice per open period and writes the counter after each invoice
 * in a fresh context. Invoices switch to direct debit when the customer has a mandate and may be
 * locked and sent, with failures gathered as messages instead of aborting the run.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Belege;
using ERechnung.Core.Sicherheit;
using System.Linq.Expressions;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

/// <summary>
/// Datenzugriff gegen die Arbeitsdatei. Jede Methode arbeitet mit einem kurzlebigen
/// Kontext — keine langlebigen Kontexte, keine UI-Typen.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>Parallelläufe bei der Abo-Erzeugung (versehentliche Doppelklicks / parallele Stichtag-Prüfungen) abfangen.</summary>
    private static readonly SemaphoreSlim AboSperre = new(1, 1);

    /// <summary>Sicherung gegen eine Uhr, die weit in der Zukunft steht: höchstens so viele Zeiträume in einem Rutsch erzeugen.</summary>
    private const int MaxNachholen = 36;

    private readonly IDbContextFactory<ERechnungDbContext> _factory;
    private readonly TimeProvider _zeit;
    private readonly IProtokoll _protokoll;
    private readonly Festschreibung _festschreibung;

    private static readonly HashSet<Type> Stammdatentypen =
    [
        typeof(Kunde), typeof(Ansprechpartner), typeof(Kundenanschrift), typeof(Artikel), typeof(Projekt),
        typeof(Textbaustein), typeof(Steuersatz), typeof(Zahlungsbedingung), typeof(Bankkonto), typeof(Firma),
        typeof(Nummernkreis), typeof(Formularlayout),
    ];
    private static readonly string[] Systemfelder =
    [
        nameof(Beleg.ArchivPdfPfad), nameof(Beleg.ArchivXmlPfad), nameof(Beleg.ArchivHash),
        nameof(Beleg.FestgeschriebenAm), nameof(Beleg.FestgeschriebenVon), nameof(Beleg.LastschriftDateiAm),
        nameof(Beleg.Mahnstufe), nameof(Beleg.LetzteMahnungAm), nameof(Beleg.VerrechnetInBelegId),
        nameof(Beleg.StorniertDurchBelegId),
    ];
    private static readonly JsonSerializerOptions ExportJson = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private static readonly TimeSpan UhrToleranz = TimeSpan.FromMinutes(30);

    private DateTime? _spaetesterDatenzeitpunkt;
    private bool _datenzeitpunktErmittelt;
    private bool _uhrProtokolliert;

    private static readonly Belegart[] MahnbareArten =
    [
        Belegart.Rechnung, Belegart.Abschlagsrechnung, Belegart.Schlussrechnung, Belegart.Teilschlussrechnung,
        Belegart.Rechnungskorrektur,
    ];
    private static readonly JsonSerializerOptions Json = new();
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public const string Uebergeben = "An das E-Mail-Programm übergeben.";
    public const string UebergabeBestaetigt = "Versand über das E-Mail-Programm bestätigt.";
    public const string UebergabeNichtVersendet = "Über das E-Mail-Programm laut Benutzer nicht versendet.";

    public async Task<IReadOnlyList<Abo>> AbosAsync(CancellationToken ct = default)
    {
        // The permission check runs before a context is opened; untracked results include the
        // customer and are ordered by next due date, so the most urgent subscriptions come first.
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Abos.AsNoTracking().Include(a => a.Kunde).OrderBy(a => a.NaechsteRechnungAm).ThenBy(a => a.Bezeichnung).ToListAsync(ct);
    }

    public async Task<Abo> AboSpeichernAsync(Abo abo, CancellationToken ct = default)
    {
        // Both the write right and the subscription module are checked before any validation, so a
        // missing module fails even for valid input.
        Pruefe(Recht.BelegeBearbeiten);
        await ModulPruefenAsync("abo-rechnungen", ct);

        // All problems are collected first and thrown together, so the user sees every missing
        // field at once.
        var fehler = new List<string>();
        if (string.IsNullOrWhiteSpace(abo.Bezeichnung)) fehler.Add("Bitte eine Bezeichnung angeben (z. B. „Wartungsvertrag Heizung“).");
        if (abo.KundeId == 0) fehler.Add("Bitte einen Kunden wählen.");
        var positionen = abo.Positionen;
        // An empty list and any position without a name produce the same single message.
        if (positionen.Count == 0 || positionen.Any(p => string.IsNullOrWhiteSpace(p.Bezeichnung)))
            fehler.Add("Bitte mindestens eine Position mit Bezeichnung erfassen.");
        if (positionen.Any(p => p.Menge <= 0)) fehler.Add("Die Menge jeder Position muss größer als 0 sein.");
        // A fixed-term contract needs an end date not before the start; for example, start 1.3.
        // with end 28.2. is rejected, while end equal to start passes.
        if (abo.Laufzeit == Abolaufzeit.BisDatum && (abo.EndeAm is null || abo.EndeAm < abo.Beginn))
            fehler.Add("Bitte das Ende der Laufzeit angeben (nicht vor dem Beginn).");
        if (abo.Laufzeit == Abolaufzeit.AnzahlRechnungen && (abo.AnzahlRechnungen is null || abo.AnzahlRechnungen < 1))
            fehler.Add("Bitte die Anzahl der Rechnungen angeben.");
        // Invalid input is rejected before a context is opened, so nothing is read or written.
        if (fehler.Count > 0) throw new EingabeFehlerException(fehler);

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Id 0 means a new subscription; otherwise the tracked row is loaded, and SingleAsync
        // throws if it no longer exists.
        var quelle = abo.Id == 0 ? new Abo() : await db.Abos.SingleAsync(x => x.Id == abo.Id, ct);
        // Setting the original Version to the caller's value makes a concurrency check compare
        // against the version the caller loaded, not the one just read.
        if (quelle.Id == 0) db.Abos.Add(quelle);
        else db.Entry(quelle).Property(x => x.Version).OriginalValue = abo.Version;

        // Der Beginn ist nach der ersten Rechnung festgeschrieben — sonst wären die Zeiträume
        // schon erzeugter Rechnungen nicht mehr nachvollziehbar.
        if (quelle.ErzeugteRechnungen > 0 && quelle.Beginn != abo.Beginn)
            throw new EingabeFehlerException(["Der Beginn lässt sich nach der ersten Rechnung nicht mehr ändern. Bei Bedarf das Abo beenden und ein neues anlegen."]);

        quelle.Bezeichnung = abo.Bezeichnung.Trim();
        quelle.KundeId = abo.KundeId;
        quelle.Intervall = abo.Intervall;
        quelle.Beginn = abo.Beginn;
        quelle.Laufzeit = abo.Laufzeit;
        // End date and invoice count are cleared when the chosen term type does not use them, so
        // values from an earlier type do not linger.
        quelle.EndeAm = abo.Laufzeit == Abolaufzeit.BisDatum ? abo.EndeAm : null;
        quelle.AnzahlRechnungen = abo.Laufzeit == Abolaufzeit.AnzahlRechnungen ? abo.AnzahlRechnungen : null;
        quelle.GekuendigtZum = abo.GekuendigtZum;
        quelle.Modus = abo.Modus;
        quelle.Aktiv = abo.Aktiv;
        // A blank subject is stored as null, which later lets invoice creation fall back to a
        // generated subject with the period dates.
        quelle.Betreff = string.IsNullOrWhiteSpace(abo.Betreff) ? null : abo.Betreff.Trim();
        // Unlike the subject, the header text is not trimmed; only whitespace-only text becomes
        // null.
        quelle.Kopftext = string.IsNullOrWhiteSpace(abo.Kopftext) ? null : abo.Kopftext;
        quelle.ZahlungsbedingungId = abo.ZahlungsbedingungId;
        quelle.PositionenJson = abo.PositionenJson;
        // The next due date is recomputed from the number of invoices already generated, so a new
        // subscription gets the start of period 0 and a changed interval moves the date at once.
        quelle.NaechsteRechnungAm = quelle.Periodenbeginn(quelle.ErzeugteRechnungen);

        // A concurrency conflict is turned into an InvalidOperationException that asks the user to
        // reload.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { throw new System.InvalidOperationException("Das Abo wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden."); }
        // The log uses abo.Id, not quelle.Id, to tell creation from change, because quelle already
        // has its new key after saving.
        await _protokoll.SchreibeAsync("Abo", quelle.Id,
            abo.Id == 0 ? Protokollaktion.Angelegt : Protokollaktion.Geaendert,
            $"{quelle.Bezeichnung}: {quelle.Intervall}, ab {quelle.Beginn:dd.MM.yyyy}, {quelle.Modus}", ct);
        return quelle;
    }

    public async Task AboLoeschenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws for an unknown id; unlike saving, no module check happens here.
        var abo = await db.Abos.SingleAsync(x => x.Id == id, ct);
        // Deletion is allowed only while no invoice has been generated; afterwards the
        // subscription can only be deactivated.
        if (abo.ErzeugteRechnungen > 0)
            throw new EingabeFehlerException(["Zu diesem Abo gibt es schon Rechnungen – bitte kündigen bzw. deaktivieren statt löschen (die Herkunft der Rechnungen bleibt so nachvollziehbar)."]);
        db.Abos.Remove(abo);
        await db.SaveChangesAsync(ct);
        // The removed entity is still in memory, so its name is available for the log after
        // saving.
        await _protokoll.SchreibeAsync("Abo", id, Protokollaktion.Geloescht, abo.Bezeichnung, ct);
    }

    public async Task<Aboergebnis> AboRechnungenErzeugenAsync(DateOnly? stichtag = null, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        await ModulPruefenAsync("abo-rechnungen", ct);
        // The cutoff is inclusive: periods starting on this day are still generated.
        var bis = stichtag ?? Heute;
        var erzeugt = new List<Beleg>();
        var meldungen = new List<string>();

        // Die eigentliche Erzeugung läuft Abo für Abo in eigenen Kontexten — scheitert ein Abo
        // (z. B. kein gültiger Steuersatz für den fälligen Zeitraum), kommen die übrigen Abos
        // derselben Runde trotzdem zu ihren Rechnungen.
        await AboSperre.WaitAsync(ct);
        // The finally block releases the semaphore even on cancellation or an exception, so later
        // runs are not blocked.
        try
        {
            List<Abo> faellig;
            Firma firma;
            List<Steuersatz> saetze;
            await using (var db = await _factory.CreateDbContextAsync(ct))
            {
                // The context is disposed before the loop, so a long run holds no context while
                // the invoices are created.
                faellig = await db.Abos.AsNoTracking()
                    .Include(a => a.Kunde)
                    .Where(a => a.Aktiv && a.NaechsteRechnungAm <= bis)
                    .ToListAsync(ct);
                // FirstAsync throws when no company row exists, which ends the whole run.
                firma = await db.Firmen.AsNoTracking().FirstAsync(ct);
                saetze = await db.Steuersaetze.AsNoTracking().ToListAsync(ct);
            }

            foreach (var abo in faellig)
            {
                // The counter is incremented last in the loop condition, so it only grows when a
                // period is really pending. After 36 invoices with more pending it reaches 37 and
                // exits. With exactly 36 periods the first condition fails first and it stays 36.
                var nachholen = 0;
                // Perioden können vom Beginn her aufgelaufen sein (Nachholen) — je Zeitraum
                // eine eigene Rechnung, aber höchstens MaxNachholen Zeiträume je Lauf.
                while (abo.Berechnen(abo.ErzeugteRechnungen) && abo.Periodenbeginn(abo.ErzeugteRechnungen) <= bis && nachholen++ < MaxNachholen)
                {
                    Beleg beleg;
                    try
                    {
                        // Only EingabeFehlerException is caught: that subscription stops and the
                        // others continue; any other exception aborts the run.
                        beleg = await AboRechnungAnlegenAsync(abo, firma, saetze, ct);
                    }
                    catch (EingabeFehlerException ex)
                    {
                        meldungen.Add($"{abo.Bezeichnung} ({abo.Kunde?.Anzeigename}): {string.Join(" ", ex.Fehler)}");
                        break;
                    }
                    // Erzeugungsstand sofort in einem kurzlebigen Kontext mitschreiben.
                    abo.ErzeugteRechnungen++;
                    await using (var db1 = await _factory.CreateDbContextAsync(ct))
                    {
                        // The counter is written right after each invoice, so an abort later in
                        // the run leaves stored counts matching the invoices already saved.
                        var quelle = await db1.Abos.SingleAsync(x => x.Id == abo.Id, ct);
                        quelle.ErzeugteRechnungen = abo.ErzeugteRechnungen;
                        quelle.NaechsteRechnungAm = quelle.Periodenbeginn(quelle.ErzeugteRechnungen);
                        // A subscription whose last period was just billed is deactivated in the
                        // same save.
                        if (!quelle.Berechnen(quelle.ErzeugteRechnungen)) quelle.Aktiv = false;
                        await db1.SaveChangesAsync(ct);
                    }
                    // In other modes the invoice stays a draft for later release.
                    if (abo.Modus == Abomodus.AutomatischVersenden)
                        beleg = await FestschreibenUndVersendenAsync(beleg, meldungen, ct);
                    erzeugt.Add(beleg);
                }
                // A value above the limit can only come from the traced case where periods were
                // still pending.
                if (nachholen > MaxNachholen)
                    meldungen.Add($"{abo.Bezeichnung}: Es waren mehr als {MaxNachholen} Zeiträume offen – bitte Beginn prüfen und erneut erstellen.");
                if (!abo.Berechnen(abo.ErzeugteRechnungen))
                {
                    // Erschöpft: Abo per bedingtem Update deaktivieren.
                    await using var db = await _factory.CreateDbContextAsync(ct);
                    await db.Abos.Where(x => x.Id == abo.Id && x.Aktiv).ExecuteUpdateAsync(u => u.SetProperty(x => x.Aktiv, false), ct);
                }
            }
        }
        finally { AboSperre.Release(); }
        // One summary entry without an id is logged after the lock is released, and only when
        // something was created.
        if (erzeugt.Count > 0)
            await _protokoll.SchreibeAsync("Abo", null, Protokollaktion.Angelegt, $"{erzeugt.Count} Abo-Rechnung(en) erzeugt (Stichtag {bis:dd.MM.yyyy})", ct);
        return new Aboergebnis(erzeugt, meldungen);
    }

    /// <summary>Erzeugt eine Abo-Rechnung für den nächsten offenen Zeitraum aus den Positionen des Abos.</summary>
    private async Task<Beleg> AboRechnungAnlegenAsync(Abo abo, Firma firma, List<Steuersatz> saetze, CancellationToken ct)
    {
        // The counter is only raised after success, so this index always names the next unbilled
        // period.
        var (von, bisDatum) = abo.Zeitraum(abo.ErzeugteRechnungen);
        var b = await NeuerBelegAsync(Belegart.Rechnung, abo.KundeId, ct);
        // Payment terms are copied only when an id is set and the row still exists; a missing row
        // is silently ignored.
        if (abo.ZahlungsbedingungId is { } zid)
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            var zb = await db.Zahlungsbedingungen.AsNoTracking().SingleOrDefaultAsync(z => z.Id == zid, ct);
            if (zb is not null) Zahlungstexte.UebernehmeIn(zb, b);
        }
        // Leistungszeitraum statt Leistungsdatum.
        b.Leistungsangabe = von.Day == 1 && bisDatum.AddDays(1).Day == 1 ? Leistungsangabe.Monat : Leistungsangabe.Zeitraum;
        b.LeistungsdatumVon = von;
        b.LeistungsdatumBis = bisDatum;
        b.Betreff = abo.Betreff ?? $"{abo.Bezeichnung}, Leistungszeitraum {von:dd.MM.yyyy} – {bisDatum:dd.MM.yyyy}";
        if (abo.Kopftext is { } kopf) b.Kopftext = kopf;
        b.AboId = abo.Id;
        // Any positions the new invoice already had are discarded, so only the subscription's
        // positions remain.
        b.Positionen.Clear();
        var reihenfolge = 0;
        foreach (var p in abo.Positionen)
        {
            // The position's own tax rate wins, then the standard rate for the company and invoice
            // date; with neither, the thrown error makes the caller skip this subscription.
            var satz = saetze.FirstOrDefault(s => s.Id == p.SteuersatzId)
                       ?? Belegvorlage.StandardSteuersatz(saetze, firma, b.Datum)
                       ?? throw new EingabeFehlerException(["Kein gültiger Steuersatz für das Rechnungsdatum."]);
            // A temporary article built from the position data lets PositionAusArtikel be reused;
            // Id 0 stands for a position without an article.
            var artikel = new Artikel { Id = p.ArtikelId ?? 0, Artikelnummer = p.Artikelnummer, Bezeichnung = p.Bezeichnung,
                Langtext = p.Langtext, PreisNetto = p.EinzelpreisNetto, Einheit = p.Einheit };
            var position = Belegvorlage.PositionAusArtikel(artikel, satz, firma.Kontenrahmen);
            position.ArtikelId = p.ArtikelId;
            position.Menge = p.Menge;
            // Order numbers start at 1 and follow the subscription's position order.
            position.Reihenfolge = ++reihenfolge;
            b.Positionen.Add(position);
        }

        // Abo-Rechnungen laufen per Lastschrift, wenn der Kunde ein Mandat hat: Faelligkeit = Einzugsdatum
        // (Vorlauf ab Rechnungsdatum), Mandatsreferenz/-datum, IBAN/BIC aus den Kundendaten.
        var kunde = abo.Kunde!;
        if (kunde.HatMandat && !b.IstMuster)
        {
            b.Lastschrift = true;
            b.MandatsReferenz = kunde.MandatsReferenz.Trim();
            b.MandatDatum = kunde.MandatDatum;
            // The IBAN is normalised: "de12 3456" becomes "DE123456".
            b.LastschriftIban = kunde.Iban.Replace(" ", "").ToUpperInvariant();
            b.LastschriftBic = kunde.Bic;
            b.Lastschriftart = kunde.Lastschriftart;
            // Due date and collection date are equal and at least one day after the invoice date,
            // even with a lead time of 0: a lead time of 5 on 10.3. gives 15.3.
            b.Einzugsdatum = b.Faelligkeit = b.Datum.AddDays(Math.Max(1, firma.LastschriftVorlaufTage));
            // Payment target and both discount levels are cleared, because the amount is collected
            // and not transferred.
            b.ZahlungszielTage = null;
            b.SkontoProzent = null; b.SkontoTage = null; b.Skonto2Prozent = null; b.Skonto2Tage = null;
            // The brace placeholders such as {Zahlbetrag} are stored as they are and not filled in
            // here.
            b.Zahlungstext =
                "Den Betrag von {Zahlbetrag} ziehen wir am {Lastschrift.Datum} per {Lastschrift.Art} von Ihrem Konto {Lastschrift.Iban} ein.\n" +
                "Mandatsreferenz: {Lastschrift.Mandat} · Gläubiger-Identifikationsnummer: {Firma.GlaeubigerId}\n" +
                "Bitte sorgen Sie für ausreichende Deckung. Eine Überweisung ist nicht nötig.";
        }
        return await BelegSpeichernAsync(b, ct);
    }

    /// <summary>Festschreiben + (bedingt) Versand; Fehlschläge landen in der Meldungsliste, nicht in der Erzeugung.</summary>
    private async Task<Beleg> FestschreibenUndVersendenAsync(Beleg b, List<string> meldungen, CancellationToken ct)
    {
        // Only these two exception types keep the invoice as a draft with a message; other
        // exceptions propagate to the caller.
        try { b = await FestschreibenAsync(b.Id, ct); }
        catch (Exception ex) when (ex is EingabeFehlerException or System.InvalidOperationException)
        {
            // The recipient's name stands in when no company name is set.
            meldungen.Add((b.EmpfaengerFirma ?? b.EmpfaengerName) + ": Rechnung als Entwurf angelegt, aber nicht festgeschrieben – " + ex.Message);
            return b;
        }
        // With the mail-program route nothing is sent here; the message points the user to the
        // sending list.
        if (await VersandwegAsync(ct) == Versandweg.Mailprogramm)
        {
            meldungen.Add($"{b.Nummer}: festgeschrieben – Versand über das E-Mail-Programm, bitte unter „Zum Versand“ senden.");
            return b;
        }
        // Without an e-mail address the invoice stays locked but unsent, and the user is asked to
        // print it.
        if (string.IsNullOrWhiteSpace(b.EmpfaengerEmail))
        {
            meldungen.Add($"{b.Nummer}: festgeschrieben, aber nicht versendet – beim Kunden ist keine E-Mail-Adresse hinterlegt (bitte drucken).");
            return b;
        }
        try
        {
            // The prepared draft's recipients, subject and text are sent unchanged, with no extra
            // attachments.
            var entwurf = await VersandVorbereitenAsync(b.Id, ct);
            var ergebnis = await VersendenAsync(b.Id, new Versandauftrag(entwurf.An, entwurf.Cc, entwurf.Bcc,
                entwurf.Betreff, entwurf.Text, true, Array.Empty<Anhang>(), false), ct);
            if (!ergebnis.Protokoll.Erfolgreich)
                meldungen.Add($"{b.Nummer}: Versand fehlgeschlagen – {ergebnis.Protokoll.Fehlermeldung}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure except cancellation becomes a message; line breaks are flattened so it
            // stays on one line.
            meldungen.Add($"{b.Nummer}: festgeschrieben, Versand nicht möglich – {ex.Message.Replace("\n", " ")}");
        }
        return b;
    }

    public async Task<Aboergebnis> AboEntwuerfeFreigebenAsync(IReadOnlyList<int> belegIds, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        var meldungen = new List<string>();
        var fertig = new List<Beleg>();
        // Duplicate ids are removed so that no invoice is locked or sent twice; unlike generation,
        // this runs without the semaphore.
        foreach (var id in belegIds.Distinct())
        {
            var b = await BelegLadenAsync(id, ct);
            // Nur Abo-Entwürfe werden hier freigegeben — normale Rechnungsentwürfe bleiben in der Belegliste.
            if (!b.AboId.HasValue || b.IstFestgeschrieben) continue;
            fertig.Add(await FestschreibenUndVersendenAsync(b, meldungen, ct));
        }
        return new Aboergebnis(fertig, meldungen);
    }
}
