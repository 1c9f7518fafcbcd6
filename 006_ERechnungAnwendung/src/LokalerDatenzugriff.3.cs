/*
 * Local single-user data access that checks every call against the signed-in user's role and opens
 * a short-lived context from the factory for each operation. The time provider, the audit log and
 * the finalization service are created once in the constructor and shared by all methods.
 * Cancelling an invoice runs in a fixed order: validate the original, build and save a mirrored
 * cancellation invoice, finalize it, mark the original in a separate context, write the log entry,
 * and optionally duplicate the original. Generic master-data loading and saving sits alongside,
 * including customer-number derivation and per-period number-range counters.
 */
using System.Globalization;
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Lokale Implementierung (Einzelplatz) – arbeitet direkt auf der Datenbank.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Returns the finalized cancellation invoice, reloaded, plus an optional fresh copy of the
    /// original; all checks run before anything is written, so a rejected call changes nothing.
    /// </summary>
    public async Task<Korrekturergebnis> KorrigierenAsync(
        int originalId, bool kopieAnlegen, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeFreigeben);
        var o = await BelegLadenAsync(originalId, ct);
        await LizenzPruefenAsync(o.IstMuster, o.KundeId, null, ct);
        // Only finalized invoice-type documents get past these checks. Cancellation invoices,
        // documents already cancelled by link or by status, and invoices settled in a final
        // invoice each throw InvalidOperationException.
        if (!o.IstFestgeschrieben)
            throw new InvalidOperationException("Entwürfe werden direkt bearbeitet oder gelöscht – ein Storno ist nur für festgeschriebene Belege nötig.");
        if (!o.IstRechnungsbeleg || o.Art == Belegart.Stornorechnung)
            throw new InvalidOperationException(ERechnung.Core.Texte.Platzhalter.Belegartname(o.Art) + " können nicht storniert werden.");
        if (o.StorniertDurchBelegId is not null || o.Status == Belegstatus.Storniert)
            throw new InvalidOperationException(o.Nummer + " ist bereits storniert.");
        if (o.VerrechnetInBelegId is not null)
            throw new InvalidOperationException(
                o.Nummer + " ist bereits in einer Schlussrechnung verrechnet – bitte zuerst "
                + "die Schlussrechnung stornieren.");
        // The cancellation invoice mirrors the original: the prepayment is negated, the payment
        // term is zero days, the service start falls back to the original's date when it has none,
        // and the texts name the original's type, number and date.
        var storno = new Beleg
        {
            Art = Belegart.Stornorechnung,
            IstMuster = o.IstMuster,
            Datum = Heute,
            BezugBelegId = o.Id,
            ProjektId = o.ProjektId,
            LeistungsdatumVon = o.LeistungsdatumVon ?? o.Datum,
            LeistungsdatumBis = o.LeistungsdatumBis,
            Bestellnummer = o.Bestellnummer,
            Auftragsnummer = o.Auftragsnummer,
            Kostenstelle = o.Kostenstelle,
            Waehrung = o.Waehrung,
            Vorauszahlung = -o.Vorauszahlung,
            ZahlungszielTage = 0,
            Betreff = $"Storno zu {ERechnung.Core.Texte.Platzhalter.Belegartname(o.Art)} {o.Nummer}",
            Kopftext = $"Hiermit stornieren wir unsere {ERechnung.Core.Texte.Platzhalter.Belegartname(o.Art)} {o.Nummer} vom {o.Datum:dd.MM.yyyy} vollständig.",
            Fusstext = "Bereits gezahlte Beträge werden erstattet bzw. verrechnet.",
            Zahlungstext = "Bereits gezahlte Beträge werden erstattet bzw. verrechnet.",
        };
        EmpfaengerKopieren(o, storno);   // der Empfänger der Stornorechnung ist der der Rechnung
        // Die Zeilen übernommen, Leistungszeilen mit umgekehrtem Vorzeichen.
        foreach (var p in o.Positionen.OrderBy(p => p.Reihenfolge))
        {
            // Every position is copied in its original order, but only Leistung positions get
            // their quantity negated; a quantity of 3 becomes -3, while other position kinds keep
            // their values.
            var k = Kopie(p);
            if (k.Art == Positionsart.Leistung) k.Menge = -k.Menge;
            storno.Positionen.Add(k);
        }
        // Saving first gives the cancellation invoice an Id for finalization; the finalized
        // instance replaces the local one, so storno.Nummer in the log entry is the assigned
        // number.
        storno = await BelegSpeichernAsync(storno, ct);
        storno = await _festschreibung.FestschreibenAsync(storno.Id, ct);
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // The original is loaded tracked in a new context, and SingleAsync throws if it no
            // longer exists, after the cancellation invoice is already finalized.
            var beleg = await db.Belege.SingleAsync(x => x.Id == o.Id, ct);
            beleg.StorniertDurchBelegId = storno.Id;
            beleg.Status = Belegstatus.Storniert;
            // For partial and final invoices, AbschlaegeFreigebenAsync gets the same context, and
            // a final invoice's project has Schlussgerechnet set to false. All of this is saved by
            // the single SaveChangesAsync together with the original's new status.
            if (o.Art is Belegart.Abschlagsrechnung or Belegart.Schlussrechnung)
            {
                await AbschlaegeFreigebenAsync(db, o.Id, ct);
                if (o.Art == Belegart.Schlussrechnung && o.ProjektId is int pid)
                    (await db.Projekte.SingleAsync(p => p.Id == pid, ct)).Schlussgerechnet = false;
            }
            await db.SaveChangesAsync(ct);
        }
        await _protokoll.SchreibeAsync(nameof(Beleg), o.Id, Protokollaktion.Storniert, $"{o.Nummer} storniert durch {storno.Nummer}", ct);
        Beleg? kopie = null;
        if (kopieAnlegen)
        {
            // The copy keeps the original's type; Single() throws unless the duplication yields
            // exactly one document.
            var v = await DuplizierenAsync(o.Id, o.Art, new Vorgabe<int?>(null), false, ct);
            kopie = v.Belege.Single();
        }
        return new Korrekturergebnis(await BelegLadenAsync(storno.Id, ct), kopie);
    }

    /// <summary>Manuelles Setzen des Status – nur für Angebote und die dafür
    /// vorgesehenen Werte.</summary>
    public async Task BelegstatusSetzenAsync(int belegId, Belegstatus status, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        var beleg = await BelegLadenAsync(belegId, ct);
        // Only quotes pass: Angenommen and Abgelehnt are always allowed, while Festgeschrieben and
        // Versandt are allowed only once the quote is finalized. Every other combination throws
        // before anything is written.
        if (!(beleg.Art == Belegart.Angebot && status is Belegstatus.Angenommen or Belegstatus.Abgelehnt)
            && !(beleg.Art == Belegart.Angebot
                && status is Belegstatus.Festgeschrieben or Belegstatus.Versandt
                && beleg.IstFestgeschrieben))
            throw new InvalidOperationException(
                $"Der Status „{status}“ kann für {ERechnung.Core.Texte.Platzhalter.Belegartname(beleg.Art)} nicht manuell gesetzt werden.");
        await StatusSchreibenAsync(belegId, status, ct);
    }

    /// <summary>Statuswert fortschreiben und die Änderung protokollieren; ist der
    /// Status bereits gesetzt, geschieht nichts.</summary>
    private async Task StatusSchreibenAsync(int belegId, Belegstatus status, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var beleg = await db.Belege.SingleAsync(x => x.Id == belegId, ct);
        // An unchanged status returns early, so neither a save nor a log entry happens.
        if (beleg.Status == status) return;
        var alt = beleg.Status;
        beleg.Status = status;
        await db.SaveChangesAsync(ct);
        // The log entry is written only after the save succeeds and records the old and new
        // status.
        await _protokoll.SchreibeAsync(nameof(Beleg), belegId, Protokollaktion.Geaendert, $"Status {alt} → {status}", ct);
    }

    /// <summary>
    /// Gathers three groups into one list, labelled by group: documents pointing at belegId through
    /// any of four link fields, and delivery-note links in both directions. The list is not
    /// de-duplicated, so a document found by several queries appears several times.
    /// </summary>
    public async Task<List<Belegverweis>> VerknuepfungenAsync(int belegId, CancellationToken ct = default)
    {
        // Jede Verknüpfungsart einzeln geladen (kleine Mengen; klare Grenze).
        using var db = await _factory.CreateDbContextAsync(ct);
        var liste = new List<Belegverweis>();
        void Hinzu(string art, List<Beleg> gefunden)
        {
            foreach (var b in gefunden) liste.Add(new Belegverweis(art, b.Id, b.Nummer, b.Art, b.Datum, b.Status));
        }
        var klassisch = await db.Belege.Where(b =>
            b.BezugBelegId == belegId || b.StorniertDurchBelegId == belegId
            || b.VerrechnetInBelegId == belegId || b.NachtragZuLiterId == belegId).ToListAsync(ct);
        Hinzu("über Kreuz", klassisch);
        var von = await db.LieferscheinVerknuepfungen.Where(v => v.LieferscheinId == belegId)
            .Select(v => v.Beleg!).ToListAsync(ct);
        Hinzu("Verknüpfung von", von);
        var nach = await db.LieferscheinVerknuepfungen.Where(v => v.BelegId == belegId)
            .Select(v => v.Lieferschein!).ToListAsync(ct);
        Hinzu("Verknüpfung nach", nach);
        return liste;
    }

    /// <summary>Angemeldeter Benutzer – Grundlage der Rechteprüfung.</summary>
    public Benutzer Benutzer { get; }

    /// <summary>Öffentlicher Schlüssel zur Prüfung der Lizenzserver-Signatur.</summary>
    public string Lizenzpruefschluessel { get; init; } = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMIZNeVrS7jmO1AH3HI7HGI+VQu8HSArtVf4z/7y1lIveZXcnDVxhUQ11G3CiaMg/4XjzgxZacWxuiuP0EahIsg==";

    public ILizenzserver Lizenzserver { get; init; } = Onlinelizenz.Standard;

    public string Installation { get; init; } = Installationskennung.Aktuell;

    public IMailVersand MailVersand { get; init; } = new MailVersandWeiche(null, null, null);

    /// <summary>
    /// One BenutzerKontext is shared by the audit log and the finalization service. Without a time
    /// provider the system clock is used, which fixes Heute for cancellation dates and counter
    /// periods.
    /// </summary>
    public LokalerDatenzugriff(IDbContextFactory<ERechnungDbContext> factory, Benutzer benutzer, TimeProvider? zeit = null)
    {
        _factory = factory;
        _zeit = zeit ?? TimeProvider.System;
        Benutzer = benutzer;
        var kontext = new BenutzerKontext(benutzer);
        _protokoll = new LokalesProtokoll(factory, kontext, _zeit);
        _festschreibung = new Festschreibung(factory, new LokaleNummernvergabe(factory), _protokoll, kontext, _zeit);
    }

    private void Pruefe(Recht r) => Rechte.Pruefe(Benutzer.Rolle, r);

    /// <summary>
    /// Local calendar date from the time provider; tests can pass their own TimeProvider to control
    /// it.
    /// </summary>
    private DateOnly Heute => DateOnly.FromDateTime(_zeit.GetLocalNow().DateTime);

    /// <summary>
    /// Queries are read-only. For Kunde the plain set is replaced by one that includes contact
    /// persons and addresses; the cast through object is needed because T equals Kunde only at run
    /// time.
    /// </summary>
    private static IQueryable<T> Abfrage<T>(ERechnungDbContext db) where T : Entitaet
    {
        IQueryable<T> q = db.Set<T>().AsNoTracking();
        if (typeof(T) == typeof(Kunde))
            q = (IQueryable<T>)(object)db.Kunden.AsNoTracking().Include(k => k.Ansprechpartner).Include(k => k.Anschriften);
        return q;
    }

    /// <summary>
    /// Results are ordered by Id. Number ranges then receive the counter of the current period,
    /// because the stored NaechsteNummer is not the live value.
    /// </summary>
    public async Task<List<T>> ListeAsync<T>(CancellationToken ct = default) where T : Entitaet
    {
        Pruefe(RechtFür(typeof(T)));
        using var db = await _factory.CreateDbContextAsync(ct);
        var liste = await Abfrage<T>(db).OrderBy(e => e.Id).ToListAsync(ct);
        // Nummernkreis: der fortzuschreibende Zähler steht in Nummernzaehler (je
        // Zeitraum) – sein aktueller Stand wird für die Anzeige eingetragen.
        if (liste is List<Nummernkreis> kreise)
            await AktuelleZaehlerAsync(db, kreise, ct);
        return liste;
    }

    /// <summary>Kundennummer ohne Leerzeichen; besteht sie aus 1 bis 9 Ziffern, ist die
    /// Debitorennummer ihre Zahl, sonst bleibt sie leer.</summary>
    private static void KundennummerUebernehmen(Kunde k)
    {
        // Spaces are removed, then the digit rule applies: " 12 345 " becomes "12345" with debtor
        // number 12345. "K-100" and ten-digit numbers give null; the nine-digit limit keeps
        // long.Parse in range.
        k.Kundennummer = (k.Kundennummer ?? "").Replace(" ", "").Trim();
        k.Debitorennummer = k.Kundennummer.Length is > 0 and <= 9
                            && k.Kundennummer.All(char.IsAsciiDigit)
            ? long.Parse(k.Kundennummer, CultureInfo.InvariantCulture) : null;
    }

    public async Task<string> NaechsteKundennummerAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.StammdatenAendern);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Takes the highest debtor number among non-sample customers; with none, or only null
        // values, 10000 is used. The result is never below 10001: a maximum of 10500 gives
        // "10501", and a maximum of 42 gives "10001".
        var vorhanden = await db.Kunden.Where(k => !k.IstMuster).MaxAsync(k => k.Debitorennummer, ct) ?? 10000;
        var naechste = Math.Max(10001, vorhanden + 1);
        return naechste.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The message is chosen by the entry's runtime type; any other type gets the generic key
    /// message.
    /// </summary>
    private static string EindeutigText(Entitaet e) => e switch
    {
        Kunde => "Kundennummer oder Debitorennummer ist bereits vergeben.",
        Nummernkreis => "Für diese Belegart gibt es bereits einen Nummernkreis.",
        _ => "Ein Eintrag mit diesem Schlüssel existiert bereits.",
    };

    // Speichern; ein Schlüsselkonflikt wird als verständliche Meldung weitergegeben
    private static async Task StandardEindeutigAsync(ERechnungDbContext db, Entitaet e, CancellationToken ct)
    {
        // Any DbUpdateException is reported as a uniqueness conflict, after the change tracker is
        // cleared.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { db.ChangeTracker.Clear(); throw new InvalidOperationException(EindeutigText(e)); }
    }

    /// <summary>Trägt je Kreis den Zählerstand des aktuellen Zeitraums ein (1, wenn
    /// für den Zeitraum noch kein Zähler besteht).</summary>
    private async Task AktuelleZaehlerAsync(ERechnungDbContext db, IEnumerable<Nummernkreis> kreise, CancellationToken ct)
    {
        foreach (var k in kreise)
        {
            // The period comes from the reset rule and today's date. Without a counter row for
            // that period, 1 is shown. Entries here are untracked, so the assignment is display
            // only.
            var z = Nummernformat.Zeitraum(k.Ruecksetzung, Heute);
            k.NaechsteNummer = (await db.Nummernzaehler
                .Where(x => x.NummernkreisId == k.Id && x.Zeitraum == z)
                .Select(x => (long?)x.NaechsteNummer).SingleOrDefaultAsync(ct)) ?? 1;
        }
    }

    /// <summary>
    /// Documents, their positions and users are rejected with their own messages. All other types
    /// must be listed in Stammdatentypen, and Formularlayout is accepted only for deletion.
    /// </summary>
    private static void NurStammdaten(Type t, bool loeschen)
    {
        if (t == typeof(Beleg) || t == typeof(Belegposition))
            throw new NotSupportedException("Belege über BelegSpeichernAsync speichern.");
        if (t == typeof(Benutzer))
            throw new NotSupportedException("Benutzer über die Benutzerverwaltung ändern.");
        // Formularlayout: über den allgemeinen Weg nur Löschen
        if (!Stammdatentypen.Contains(t) || (!loeschen && t == typeof(Formularlayout)))
            throw new NotSupportedException(t.Name + " kann nur über die zugehörige Fachfunktion erfasst werden " +
                "(GoBD: Zahlungen, Protokolle und Versionen sind unveränderbar).");
    }

    public async Task<T?> LadeAsync<T>(int id, CancellationToken ct = default) where T : Entitaet
    {
        Pruefe(RechtFür(typeof(T)));
        using var db = await _factory.CreateDbContextAsync(ct);
        var e = await Abfrage<T>(db).SingleOrDefaultAsync(x => x.Id == id, ct);
        // A single number range gets its current-period counter filled in, as in the list.
        if (e is Nummernkreis k) await AktuelleZaehlerAsync(db, [k], ct);
        return e;
    }

    /// <summary>
    /// Id 0 means insert; any other Id updates the stored entry, which must exist, or SingleAsync
    /// throws.
    /// </summary>
    public async Task<T> SpeichernAsync<T>(T eintrag, CancellationToken ct = default) where T : Entitaet
    {
        Pruefe(RechtFür(typeof(T)));
        NurStammdaten(typeof(T), false);
        using var db = await _factory.CreateDbContextAsync(ct);
        if (eintrag.Id == 0)
        {
            // Neuer Nummernkreis: der Zähler beginnt bei 1.
            if (eintrag is Nummernkreis kNeu)
            {
                // A new number range always starts at 1, whatever the caller sent.
                kNeu.NaechsteNummer = 1;
            }
            // Kundennummer bereinigen, Debitorennummer aus der Zahl
            if (eintrag is Kunde kd)
                KundennummerUebernehmen(kd);
            db.Add(eintrag);
        }
        else
        {
            // vorhandenen Eintrag laden
            var vorhanden = await Abfrage<T>(db).SingleAsync(x => x.Id == eintrag.Id, ct);
            if (vorhanden is Kunde kv)
            {
                // The incoming contact persons and addresses are rebuilt with CopyNew, and stored
                // children not contained in these lists go to RemoveRange.
                var ap = ((Kunde)(Entitaet)eintrag).Ansprechpartner.Select(CopyNew).ToList();
                var anschriften = ((Kunde)(Entitaet)eintrag).Anschriften.Select(CopyNew).ToList();
                // The stored customer number is kept, then written back after the transfer, so the
                // debtor number is derived from the stored number, not the submitted one.
                var felder = kv.Kundennummer;
                db.RemoveRange(kv.Ansprechpartner.Except(ap));        // gelöschte Einträge entfernen
                db.RemoveRange(kv.Anschriften.Except(anschriften));
                Wert.Übertragen(eintrag, vorhanden);
                kv.Ansprechpartner = ap;
                kv.Anschriften = anschriften;
                // Die Kundennummer bleibt beim Ändern unverändert.
                kv.Kundennummer = felder;
                KundennummerUebernehmen(kv);
            }
            else
            {
                // The incoming company is given the stored values of these four fields before the
                // transfer.
                if (eintrag is Unternehmen un2)
                {
                    var ol = vorhanden as Unternehmen;
                    if (ol is not null)
                    {
                        un2.BlattMd5 = ol.BlattMd5;
                        un2.MailLastFetch = ol.MailLastFetch;
                        un2.LoeschsperreMinuten = ol.LoeschsperreMinuten;
                        un2.ErsterStapelverarbeitungAm = ol.ErsterStapelverarbeitungAm;
                    }
                }
                Wert.Übertragen(eintrag, vorhanden);
            }
        }
        // Key conflicts on insert or update surface as the type-specific message from
        // EindeutigText.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { db.ChangeTracker.Clear(); throw new InvalidOperationException(EindeutigText(eintrag)); }
        // Reloads through LadeAsync, which checks rights again and fills the live counter for
        // number ranges.
        return (await LadeAsync<T>(eintrag.Id, ct))!;
    }

    /// <summary>
    /// Writes the range's NaechsteNummer into the current period's counter row. Without a row and a
    /// value of 1 or less, nothing is stored; with no row and 57, a row holding 57 is added. An
    /// existing row already at that value is not saved again.
    /// </summary>
    private async Task ZaehlerSetzenAsync(ERechnungDbContext db, Nummernkreis k, CancellationToken ct)
    {
        var z = Nummernformat.Zeitraum(k.Ruecksetzung, Heute);
        var zaehler = await db.Nummernzaehler.SingleOrDefaultAsync(x => x.NummernkreisId == k.Id && x.Zeitraum == z, ct);
        if (zaehler is null && k.NaechsteNummer <= 1) return;       // nichts zu sichern
        if (zaehler is null)
            db.Nummernzaehler.Add(zaehler = new Nummernzaehler { NummernkreisId = k.Id, Zeitraum = z });
        if (zaehler.NaechsteNummer == k.NaechsteNummer && zaehler.Id != 0) return;
        zaehler.NaechsteNummer = k.NaechsteNummer;
        await db.SaveChangesAsync(ct);
    }
}
