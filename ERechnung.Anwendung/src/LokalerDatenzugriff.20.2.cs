/*
 * Part of the local SQLite data access class. One helper clears the default flag on other rows
 * when a saved entity is marked as default, and one method collects documents related to a given
 * document through a shared customer, supplier or contact. The helper runs bulk updates directly
 * in the database and increments Version on each row it clears. The lookup opens its own
 * connection, loads all candidates in one query and groups them in memory by document type.
 */
using Microsoft.EntityFrameworkCore;

using ERechnung.Core.Model;
using ERechnung.Data;

namespace ERechnung.Anwendung;

/// <summary>
/// Implementiert <see cref="IDatenzugriff"/> vollständig lokal gegen die SQLite-Datenbank.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // ---- Standard-Kennzeichen --------------------------------------------

    private static async Task AndereStandardsZuruecksetzenAsync(Entitaet e, ERechnungDbContext db, CancellationToken ct)
    {
        // Only entities whose Standard is true match a case, so any other entity or a non-default
        // one passes through unchanged; excluding the entity's own Id leaves it as the one default
        // in its table.
        switch (e)
        {
            case Bankkonto konto when konto.Standard:
                await db.Bankkonten
                    .Where(x => x.Id != konto.Id && x.Standard)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(x => x.Standard, false)
                        .SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;

            case Steuersatz satz when satz.Standard:
                await db.Steuersaetze
                    .Where(x => x.Id != satz.Id && x.Standard)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(x => x.Standard, false)
                        .SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;

            case Zahlungsbedingung bedingung when bedingung.Standard:
                await db.Zahlungsbedingungen
                    .Where(x => x.Id != bedingung.Id && x.Standard)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(x => x.Standard, false)
                        .SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;

            // Text blocks are cleared only within the same Art and Belegart, so a default for one
            // combination leaves the defaults of other combinations set.
            case Textbaustein baustein when baustein.Standard:
                await db.Textbausteine
                    .Where(x => x.Id != baustein.Id && x.Standard
                        && x.Art == baustein.Art
                        && x.Belegart == baustein.Belegart)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(x => x.Standard, false)
                        .SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;
        }
    }

    // ---- Belegtechnik (Bridge) -------------------------------------------

    /// <inheritdoc/>
    public async Task<List<Belegverweis>> VerwandteBelegeLadenAsync(int belegId, CancellationToken ct = default)
    {
        await using var db = await Datenbank.ErstelleVerbindungAsync(ct);
        var referenz = await db.Belege.AsNoTracking().FirstOrDefaultAsync(b => b.Id == belegId, ct);
        // An unknown id yields an empty list, as does a document with no customer, supplier or
        // contact link below.
        if (referenz == null)
            return [];

        var kunde = referenz.KundentabellenId;
        var lief = referenz.LieferantentabellenId;
        var ansp = referenz.AnsprechpartnerId;
        if (kunde == null && lief == null && ansp == null)
            return [];

        var ziel = new (Belegart Art, string Titel)[]
        {
            (Belegart.Auftrag, "Aufträge und Auftragsbestätigungen"),
            (Belegart.AuftragsBestaetigung, "Auftragsbestätigungen und Aufträge"),
            (Belegart.Rechnung, "Rechnungen"),
            (Belegart.Angebot, "Angebote"),
            (Belegart.Bestellung, "Bestellungen"),
        };

        // The customer and supplier filters apply only where the reference has a value, so a
        // reference with only a contact matches every other document here and is narrowed by
        // contact later.
        var kandidaten = await db.Belege.AsNoTracking()
            .Where(x => x.Id != belegId)
            .Where(x => (kunde == null || x.KundentabellenId == kunde)
                     && (lief == null || x.LieferantentabellenId == lief))
            .OrderByDescending(x => x.Id)
            .Select(x => new
            {
                x.Id,
                x.Belegart,
                x.Belegnummer,
                x.Belegdatum,
                x.KundentabellenId,
                x.LieferantentabellenId,
                x.AnsprechpartnerId
            })
            .ToListAsync(ct);

        var result = new List<Belegverweis>();
        // The order of ziel sets the order of the result, with the newest Id first inside each
        // type; documents of types not listed are dropped.
        foreach (var (art, titel) in ziel)
        {
            var liste = kandidaten
                .Where(x => x.Belegart == art)
                .Where(x => x.AnsprechpartnerId == null || (ansp != null && x.AnsprechpartnerId == ansp));

            // The date is formatted with the current culture's short date pattern.
            result.AddRange(liste.Select(x => new Belegverweis(x.Id, x.Belegnummer, x.Belegdatum.ToString("d"), art, titel)));
        }
        return result;
    }
}
