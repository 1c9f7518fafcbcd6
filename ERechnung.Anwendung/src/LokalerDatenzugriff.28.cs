/*
 * Handles recurring invoice subscriptions: stores and deletes them, generates the invoices that
 * are due up to a cutoff date, and optionally finalises and sends them. AboRechnungenErzeugenAsync
 * reads the due subscriptions once, then calls AboRechnungAnlegenAsync once per open period. After
 * each invoice it saves the subscription's invoice counter in a fresh context. In Festschreiben
 * mode each new draft then goes through FestschreibenUndVersendenAsync, which
 * AboEntwuerfeFreigebenAsync also uses for drafts released by hand. Problems with single invoices
 * are collected as messages, so the rest of the run carries on.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Belege;
using ERechnung.Core.Dienste;
using ERechnung.Core.Format;
using ERechnung.Core.Model;
using ERechnung.Core.Rechnungsformat;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Export;
using ERechnung.Mail;
using ERechnung.Data;
using Microsoft.Data.Sqlite;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // Serialisiert Abo-Läufe innerhalb des Prozesses: verhindert doppelt nachgezogene Rechnungen.
    private static readonly SemaphoreSlim AboSperre = new(1, 1);
    /// <summary>
    /// Caps how many periods one run generates per subscription. With the post-increment in the
    /// loop test, the 36th invoice passes at nachgeholt 35. The next test compares 36 &lt; 36,
    /// fails, and leaves nachgeholt at 37, which triggers the warning below. Because of
    /// short-circuiting, the counter only goes past the cap when the cap itself stopped the loop.
    /// </summary>
    private const int MaxNachholen = 36;

    private readonly IDbContextFactory<ERechnungDbContext> _factory;
    private readonly TimeProvider _zeit;
    private readonly IProtokoll _protokoll;
    private readonly Festschreibung _festschreibung;
    private static readonly JsonSerializerOptions ExportJson = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly TimeSpan UhrToleranz = TimeSpan.FromMinutes(30);
    private DateTime? _spaetesterDatenzeitpunkt;
    private bool _datenzeitpunktErmittelt, _uhrProtokolliert;
    private static readonly Belegart[] MahnbareArten;
    private static readonly JsonSerializerOptions Json;
    private static readonly CultureInfo De;

    /// <summary>
    /// User-facing status texts for a hand-off to the local mail program; being public constants,
    /// other code can set or compare them.
    /// </summary>
    public const string Uebergeben = "An das E-Mail-Programm übergeben.";
    public const string UebergabeBestaetigt = "Versand über das E-Mail-Programm bestätigt.";
    public const string UebergabeNichtVersendet = "Über das E-Mail-Programm laut Benutzer nicht versendet.";

    // ======================================================================
    //  Abonnements (Dauerrechnungen)
    // ======================================================================

    public async Task<IReadOnlyList<ERechnung.Core.Model.Abo>> AbosAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Leser);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // The query uses no tracking, so the returned subscriptions and customers are detached.
        // They are ordered by next due date, then by name.
        return await db.Abos.AsNoTracking().Include(a => a.Kunde).OrderBy(a => a.NaechsteRechnungAm).ThenBy(a => a.Bezeichnung).ToListAsync(ct);
    }

    public async Task<ERechnung.Core.Model.Abo> AboSpeichernAsync(ERechnung.Core.Model.Abo abo, CancellationToken ct = default)
    {
        Pruefe(Recht.Bearbeiter);
        await ModulPruefenAsync("abo-rechnungen", ct);
        // All validation errors are collected first and thrown together, so the user sees every
        // problem at once.
        var fehler = new List<string>();
        if (string.IsNullOrWhiteSpace(abo.Bezeichnung)) fehler.Add("Bitte eine Bezeichnung angeben (z. B. „Wartungsvertrag Heizung“).");
        if (abo.KundeId == 0) fehler.Add("Bitte einen Kunden wählen.");
        var positionen = abo.Positionen;
        if (positionen.Count == 0 || positionen.Any(p => string.IsNullOrWhiteSpace(p.Bezeichnung))) fehler.Add("Bitte mindestens eine Position mit Bezeichnung erfassen.");
        if (positionen.Any(p => p.Menge <= 0)) fehler.Add("Die Menge jeder Position muss größer als 0 sein.");
        if (abo.Laufzeit == Abolaufzeit.EndeAm && (abo.EndeAm is null || abo.EndeAm < abo.Beginn)) fehler.Add("Bitte das Ende der Laufzeit angeben (nicht vor dem Beginn).");
        if (abo.Laufzeit == Abolaufzeit.AnzahlRechnungen && (abo.AnzahlRechnungen is null || abo.AnzahlRechnungen <= 0)) fehler.Add("Bitte die Anzahl der Rechnungen angeben.");
        if (fehler.Count > 0) throw new EingabeFehlerException(fehler);

        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Abo ziel = abo.Id == 0 ? new Abo() : await db.Abos.SingleAsync(x => x.Id == abo.Id, ct);
        // The version the caller loaded becomes EF's original value, so the save is checked
        // against it. A concurrent edit then surfaces as the DbUpdateConcurrencyException caught
        // below.
        if (ziel.Id == 0) db.Abos.Add(ziel); else db.Entry(ziel).Property(x => x.Version).OriginalValue = abo.Version;

        // Bereits laufende Abos: der Beginn ist Teil der Ableitung schon gebildeter Rechnungen
        // (Zeiträume, Fälligkeit) – eine Änderung verschiebt die Zuordnung vergangener Rechnungen.
        if (ziel.ErzeugteRechnungen > 0 && ziel.Beginn != abo.Beginn)
            throw new EingabeFehlerException(["Der Beginn lässt sich nach der ersten Rechnung nicht mehr ändern. Bei Bedarf das Abo beenden und ein neues anlegen."]);
        ziel.Bezeichnung = abo.Bezeichnung.Trim(); ziel.KundeId = abo.KundeId; ziel.Intervall = abo.Intervall; ziel.Beginn = abo.Beginn;
        // The end date and the invoice count are kept only for the matching term type. Otherwise
        // they are cleared, so a stale limit from an earlier term setting cannot cut the
        // subscription short.
        ziel.Laufzeit = abo.Laufzeit; ziel.EndeAm = abo.Laufzeit == Abolaufzeit.EndeAm ? abo.EndeAm : null;
        ziel.AnzahlRechnungen = abo.Laufzeit == Abolaufzeit.AnzahlRechnungen ? abo.AnzahlRechnungen : null;
        ziel.GekuendigtZum = abo.GekuendigtZum; ziel.Modus = abo.Modus; ziel.Aktiv = abo.Aktiv;
        // A blank subject is stored as null, which makes AboRechnungAnlegenAsync build a subject
        // from the name and the service period.
        ziel.Betreff = string.IsNullOrWhiteSpace(abo.Betreff) ? null : abo.Betreff.Trim();
        ziel.Kopftext = string.IsNullOrWhiteSpace(abo.Kopftext) ? null : abo.Kopftext;
        ziel.ZahlungsbedingungId = abo.ZahlungsbedingungId;
        ziel.PositionenJson = abo.PositionenJson;
        // The next due date is recomputed from the count of invoices already issued, so changing
        // the interval moves the next date.
        ziel.NaechsteRechnungAm = ziel.Periodenbeginn(ziel.ErzeugteRechnungen);
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { throw new InvalidOperationException("Das Abo wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden."); }
        await _protokoll.SchreibeAsync("Abo", ziel.Id, abo.Id == 0 ? Protokollaktion.Angelegt : Protokollaktion.Geaendert, $"{ziel.Bezeichnung}: {ziel.Intervall}, ab {ziel.Beginn:dd.MM.yyyy}, {ziel.Modus}", ct);
        return ziel;
    }

    public async Task AboLoeschenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.Bearbeiter);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws when the id does not exist.
        Abo a = await db.Abos.SingleAsync(x => x.Id == id, ct);
        // Hat das Abo schon Rechnungen, wird nicht gelöscht (die Nachverfolgung „aus welcher Quelle ist diese Rechnung“ bräche weg) – stattdessen kündigen bzw. deaktivieren.
        if (a.ErzeugteRechnungen > 0)
            throw new EingabeFehlerException(["Zu diesem Abo gibt es schon Rechnungen – bitte kündigen bzw. deaktivieren statt löschen (die Herkunft der Rechnungen bleibt so nachvollziehbar)."]);
        db.Abos.Remove(a);
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Abo", id, Protokollaktion.Geloescht, a.Bezeichnung, ct);
    }

    public async Task<Aboergebnis> AboRechnungenErzeugenAsync(DateOnly? stichtag = null, CancellationToken ct = default)
    {
        Pruefe(Recht.Bearbeiter);
        await ModulPruefenAsync("abo-rechnungen", ct);
        // Without a cutoff date the run uses today, so every period beginning on or before today
        // is due.
        DateOnly bis = stichtag ?? Heute;
        var erzeugt = new List<Beleg>();
        var meldungen = new List<string>();

        // The lock is held for the whole run, including invoice creation and sending. A second
        // caller waits instead of reading the same counters.
        await AboSperre.WaitAsync(ct);
        try
        {
            List<Abo> faellig;
            Firma firma;
            List<Steuersatz> saetze;
            await using (ERechnungDbContext db = await _factory.CreateDbContextAsync(ct))
            {
                // This is a detached snapshot. Counters are advanced on these objects in memory
                // and written back through separate contexts.
                faellig = await db.Abos.AsNoTracking().Include(a => a.Kunde).Where(a => a.Aktiv && a.NaechsteRechnungAm <= bis).ToListAsync(ct);
                firma = await db.Firmen.AsNoTracking().FirstAsync(ct);
                saetze = await db.Steuersaetze.AsNoTracking().ToListAsync(ct);
            }

            foreach (Abo abo in faellig)
            {
                int nachgeholt = 0;
                // The loop continues while the subscription still bills the next period, that
                // period has begun by the cutoff, and the catch-up cap is not reached. A
                // validation error for one subscription ends only that subscription's loop.
                while (abo.Berechnen(abo.ErzeugteRechnungen) && abo.Periodenbeginn(abo.ErzeugteRechnungen) <= bis && nachgeholt++ < MaxNachholen)
                {
                    Beleg b;
                    try { b = await AboRechnungAnlegenAsync(abo, firma, saetze, ct); }
                    catch (EingabeFehlerException ex) { meldungen.Add($"{abo.Bezeichnung} ({abo.Kunde?.Anzeigename}): {string.Join(" ", ex.Fehler)}"); break; }

                    // Fortschritt sofort in der Datenbank sichern (nicht nur im Speicher).
                    abo.ErzeugteRechnungen++;
                    // Progress is saved right after each invoice. A later failure or cancellation
                    // therefore cannot produce a second invoice for the same period. Once no
                    // further period is billable, the subscription is switched off here.
                    await using (ERechnungDbContext sicherung = await _factory.CreateDbContextAsync(ct))
                    {
                        Abo imSpeicher = await sicherung.Abos.SingleAsync(x => x.Id == abo.Id, ct);
                        imSpeicher.ErzeugteRechnungen = abo.ErzeugteRechnungen;
                        imSpeicher.NaechsteRechnungAm = imSpeicher.Periodenbeginn(imSpeicher.ErzeugteRechnungen);
                        if (!imSpeicher.Berechnen(imSpeicher.ErzeugteRechnungen)) imSpeicher.Aktiv = false;
                        await sicherung.SaveChangesAsync(ct);
                    }

                    // Sending happens only after the counter is saved, so a failed send never
                    // causes the invoice to be recreated.
                    if (abo.Modus == Abomodus.Festschreiben)
                        b = await FestschreibenUndVersendenAsync(b, meldungen, ct);
                    erzeugt.Add(b);
                }

                if (nachgeholt > MaxNachholen) meldungen.Add($"{abo.Bezeichnung}: Es waren mehr als {MaxNachholen} Zeiträume offen – bitte Beginn prüfen und erneut erstellen.");

                // Abgelaufene Abos deaktivieren
                if (!abo.Berechnen(abo.ErzeugteRechnungen))
                {
                    await using ERechnungDbContext sicherung = await _factory.CreateDbContextAsync(ct);
                    await sicherung.Abos.Where(x => x.Id == abo.Id && x.Aktiv).ExecuteUpdateAsync(u => u.SetProperty(x => x.Aktiv, false), ct);
                }
            }
        }
        finally { AboSperre.Release(); }

        // One log entry for the whole run, written after the lock is released; nothing is logged
        // when no invoice was created.
        if (erzeugt.Count > 0) await _protokoll.SchreibeAsync("Abo", null, Protokollaktion.Angelegt, $"{erzeugt.Count} Abo-Rechnung(en) erzeugt (Stichtag {bis:dd.MM.yyyy})", ct);
        return new Aboergebnis(erzeugt, meldungen);
    }

    // die Rechnung zum nächsten Zeitraum aus den Abodaten anlegen und speichern
    private async Task<Beleg> AboRechnungAnlegenAsync(Abo abo, Firma firma, List<Steuersatz> saetze, CancellationToken ct)
    {
        // The period is derived from the current counter, so it is always the first period not yet
        // invoiced.
        var (von, bisDatum) = abo.Zeitraum(abo.ErzeugteRechnungen);
        Beleg b = await NeuerBelegAsync(Belegart.Rechnung, abo.KundeId, ct);
        if (abo.ZahlungsbedingungId is { } zid)
        {
            await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
            Zahlungsbedingung? zb = await db.Zahlungsbedingungen.AsNoTracking().SingleOrDefaultAsync(z => z.Id == zid, ct);
            if (zb is not null) Zahlungstexte.UebernehmeIn(zb, b);
        }

        // Leistungszeitraum: volle Monate werden als „monatlich“ ausgewiesen
        bool volleMonate = von.Day == 1 && bisDatum.AddDays(1).Day == 1;
        b.Leistungsangabe = volleMonate ? Leistungsangabe.Monatlich : Leistungsangabe.Zeitraum;
        b.LeistungsdatumVon = von;
        b.LeistungsdatumBis = bisDatum;
        b.Betreff = abo.Betreff ?? $"{abo.Bezeichnung}, Leistungszeitraum {von:dd.MM.yyyy} – {bisDatum:dd.MM.yyyy}";
        if (abo.Kopftext is { } kopftext) b.Kopftext = kopftext;
        b.AboId = abo.Id; // Herkunft der Rechnung

        b.Positionen.Clear();
        int reihenfolge = 0;
        foreach (Aboposition p in abo.Positionen)
        {
            // Falls back to the company's default rate for the invoice date when the position's
            // rate is unknown. The exception raised when neither exists is turned into a message
            // by the run.
            Steuersatz satz = saetze.FirstOrDefault(s => s.Id == p.SteuersatzId) ?? Belegvorlage.StandardSteuersatz(saetze, firma, b.Datum)
                ?? throw new EingabeFehlerException(["Kein gültiger Steuersatz für das Rechnungsdatum."]);
            // A temporary article is built only so that positions are formed the same way as from
            // real articles. Its Id is 0 when the position has no article.
            var artikel = new Artikel { Id = p.ArtikelId ?? 0, Artikelnummer = p.Artikelnummer, Bezeichnung = p.Bezeichnung, Langtext = p.Langtext, PreisNetto = p.EinzelpreisNetto, Einheit = p.Einheit };
            Belegposition np = Belegvorlage.PositionAusArtikel(artikel, satz, firma.Kontenrahmen);
            np.ArtikelId = p.ArtikelId;
            np.Menge = p.Menge;
            np.Reihenfolge = ++reihenfolge;
            b.Positionen.Add(np);
        }

        // Abbuchung per SEPA-Lastschrift, wenn beim Kunden ein Mandat vorliegt; sonst bleibt die Rechnung normal überweisungsfähig.
        Kunde k = abo.Kunde;
        // Sample invoices never get a direct debit, even if the customer has a mandate.
        if (k.HatMandat && !b.IstMuster)
        {
            b.Lastschrift = true;
            // The IBAN has its spaces removed and is upper-cased for the debit data.
            b.MandatsReferenz = k.MandatsReferenz.Trim();
            b.MandatDatum = k.MandatDatum;
            b.LastschriftIban = k.Iban.Replace(" ", "").ToUpperInvariant();
            b.LastschriftBic = k.Bic;
            b.Lastschriftart = k.Lastschriftart;
            // The collection date is also the due date and lies at least one day after the invoice
            // date. A lead time of 0 or less still gives date + 1, while 5 gives date + 5.
            b.Einzugsdatum = b.Faelligkeit = b.Datum.AddDays(Math.Max(1, firma.LastschriftVorlaufTage));
            // Payment terms and both cash discounts are cleared, because the amount is collected
            // rather than transferred.
            b.ZahlungszielTage = null; b.SkontoProzent = null; b.SkontoTage = null; b.Skonto2Prozent = null; b.Skonto2Tage = null;
            // The braced placeholders are kept as literal text in the saved invoice.
            b.Zahlungstext = "Den Betrag von {Zahlbetrag} ziehen wir am {Lastschrift.Datum} per {Lastschrift.Art} von Ihrem Konto {Lastschrift.Iban} ein.\n" +
                "Mandatsreferenz: {Lastschrift.Mandat} · Gläubiger-Identifikationsnummer: {Firma.GlaeubigerId}\nBitte sorgen Sie für ausreichende Deckung. Eine Überweisung ist nicht nötig.";
        }
        return await BelegSpeichernAsync(b, ct);
    }

    // den frischen Entwurf festschreiben und – falls möglich – sofort versenden; Probleme landen als Meldung im Ergebnis (nie ein Abbruch des ganzen Laufs)
    private async Task<Beleg> FestschreibenUndVersendenAsync(Beleg b, List<string> meldungen, CancellationToken ct)
    {
        // Only validation and state errors are turned into messages, leaving the invoice as a
        // draft. Other exceptions leave this method, abort the whole run, and release the lock
        // through the finally block.
        try { b = await FestschreibenAsync(b.Id, ct); }
        catch (Exception ex) when (ex is EingabeFehlerException or InvalidOperationException)
        { meldungen.Add($"{b.EmpfaengerFirma ?? b.EmpfaengerName}: Rechnung als Entwurf angelegt, aber nicht festgeschrieben – {ex.Message}"); return b; }

        // Versandweg erst nach dem Festschreiben prüfen
        Versandweg weg = await VersandwegAsync(ct);
        if (weg == Versandweg.MailClient)
        { meldungen.Add($"{b.Nummer}: festgeschrieben – Versand über das E-Mail-Programm, bitte unter „Zum Versand“ senden."); return b; }
        if (string.IsNullOrWhiteSpace(b.EmpfaengerEmail))
        { meldungen.Add($"{b.Nummer}: festgeschrieben, aber nicht versendet – beim Kunden ist keine E-Mail-Adresse hinterlegt (bitte drucken)."); return b; }
        try
        {
            // The prepared draft is sent unchanged with no extra attachments. Only an unsuccessful
            // send log produces a message.
            Versandentwurf e = await VersandVorbereitenAsync(b.Id, ct);
            var auftrag = new Versandauftrag(e.An, e.Cc, e.Bcc, e.Betreff, e.Text, true, Array.Empty<Anhang>(), false);
            Versandergebnis erg = await VersendenAsync(b.Id, auftrag, ct);
            if (!erg.Protokoll.Erfolgreich) meldungen.Add($"{b.Nummer}: Versand fehlgeschlagen – {erg.Protokoll.Fehlermeldung}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { meldungen.Add($"{b.Nummer}: festgeschrieben, Versand nicht möglich – {ex.Message.Replace("\n", " ")}"); }
        return b;
    }

    // Abo-Entwürfe festschreiben und versenden (dieselbe Logik wie beim automatischen Lauf)
    public async Task<Aboergebnis> AboEntwuerfeFreigebenAsync(IReadOnlyList<int> belegIds, CancellationToken ct = default)
    {
        Pruefe(Recht.Bearbeiter);
        var meldungen = new List<string>();
        var fertig = new List<Beleg>();
        // Duplicate ids are processed once. Ids that belong to no subscription, or to invoices
        // already finalised, are skipped without a message.
        foreach (int id in belegIds.Distinct())
        {
            Beleg b = await BelegLadenAsync(id, ct);
            if (b.AboId is not null && !b.IstFestgeschrieben)
                fertig.Add(await FestschreibenUndVersendenAsync(b, meldungen, ct));
        }
        return new Aboergebnis(fertig, meldungen);
    }
}
