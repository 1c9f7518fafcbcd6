/*
 * Holds the shared setup of the partial data-access class: wiring, the permission check, today's
 * date, and helpers for queries, number counters and customer numbers. The constructor builds one
 * user context and passes it, with the same factory and clock, to the audit log and to the commit
 * service. The commit service also gets its own number allocator. Counter helpers read or write
 * the counter row of a number range for the reset period that contains today.
 */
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
        // Without a clock the system time is used. Heute and the timestamps elsewhere derive from
        // this value.
        _zeit = zeit ?? TimeProvider.System;
        Benutzer = benutzer;
        var kontext = new BenutzerKontext(benutzer);
        _protokoll = new LokalesProtokoll(factory, kontext, _zeit);
        _festschreibung = new Festschreibung(factory, new LokaleNummernvergabe(factory), _protokoll, kontext, _zeit);
    }

    public Benutzer Benutzer { get; }
    /// <summary>
    /// Checks the role of the user given at construction. The shown operations call it before
    /// opening a context.
    /// </summary>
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

    /// <summary>Verschickt die Rechnung (<see cref="IDatenzugriff.VersendenAsync"/>).</summary>
    public ERechnung.Mail.IMailVersand MailVersand { get; init; } = new ERechnung.Mail.MailVersandWeiche(null, null, null);

    /// <summary>
    /// Uses the local date, so counter periods follow local time.
    /// </summary>
    DateOnly Heute => DateOnly.FromDateTime(_zeit.GetLocalNow().DateTime);

    static IQueryable<T> Abfrage<T>(ERechnungDbContext db) where T : Entitaet
    {
        // Queries are untracked. For customers, the query is swapped for one that also loads
        // contacts and addresses, and the cast through object lets the compiler accept it as
        // IQueryable<T>.
        IQueryable<T> q = db.Set<T>().AsNoTracking();
        if (typeof(T) == typeof(Kunde))
            q = (IQueryable<T>)(object)db.Kunden.AsNoTracking()
                .Include(k => k.Ansprechpartner).Include(k => k.Anschriften);
        return q;
    }

    async Task AktuelleZaehlerAsync(ERechnungDbContext db, IEnumerable<Nummernkreis> kreise, CancellationToken ct)
    {
        foreach (var k in kreise)
        {
            var zeitraum = Nummernformat.Zeitraum(k.Ruecksetzung, Heute);
            // Overwrites each range's next number with the stored counter of the current period,
            // or 1 when none exists. Two counters for the same period make SingleOrDefaultAsync
            // throw.
            k.NaechsteNummer = await db.Nummernzaehler
                .Where(z => z.NummernkreisId == k.Id && z.Zeitraum == zeitraum)
                .Select(z => (long?)z.NaechsteNummer)
                .SingleOrDefaultAsync(ct) ?? 1;
        }
    }

    async Task ZaehlerSetzenAsync(ERechnungDbContext db, Nummernkreis k, CancellationToken ct)
    {
        // Ohne Zähler und ohne vorgemerkten Anfangswert gibt es nichts zu tun.
        var zeitraum = Nummernformat.Zeitraum(k.Ruecksetzung, Heute);
        var zaehler = await db.Nummernzaehler.SingleOrDefaultAsync(x => x.NummernkreisId == k.Id && x.Zeitraum == zeitraum, ct);
        // A range with no stored counter and a next number of 1 or lower is left without a row,
        // since 1 is the default anyway.
        if (zaehler is null && k.NaechsteNummer <= 1) return;
        zaehler ??= db.Nummernzaehler.Add(new Nummernzaehler { NummernkreisId = k.Id, Zeitraum = zeitraum }).Entity;
        // An existing counter already holding the value is not saved again. A newly added counter
        // has Id 0 and is always saved.
        if (zaehler.NaechsteNummer == k.NaechsteNummer && zaehler.Id != 0) return;
        zaehler.NaechsteNummer = k.NaechsteNummer;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Chooses the message for a duplicate-key error by entity type.
    /// </summary>
    static string EindeutigText(Entitaet e) => e switch
    {
        Kunde => "Kundennummer oder Debitorennummer ist bereits vergeben.",
        Nummernkreis => "Für diese Belegart gibt es bereits einen Nummernkreis.",
        _ => "Ein Eintrag mit diesem Schlüssel existiert bereits."
    };

    static void KundennummerUebernehmen(Kunde k)
    {
        // Spaces are removed, so " 10 01 " becomes "1001".
        k.Kundennummer = (k.Kundennummer ?? "").Replace(" ", "").Trim();
        // A debtor number is derived only from 1 to 9 ASCII digits, so "1001" gives 1001. "K-12"
        // or ten digits give null, and nine digits always fit a long.
        k.Debitorennummer = k.Kundennummer.Length is > 0 and <= 9 && k.Kundennummer.All(char.IsAsciiDigit)
            ? long.Parse(k.Kundennummer, System.Globalization.CultureInfo.InvariantCulture) : null;
    }
}
