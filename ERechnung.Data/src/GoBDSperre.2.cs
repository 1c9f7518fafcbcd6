namespace ERechnung.Data;

using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;

/// <summary>Fehler bei Verstoß gegen die GoBD-Unveränderbarkeit.</summary>
public class GoBDVerletzungException : InvalidOperationException
{
    public GoBDVerletzungException(string meldung) : base(meldung) { }
}

/// <summary>
/// GoBD-Regression G2: Festgeschriebene Belege dürfen sich nicht direkt ändern — auch nicht über
/// einen Rohdaten-Änderungspfad (z.B. ein späterer XRechnung-Import). Die Sperre greift beim
/// Speichern auf dem Änderungstracker und gilt daher für ALLE Schreibwege. Storno, Mahnstufe
/// und Matching bleiben editierbar — das fortlaufende Änderungsprotokoll DARF
/// gerade erst nach der Festschreibung entstehen (§ 146 Abs. 4 AO); unerlaubt wäre eine rückwirkende
/// Änderung eines abgesandten Beleges.
/// Positionsänderungen bzw. Zahlungen zu festgeschriebenen Belegen werden ebenfalls erkannt.
/// </summary>
internal static class GoBDSperre
{
    // Änderungen an diesen Feldern auf festgeschriebenen Belegen bleiben zulässig
    private static readonly HashSet<string> ErlaubteAenderungen = new()
    {
        nameof(Beleg.Status), nameof(Beleg.StorniertDurchBelegId),
        // Matching/Mahnung sind keine rückwirkenden Grundlagenänderungen:
        nameof(Beleg.VerrechnetInBelegId), nameof(Beleg.Mahnstufe),
        nameof(Beleg.LetzteMahnungAm), nameof(Beleg.LastschriftDateiAm), nameof(Beleg.Version)
    };

    /// <summary>Prüft den Änderungstracker — nach Festschreibung bleiben nur Storno, Mahnung,
    /// Matching und Protokoll zulässig (GoBD-Änderungsverfolgung).</summary>
    public static void Pruefe(ERechnungDbContext db)
    {
        foreach (var eintrag in db.ChangeTracker.Entries<Beleg>())
        {
            if (eintrag.State is not (EntityState.Modified or EntityState.Deleted))
                continue;
            if (eintrag.OriginalValues.GetValue<DateTime?>(nameof(Beleg.FestgeschriebenAm)) == null)
                continue;
            if (eintrag.State == EntityState.Deleted)
                throw new GoBDVerletzungException($"Der festgeschriebene Beleg {eintrag.Entity.Nummer} darf nicht gelöscht werden.");
            var geaendert = eintrag.Properties
                .Where(p => p.IsModified && !ErlaubteAenderungen.Contains(p.Metadata.Name)
                    && !Equals(p.OriginalValue, p.CurrentValue))
                .Select(p => p.Metadata.Name).ToList();
            if (geaendert.Count > 0)
                throw new GoBDVerletzungException(
                    $"Der festgeschriebene Beleg {eintrag.Entity.Nummer} darf nicht geändert werden " +
                    $"({string.Join(", ", geaendert)}). Bitte „Neu bearbeiten“ (Storno + Korrektur) verwenden.");
        }

        // Versandprotokolle — fortlaufendes Protokoll der Versandvorgänge
        if (db.ChangeTracker.Entries<Versandprotokoll>()
            .Any(v => v.State is EntityState.Modified or EntityState.Deleted))
            throw new GoBDVerletzungException("Versandprotokolle dürfen nicht geändert oder gelöscht werden.");

        // Layoutversionen — fortlaufendes Protokoll aller Versionen
        if (db.ChangeTracker.Entries<Layoutversion>()
            .Any(v => v.State is EntityState.Modified or EntityState.Deleted))
            throw new GoBDVerletzungException("Layoutversionen dürfen nicht geändert oder gelöscht werden.");

        // Positionen / Zahlungen zu festgeschriebenen Belegen
        var betroffen = db.ChangeTracker.Entries<Belegposition>()
            .Where(p => p.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .SelectMany(p => new[] { p.Entity.BelegId, p.Property(x => x.BelegId).OriginalValue })
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        betroffen.AddRange(db.ChangeTracker.Entries<Zahlung>()
            .Where(z => z.State == EntityState.Deleted
                || (z.State == EntityState.Modified && z.Properties.Any(p => p.IsModified
                    && p.Metadata.Name is not (nameof(Zahlung.Storniert) or nameof(Zahlung.Version))
                    && !Equals(p.OriginalValue, p.CurrentValue))))
            .Select(z => -z.Entity.BelegId));

        if (betroffen.Count == 0) return;
        var positionsBelege = betroffen.Where(i => i > 0).ToList();
        var zahlungsBelege = betroffen.Where(i => i < 0).Select(i => -i).ToList();
        var festgeschrieben = db.Belege.AsNoTracking()
            .Where(b => (positionsBelege.Contains(b.Id) || zahlungsBelege.Contains(b.Id))
                        && b.FestgeschriebenAm != null)
            .Select(b => b.Nummer)
            .ToList();
        if (festgeschrieben.Count > 0)
            throw new GoBDVerletzungException(
                $"Positionen bzw. Zahlungen des festgeschriebenen Belegs " +
                $"{string.Join(", ", festgeschrieben)} dürfen nicht geändert werden.");
    }
}
