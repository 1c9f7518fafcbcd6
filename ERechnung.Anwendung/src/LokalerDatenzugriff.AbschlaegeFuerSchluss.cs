/*
 * Each call opens its own short-lived context and reads the final invoice and its down-payment
 * invoices without change tracking. It then fetches the paid amounts for those invoices in one
 * batch and pairs each invoice with its amount.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Implementierung des <see cref="IDatenzugriff"/> gegen SQLite.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>Lädt zur Schlussrechnung <paramref name="schlussId"/> die festgeschriebenen, nicht stornierten
    /// Abschlagsrechnungen desselben Projekts, die noch nicht oder in diese Schlussrechnung verrechnet sind,
    /// jeweils mit dem bereits bezahlten Betrag.</summary>
    public async Task<List<Abschlagzeile>> AbschlaegeFuerSchlussAsync(int schlussId, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws if no document has this id, so a missing final invoice fails instead
        // of yielding an empty list.
        var schluss = await db.Belege.AsNoTracking().SingleAsync(x => x.Id == schlussId, ct);
        // A final invoice without a project cannot be matched to down payments, so the result is
        // empty.
        if (schluss.ProjektId is not { } pid) return [];
        var belege = await db.Belege.AsNoTracking()
            .Where(b => b.ProjektId == pid && b.Art == Belegart.Abschlagsrechnung
                && b.FestgeschriebenAm != null && b.Status != Belegstatus.Storniert
                && (b.VerrechnetInBelegId == null || b.VerrechnetInBelegId == schlussId))
            .OrderBy(b => b.AbschlagNummer).ThenBy(b => b.Datum).ToListAsync(ct);
        var bezahlt  = await BezahltAsync(db, belege.Select(b => b.Id).ToList(), ct);
        // Invoices with no entry in the paid lookup get the value type's default amount.
        return belege.Select(b => new Abschlagzeile(b, bezahlt.GetValueOrDefault(b.Id))).ToList();
    }
}
