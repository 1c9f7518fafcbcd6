/*
 * Clears the default flag on competing master records whenever a bank account, tax rate, payment
 * term or text block is saved as the default. A single pattern switch picks the table by the
 * entity's runtime type. For text blocks, only records with the same Art and Belegart compete.
 */
using System.Text.Json;
using ERechnung.Core;
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Standard-Flag: Wird ein Stammdatensatz mit Standard=true gespeichert,
/// werden alle ANDEREN Datensätze der Tabelle auf Standard=false gesetzt
/// (nur eine einzige Zeile pro Tabelle darf Standard sein).
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Does nothing when the entity's Standard is false or its type is not one of the four cases,
    /// so callers can invoke it on every save.
    /// </summary>
    private static async Task SpeichereStandardflagAsync(Entitaet e, ERechnungDbContext db, CancellationToken ct = default)
    {
        switch (e)
        {
            case Bankkonto b when b.Standard:
                // The update runs as one statement in the database, without loading rows. It
                // excludes the saved Id, so that record keeps its flag. Only rows that are
                // currently default are matched, so other rows keep their Version.
                await db.Bankkonten.Where(x => x.Id != b.Id && x.Standard)
                    .ExecuteUpdateAsync(u => u.SetProperty(x => x.Standard, false).SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;
            case Steuersatz s when s.Standard:
                await db.Steuersaetze.Where(x => x.Id != s.Id && x.Standard)
                    .ExecuteUpdateAsync(u => u.SetProperty(x => x.Standard, false).SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;
            case Zahlungsbedingung z when z.Standard:
                await db.Zahlungsbedingungen.Where(x => x.Id != z.Id && x.Standard)
                    .ExecuteUpdateAsync(u => u.SetProperty(x => x.Standard, false).SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;
            case Textbaustein t when t.Standard:
                // Art and Belegart narrow the scope, so setting a default for one Belegart leaves
                // another Belegart's default untouched.
                await db.Textbausteine.Where(x => x.Id != t.Id && x.Art == t.Art && x.Belegart == t.Belegart && x.Standard)
                    .ExecuteUpdateAsync(u => u.SetProperty(x => x.Standard, false).SetProperty(x => x.Version, x => x.Version + 1), ct);
                break;
        }
    }
}
