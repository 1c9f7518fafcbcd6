using System.Linq.Expressions;
using ERechnung.Core.Dienste;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Arbeitet direkt gegen die Datenbankdatei. Das Protokoll kommt aus
/// <see cref="ERechnung.Data.Dienste.LokalesProtokoll"/>, die Festschreibung aus
/// <see cref="Festschreibung"/>.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public LokalerDatenzugriff(IDbContextFactory<ERechnungDbContext> factory, Benutzer benutzer, TimeProvider? zeit = null)
    {
        _factory = factory;
        _zeit = zeit ?? TimeProvider.System;
        Benutzer = benutzer;
        var kontext = new BenutzerKontext(benutzer);
        _protokoll = new LokalesProtokoll(factory, kontext, _zeit);
        _festschreibung = new Festschreibung(factory, new LokaleNummernvergabe(factory), _protokoll, kontext, _zeit);
    }

    public Benutzer Benutzer { get; }
    void Pruefe(Recht r) => Rechte.Pruefe(Benutzer.Rolle, r);

    /// <inheritdoc />
    /// <remarks>
    /// Der Prüfschlüssel ist fest im Programm hinterlegt.
    /// </remarks>
    public string Lizenzpruefschluessel { get; init; } = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMIZNeVrS7jmO1AH3HI7HGI+VQu8HSArtVf4z/7y1lIveZXcnDVxhUQ11G3CiaMg/4XjzgxZacWxuiuP0EahIsg==";

    /// <summary>
    /// Der Lizenzserver; standardmäßig <see cref="Onlinelizenz.Standard"/>.
    /// </summary>
    public ILizenzserver Lizenzserver { get; init; } = Onlinelizenz.Standard;

    /// <summary>
    /// Kennung dieser Installation (<see cref="Installationskennung"/>).
    /// </summary>
    public string Installation { get; init; } = Installationskennung.Aktuell;

    /// <summary>Verschickt die Rechnung (<see cref="IDatenzugriff.RechnungEmailenAsync"/>).</summary>
    public ERechnung.Mail.IMailVersand MailVersand { get; init; } = new ERechnung.Mail.MailVersandWeiche(null, null, null);

    DateOnly Heute => DateOnly.FromDateTime(_zeit.GetLocalNow().DateTime);

    static IQueryable<T> Abfrage<T>(ERechnungDbContext db) where T : Entitaet
    {
        IQueryable<T> q = db.Set<T>().AsNoTracking();
        if (typeof(T) == typeof(Kunde))
            q = (IQueryable<T>)(object)db.Kunden.AsNoTracking()
                .Include(k => k.Ansprechpartner).Include(k => k.Anschriften);
        return q;
    }

    public async Task<List<T>> ListeAsync<T>(CancellationToken ct = default) where T : Entitaet
    {
        Pruefe(Rechte.ZumLesen(typeof(T)));
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await Abfrage<T>(db).ToListAsync(ct);
    }

    async Task AktuelleZaehlerAsync(ERechnungDbContext db, IEnumerable<Nummernkreis> kreise, CancellationToken ct)
    {
        foreach (var k in kreise)
        {
            var zeitraum = Nummernformat.Zeitraum(k.Ruecksetzung, Heute);
            k.NaechsteNummer = await db.Nummernzaehler
                .Where(z => z.NummernkreisId == k.Id && z.Zeitraum == zeitraum)
                .Select(z => (long?)z.NaechsteNummer)
                .SingleOrDefaultAsync(ct) ?? 1;
        }
    }

    public async Task<T?> LadeAsync<T>(int id, CancellationToken ct = default) where T : Entitaet
    {
        Pruefe(Rechte.ZumLesen(typeof(T)));
        await using var db = await _factory.CreateDbContextAsync(ct);
        if (typeof(T) == typeof(Beleg))
        {
            var beleg = await BelegLesen(db).Where(b => b.Id == id).SingleOrDefaultAsync(ct);
            return (T?)(Entitaet?)beleg;
        }
        return await Abfrage<T>(db).Where(e => e.Id == id).SingleOrDefaultAsync(ct);
    }

    public async Task<T> SpeichernAsync<T>(T eintrag, CancellationToken ct = default) where T : Entitaet
    {
        if (eintrag is Beleg or Belegposition) throw new NotSupportedException("Belege über BelegSpeichernAsync speichern.");
        if (eintrag is Benutzer) throw new NotSupportedException("Benutzer über die Benutzerverwaltung ändern.");
        Pruefe(Rechte.ZumSchreiben(typeof(T)));

        if (eintrag is Kunde neuKunde) KundennummerUebernehmen(neuKunde);
        if (eintrag is Kunde kundeNeu)
        {
            // Ob ein Kunde der Musterkunde ist, bestimmt allein die Datenbank; Änderungen an ihm
            // werden abgewiesen.
            await using var dbm = await _factory.CreateDbContextAsync(ct);
            kundeNeu.IstMuster = kundeNeu.Id > 0
                && await dbm.Kunden.AsNoTracking().Where(x => x.Id == kundeNeu.Id).Select(x => x.IstMuster).SingleOrDefaultAsync(ct);
            if (kundeNeu.IstMuster && !Musterkunde.IstUnveraendert(kundeNeu))
                throw new EingabeFehlerException(["Name und Anschrift des Musterkunden sind fest vorgegeben und können nicht geändert werden."]);
        }
        var fehler = Validiere(eintrag);
        if (fehler.Count > 0) throw new EingabeFehlerException(fehler);

        await using var db = await _factory.CreateDbContextAsync(ct);
        var neu = eintrag.Id == 0;
        if (eintrag is Kunde kunde)
        {
            var belegt = await db.Kunden.AsNoTracking()
                .Where(x => x.Id != kunde.Id && x.Kundennummer == kunde.Kundennummer)
                .Select(x => x.Firmenname ?? x.Vorname + " " + x.Nachname).FirstOrDefaultAsync(ct);
            if (belegt is not null)
                throw new EingabeFehlerException(
                    [$"Die Kundennummer {kunde.Kundennummer} ist bereits an „{belegt.Trim()}“ vergeben. Bei einer Namens- oder Adressänderung bitte beim bestehenden Kunden „Anschrift ändern ab …“ verwenden."]);

            if (!neu)
            {
                var behalten = kunde.Ansprechpartner.Where(a => a.Id != 0).Select(a => a.Id).ToList();
                db.Ansprechpartner.RemoveRange(
                    await db.Ansprechpartner.Where(a => a.KundeId == kunde.Id && !behalten.Contains(a.Id)).ToListAsync(ct));
                var anschriften = kunde.Anschriften.Where(a => a.Id != 0).Select(a => a.Id).ToList();
                db.Kundenanschriften.RemoveRange(
                    await db.Kundenanschriften.Where(a => a.KundeId == kunde.Id && !anschriften.Contains(a.Id)).ToListAsync(ct));
            }
        }
        await StandardEindeutigAsync(db, eintrag, ct);
        if (neu) db.Add(eintrag); else db.Update(eintrag);
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { throw new InvalidOperationException("Der Datensatz wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden."); }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) ?? false)
        { throw new EingabeFehlerException([EindeutigText(eintrag)]); }

        if (eintrag is Nummernkreis kreis) await ZaehlerSetzenAsync(db, kreis, ct);

        // Das Standardkonto wird als Bankverbindung der Firma übernommen.
        if (eintrag is Bankkonto standardkonto && standardkonto.Standard)
            await db.Firmen.ExecuteUpdateAsync(u => u
                .SetProperty(x => x.Bankname, standardkonto.Bankname)
                .SetProperty(x => x.Iban, standardkonto.Iban)
                .SetProperty(x => x.Bic, standardkonto.Bic), ct);

        await _protokoll.SchreibeAsync(typeof(T).Name, eintrag.Id, neu ? Protokollaktion.Erstellt : Protokollaktion.Geaendert, null, ct);
        return eintrag;
    }

    async Task ZaehlerSetzenAsync(ERechnungDbContext db, Nummernkreis k, CancellationToken ct)
    {
        // Ohne Zähler und ohne vorgemerkten Anfangswert gibt es nichts zu tun.
        var zeitraum = Nummernformat.Zeitraum(k.Ruecksetzung, Heute);
        var zaehler = await db.Nummernzaehler.SingleOrDefaultAsync(x => x.NummernkreisId == k.Id && x.Zeitraum == zeitraum, ct);
        if (zaehler is null && k.NaechsteNummer <= 1) return;
        zaehler ??= db.Nummernzaehler.Add(new Nummernzaehler { NummernkreisId = k.Id, Zeitraum = zeitraum }).Entity;
        if (zaehler.NaechsteNummer == k.NaechsteNummer && zaehler.Id != 0) return;
        zaehler.NaechsteNummer = k.NaechsteNummer;
        await db.SaveChangesAsync(ct);
    }

    static string EindeutigText(Entitaet e) => e switch
    {
        Kunde => "Kundennummer oder Debitorennummer ist bereits vergeben.",
        Nummernkreis => "Für diese Belegart gibt es bereits einen Nummernkreis.",
        _ => "Ein Eintrag mit diesem Schlüssel existiert bereits."
    };

    static void KundennummerUebernehmen(Kunde k)
    {
        k.Kundennummer = (k.Kundennummer ?? "").Replace(" ", "").Trim();
        k.Debitorennummer = k.Kundennummer.Length is > 0 and <= 9 && k.Kundennummer.All(char.IsAsciiDigit)
            ? long.Parse(k.Kundennummer, System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    public async Task<Korrekturergebnis> KorrigierenAsync(int originalId, bool kopieAnlegen, CancellationToken ct = default)
    {
        Pruefe(Recht.Duplizieren); // ein Storno ist eine Kopie des Originals
        var original = await BelegLadenAsync(originalId, ct);
        await LizenzPruefenAsync(original.IstMuster, original.KundeId, null, ct);
        if (!original.IstFestgeschrieben) throw new InvalidOperationException("Entwürfe werden direkt bearbeitet oder gelöscht – ein Storno ist nur für festgeschriebene Belege nötig.");
        if (!original.IstRechnungsbeleg || original.Art == Belegart.Storno)
            throw new InvalidOperationException(Platzhalter.Belegartname(original.Art) + " können nicht storniert werden.");
        if (original.StorniertDurchBelegId is not null || original.Status == Belegstatus.Storniert)
            throw new InvalidOperationException(original.Nummer + " ist bereits storniert.");
        if (original.VerrechnetInBelegId is not null)
            throw new InvalidOperationException(original.Nummer + " ist bereits in einer Schlussrechnung verrechnet – bitte zuerst die Schlussrechnung stornieren.");

        // Die Storno-Rechnung ist ein eigener Beleg mit umgekehrten Vorzeichen.
        var storno = new Beleg
        {
            Art = Belegart.Storno, IstMuster = original.IstMuster, Datum = Heute,
            BezugBelegId = original.Id, ProjektId = original.ProjektId,
            LeistungsdatumVon = original.LeistungsdatumVon ?? original.Datum, LeistungsdatumBis = original.LeistungsdatumBis,
            Bestellnummer = original.Bestellnummer, Auftragsnummer = original.Auftragsnummer, Kostenstelle = original.Kostenstelle,
            Waehrung = original.Waehrung,
            Vorauszahlung = -original.Vorauszahlung,
            ZahlungszielTage = 0,
            Betreff = "Storno zu " + Platzhalter.Belegartname(original.Art) + " " + original.Nummer,
            Kopftext = $"Hiermit stornieren wir unsere {Platzhalter.Belegartname(original.Art)} {original.Nummer} vom {original.Datum:dd.MM.yyyy} vollständig.",
            Fusstext = "Bereits gezahlte Beträge werden erstattet bzw. verrechnet.",
            Zahlungstext = "Bereits gezahlte Beträge werden erstattet bzw. verrechnet."
        };
        EmpfaengerKopieren(original, storno);
        foreach (var p in original.Positionen.OrderBy(p => p.Reihenfolge))
        {
            var kopie = Kopie(p);
            if (kopie.Art == Positionsart.Artikel) kopie.Menge = -kopie.Menge;
            storno.Positionen.Add(kopie);
        }

        storno = await BelegSpeichernAsync(storno, ct);
        storno = await _festschreibung.FestschreibenAsync(storno.Id, ct);

        await using var db = await _factory.CreateDbContextAsync(ct);
        var beleg = await db.Belege.SingleAsync(x => x.Id == original.Id, ct);
        beleg.StorniertDurchBelegId = storno.Id;
        beleg.Status = Belegstatus.Storniert;
        // Bei einer stornierten Anzahlungs- oder Abschlagsrechnung werden die Abschläge wieder
        // freigegeben.
        if (original.Art is Belegart.Anzahlungsrechnung or Belegart.Abschlagsrechnung)
        {
            await AbschlaegeFreigebenAsync(db, original.Id, ct);
            if (original.Art == Belegart.Anzahlungsrechnung && original.ProjektId is { } freiProjektId)
                (await db.Projekte.SingleAsync(p => p.Id == freiProjektId, ct)).Schlussgerechnet = false;
        }
        await db.SaveChangesAsync(ct);

        await _protokoll.SchreibeAsync(nameof(Beleg), original.Id, Protokollaktion.Korrigiert,
            original.Nummer + " storniert durch " + storno.Nummer, ct);

        Beleg? kopie = null;
        if (kopieAnlegen)
        {
            var dup = await DuplizierenAsync(original.Id, original.Art, [null], false, ct);
            kopie = dup.Belege.Single();
        }
        return new Korrekturergebnis(await BelegLadenAsync(storno.Id, ct), kopie);
    }

    public async Task BelegstatusSetzenAsync(int belegId, Belegstatus status, CancellationToken ct = default)
    {
        Pruefe(Recht.Bearbeiten);
        var b = await BelegLadenAsync(belegId, ct);
        var zulaessig = b.Art == Belegart.Bestellung && status is Belegstatus.Bestellt or Belegstatus.Geliefert
                     || b.Art == Belegart.Bestellung && status is Belegstatus.Entwurf or Belegstatus.Festgeschrieben
                     && b.IstFestgeschrieben;
        if (!zulaessig)
            throw new InvalidOperationException($"Der Status „{status}“ kann für {Platzhalter.Belegartname(b.Art)} nicht manuell gesetzt werden.");
        await StatusSchreibenAsync(belegId, status, ct);
    }

    async Task StatusSchreibenAsync(int belegId, Belegstatus status, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var beleg = await db.Belege.SingleAsync(x => x.Id == belegId, ct);
        if (beleg.Status != status)
        {
            var alt = beleg.Status;
            beleg.Status = status;
            await db.SaveChangesAsync(ct);
            await _protokoll.SchreibeAsync(nameof(Beleg), belegId, Protokollaktion.Geaendert, $"Status {alt} → {status}", ct);
        }
    }

    public async Task<List<Belegverweis>> VerknuepfungenAsync(int belegId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ergebnis = new List<Belegverweis>();

        var vorgang = (await db.Belege.AsNoTracking().Where(b => b.Id == belegId)
            .Select(b => new { b.ProjektId, b.BezugBelegId })
            .SingleOrDefaultAsync(ct)) ?? throw new EntityNotFoundException(nameof(Beleg), belegId);

        // Derselbe Vorgang: alle Belege des Projekts (ohne projektlose Belege wie Serien-
        // Rechnungen). Projektlose Belege kennen nur den direkten Vorgänger.
        if (vorgang.ProjektId is int projektId)
            ergebnis.AddRange(await db.Belege.AsNoTracking()
                .Where(b => b.ProjektId == projektId && b.Id != belegId)
                .OrderBy(b => b.Datum).ThenBy(b => b.Nummer)
                .Select(b => new Belegverweis(b.Id, b.Art,
                    (b.IstFestgeschrieben ? "Fibu " : "Entwurf ") + " " + b.Nummer))
                .ToListAsync(ct));
        else if (vorgang.BezugBelegId is int vorgaengerId)
            ergebnis.AddRange(await db.Belege.AsNoTracking().Where(b => b.Id == vorgaengerId)
                .Select(b => new Belegverweis(b.Id, b.Art, (b.IstFestgeschrieben ? "Fibu " : "Entwurf ")  + " " + b.Nummer))
                .ToListAsync(ct));

        return ergebnis;
    }
}
