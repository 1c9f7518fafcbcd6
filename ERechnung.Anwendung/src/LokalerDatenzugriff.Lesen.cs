/*
 * Reads single records and whole tables from the local database, calling Pruefe with Recht.Lesen
 * before any context is opened. Each call creates its own context from _factory and disposes it on
 * return. Number ranges get their counters filled while that context is still open. The generic
 * methods refuse Beleg and Benutzer. A helper gathers a dunning notice's finalized referenced
 * documents, sorted by date.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// <see cref="IDatenzugriff"/> gegen die lokale SQLite-Datei.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    private static async Task<List<Beleg>> GemahnteRechnungenAsync(
        Beleg mahnung, ERechnungDbContext db, CancellationToken ct)
    {
        // Any other document type gives an empty list without touching the database.
        if (mahnung.Art != Belegart.Mahnung) return new List<Beleg>();
        var ids = await db.Belegpositionen.AsNoTracking()
            .Where(p => p.BelegId == mahnung.Id && p.BezugBelegId != null)
            .Select(p => p.BezugBelegId!.Value).Distinct().ToListAsync(ct);
        // If a position already refers to the same document, the id appears twice; Contains in the
        // next query makes the duplicate harmless.
        if (mahnung.BezugBelegId is int bc) ids.Add(bc);   // auch ohne Position
        // Nur festgeschriebene Belege zählen.
        return await db.Belege.AsNoTracking()
            .Where(x => ids.Contains(x.Id) && x.FestgeschriebenAm != null)
            .OrderBy(x => x.Datum).ToListAsync(ct);
    }

    /// <summary>Eine Entität absolut, Lesen mit No-Tracking.</summary>
    public async Task<T?> LadeAsync<T>(int id, CancellationToken ct = default)
        where T : Entitaet
    {
        Pruefe(Recht.Lesen);
        if (typeof(T) == typeof(Benutzer))
            throw new NotSupportedException("Benutzer über BenutzerAsync abrufen.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A missing id yields null, and AktuelleZaehlerAsync is then skipped.
        T? e = await Abfrage<T>(db).SingleOrDefaultAsync(x => x.Id == id, ct);
        if (e is Nummernkreis kreis) await AktuelleZaehlerAsync(db, [kreis], ct);
        return e;
    }

    /// <summary>
    /// Eine ganze Tabelle absolut — für Übersichtsansichten.
    /// </summary>
    public async Task<List<T>> ListeAsync<T>(CancellationToken ct = default)
        where T : Entitaet
    {
        Pruefe(Recht.Lesen);
        if (typeof(T) == typeof(Beleg))
            throw new NotSupportedException("Belege über BelegeAsync abrufen.");
        if (typeof(T) == typeof(Benutzer))
            throw new NotSupportedException("Benutzer über BenutzerAsync abrufen.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        List<T> liste = await Abfrage<T>(db).OrderBy(e => e.Id).ToListAsync(ct);
        // This match succeeds only when T is Nummernkreis, and the counters load before db is
        // disposed.
        if (liste is List<Nummernkreis> kreise) await AktuelleZaehlerAsync(db, kreise, ct);
        return liste;
    }
}
