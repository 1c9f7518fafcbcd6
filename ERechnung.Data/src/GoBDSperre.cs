/*
 * Rejects a pending save that would alter finalised documents or the append-only logs, and throws
 * GoBDVerletzungException at the first rule it finds broken. Pruefe reads the context's change
 * tracker, and for payments and positions it also queries the stored rows. Finalised documents are
 * checked first. The log entity types follow, then each modified payment on its own. Last, a
 * single query checks every document whose positions or payments are touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Data;

/// <summary>
/// GoBD-Sperre: festgeschriebene Belege (FestgeschriebenAm != null) sind unveränderlich.
/// Zulässig bleiben nur der Vorgangsstatus, Verweise (Storno/Verrechnung), Mahnstufe/Mahndatum,
/// LastschriftDateiAm und die Versionszählung. Einträge im Änderungsprotokoll dürfen nicht
/// verändert oder gelöscht werden (append-only).
/// </summary>
internal static class GoBDSperre
{
    /// <summary>
    /// Property names that may still change on a finalised Beleg. They are matched case-sensitively
    /// against EF metadata names, so a renamed property drops out of this allowance.
    /// </summary>
    private static readonly HashSet<string> ErlaubteAenderungen = new()
    {
        "Status", "StorniertDurchBelegId", "VerrechnetInBelegId",
        "Mahnstufe", "LetzteMahnungAm", "LastschriftDateiAm", "Version"
    };

    /// <summary>
    /// Throws on a violation and otherwise returns without changing anything. It sends database
    /// queries, one for each modified payment and at most one more for positions and payments
    /// together.
    /// </summary>
    public static void Pruefe(ERechnungDbContext db)
    {
        // Belege
        foreach (var e in db.ChangeTracker.Entries<Beleg>())
        {
            // Added entries are skipped, so a Beleg may be inserted already finalised.
            if (e.State is EntityState.Modified or EntityState.Deleted)
            {
                // The original value is read, so clearing FestgeschriebenAm in the same save does
                // not escape the lock; documents that were never finalised are not checked.
                var festgeschriebenAm = e.OriginalValues.GetValue<DateTime?>("FestgeschriebenAm");
                if (festgeschriebenAm == null) continue;

                // A finalised Beleg may not be deleted, whatever else changed.
                if (e.State == EntityState.Deleted)
                    throw new GoBDVerletzungException(
                        $"Der festgeschriebene Beleg {e.Entity.Nummer} darf nicht gelöscht werden.");

                // A property counts only if it is flagged modified and its value actually differs,
                // so writing back the same value passes. Example: changing Status and Nummer
                // reports only "Nummer".
                var geaendert = e.Properties
                    .Where(p => p.IsModified && !ErlaubteAenderungen.Contains(p.Metadata.Name)
                                && !Equals(p.OriginalValue, p.CurrentValue))
                    .Select(p => p.Metadata.Name)
                    .ToList();
                if (geaendert.Count > 0)
                    throw new GoBDVerletzungException(
                        $"Der festgeschriebene Beleg {e.Entity.Nummer} darf nicht geändert werden " +
                        $"({string.Join(", ", geaendert)}). Bitte „Neu bearbeiten“ (Storno + Korrektur) verwenden.");
            }
        }

        // Versandprotokolle: append-only, dürfen nicht geändert/gelöscht werden.
        if (db.ChangeTracker.Entries<Versandprotokoll>().Any(v => v.State is EntityState.Modified or EntityState.Deleted))
            throw new GoBDVerletzungException("Versandprotokolle dürfen nicht geändert oder gelöscht werden.");

        // Layoutversionen: append-only.
        if (db.ChangeTracker.Entries<Layoutversion>().Any(v => v.State is EntityState.Modified or EntityState.Deleted))
            throw new GoBDVerletzungException("Layoutversionen dürfen nicht geändert oder gelöscht werden.");

        // Änderungsprotokoll (Audit-Trail): append-only, GoBD-Pflicht.
        if (db.ChangeTracker.Entries<Protokolleintrag>().Any(v => v.State is EntityState.Modified or EntityState.Deleted))
            throw new GoBDVerletzungException("Einträge des Änderungsprotokolls dürfen nicht geändert oder gelöscht werden.");

        // Exportprotokolle: append-only.
        if (db.ChangeTracker.Entries<Exportprotokoll>().Any(v => v.State is EntityState.Modified or EntityState.Deleted)
            || db.ChangeTracker.Entries<ExportBeleg>().Any(v => v.State is EntityState.Modified or EntityState.Deleted))
            throw new GoBDVerletzungException("Exportprotokolle dürfen nicht geändert oder gelöscht werden.");

        // Geänderte Zahlungen: Weder der bisherige noch der neue Beleg darf festgeschrieben sein,
        // sofern sich außer Storniert/Version etwas gegenüber dem gespeicherten Stand geändert hat.
        foreach (var z in db.ChangeTracker.Entries<Zahlung>().Where(z => z.State == EntityState.Modified))
        {
            // Compares against the stored row, not the tracked original values, which costs one
            // round trip per modified payment.
            var gespeichert = z.GetDatabaseValues(); // null, wenn die Zahlung nicht mehr gespeichert ist
            if (gespeichert == null) continue;

            // The stored BelegId is checked as well as the current one. This catches a payment
            // moved away from a finalised document as well as one moved onto it.
            var alterBeleg = gespeichert.GetValue<int>("BelegId");
            var geaendert = z.Properties
                .Where(p => p.Metadata.Name != "Storniert" && p.Metadata.Name != "Version"
                            && !Equals(gespeichert[p.Metadata.Name], p.CurrentValue))
                .Select(p => p.Metadata.Name).ToList();
            if (geaendert.Count > 0 && db.Belege.AsNoTracking()
                    .Any(b => (b.Id == alterBeleg || b.Id == z.Entity.BelegId) && b.FestgeschriebenAm != null))
                throw new GoBDVerletzungException(
                    $"Zahlungen festgeschriebener Belege dürfen nicht geändert werden ({string.Join(", ", geaendert)}) – bitte stornieren (Gegenbuchung).");
        }

        // Ids of zero or below are dropped, so positions of documents without a stored key are not
        // looked up.
        var betroffen = db.ChangeTracker.Entries<Belegposition>()
                .Where(p => p.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .SelectMany(p => new[] { p.Entity.BelegId, p.Property(x => x.BelegId).OriginalValue })
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // Änderungen an Nicht-Status-Eigenschaften (sowie Löschungen) einer
        // Zahlung: Beleg-Id negativ markiert.
        betroffen.AddRange(db.ChangeTracker.Entries<Zahlung>()
            .Where(z => z.State == EntityState.Deleted ||
                        (z.State == EntityState.Modified && z.Properties
                            .Any(p => p.IsModified && p.Metadata.Name != "Storniert" && p.Metadata.Name != "Version"
                                      && !Equals(p.OriginalValue, p.CurrentValue))))
            .Select(z => -z.Entity.BelegId));
        // Nothing relevant is pending, so no query is sent.
        if (betroffen.Count == 0) return;

        var belegIds = betroffen.Where(i => i > 0).ToList();
        var zahlungsBelege = betroffen.Where(i => i < 0).Select(i => -i).ToList();
        // One query covers both lists and returns the numbers of every finalised document hit, so
        // the message names all of them.
        var festgeschrieben = db.Belege.AsNoTracking()
            .Where(b => (belegIds.Contains(b.Id) || zahlungsBelege.Contains(b.Id)) && b.FestgeschriebenAm != null)
            .Select(b => b.Nummer)
            .ToList();
        if (festgeschrieben.Count > 0)
            throw new GoBDVerletzungException(
                $"Positionen bzw. Zahlungen des festgeschriebenen Belegs {string.Join(", ", festgeschrieben)} dürfen nicht geändert werden.");
    }
}
