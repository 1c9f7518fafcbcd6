/*
 * Generic reads of single entities by id and of full entity lists, each on its own short-lived
 * context from the factory after the read right is checked. Belege and Benutzer are refused here
 * because they have their own methods. Nummernkreise are handed to AktuelleZaehlerAsync on the
 * same context before being returned.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Lokale, persistente Implementierung: jede Operation läuft in einem kurzlebigen
/// <see cref="ERechnungDbContext"/> aus der Context-Fabrik.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <inheritdoc />
    public async Task<T?> GetByIdAsync<T>(int id, CancellationToken ct = default) where T : Entitaet
    {
        // The right is checked before the type check, so unauthorised callers hit Pruefe first.
        Pruefe(Recht.BelegLesen);
        if (typeof(T) == typeof(Benutzer))
            throw new NotSupportedException("Benutzer über BenutzerAsync abrufen.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Yields null when no row has this id.
        var e = await Abfrage<T>(db).SingleOrDefaultAsync(e => e.Id == id, ct);
        // Runs only when a Nummernkreis was found; null skips it.
        if (e is Nummernkreis nk) await AktuelleZaehlerAsync(db, [nk], ct);
        return e;
    }

    /// <inheritdoc />
    public async Task<List<T>> AlleAsync<T>(CancellationToken ct = default) where T : Entitaet
    {
        Pruefe(Recht.BelegLesen);
        if (typeof(T) == typeof(Beleg))
            throw new NotSupportedException("Belege über BelegeAsync abrufen.");
        if (typeof(T) == typeof(Benutzer))
            throw new NotSupportedException("Benutzer über BenutzerAsync abrufen.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sorting by Id gives callers a stable order.
        var liste = await Abfrage<T>(db).OrderBy(e => e.Id).ToListAsync(ct);
        // Matches only when T is Nummernkreis.
        if (liste is List<Nummernkreis> nummernkreise) await AktuelleZaehlerAsync(db, nummernkreise, ct);
        return liste;
    }
}
