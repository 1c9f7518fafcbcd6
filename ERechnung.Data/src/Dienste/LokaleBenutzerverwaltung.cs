/*
 * Creates, authenticates and lists user accounts through an Entity Framework Core context factory.
 * Each method opens its own short-lived context and disposes it on return, so the service keeps no
 * database state between calls. Passwords pass through PasswortHasher both when they are stored
 * and when they are checked. A successful login also stamps the current local time from the
 * injected TimeProvider.
 */
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Data.Dienste;

/// <summary>Benutzerverwaltung auf einer lokalen SQLite-Datenbank.</summary>
public class LokaleBenutzerverwaltung : IBenutzerverwaltung
{
    private readonly IDbContextFactory<ERechnungDbContext> dbFactory;
    private readonly TimeProvider zeitgeber;

    public LokaleBenutzerverwaltung(IDbContextFactory<ERechnungDbContext> factory, TimeProvider zeit)
    {
        dbFactory = factory;
        zeitgeber = zeit;
    }

    public async Task<Benutzer?> AnmeldenAsync(string anmeldename, string passwort,
        CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await dbFactory.CreateDbContextAsync(ct);

        // Only active accounts can match. SingleOrDefaultAsync throws if two active rows share the
        // same login name, and the name is compared exactly as passed in.
        Benutzer? benutzer = await db.Benutzer.AsNoTracking().SingleOrDefaultAsync(
            x => x.Anmeldename == anmeldename && x.Aktiv, ct);
        // An unknown name and a wrong password both yield null, so the caller cannot tell them
        // apart.
        if (benutzer is null || !PasswortHasher.Pruefe(passwort, benutzer.PasswortHash))
        {
            return null;
        }

        DateTime jetzt = zeitgeber.GetLocalNow().DateTime;
        // The user was loaded without tracking, so the timestamp is written with a direct update
        // instead of SaveChanges.
        await db.Benutzer.Where(x => x.Id == benutzer.Id).ExecuteUpdateAsync(
            s => s.SetProperty(x => x.LetzteAnmeldung, jetzt), ct);
        // ExecuteUpdateAsync does not touch the loaded object, so the returned user is updated by
        // hand to match the stored value.
        benutzer.LetzteAnmeldung = jetzt;
        return benutzer;
    }

    public async Task<Benutzer> AnlegenAsync(string anmeldename, string anzeigename,
        string passwort, Benutzerrolle rolle, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(anmeldename))
        {
            throw new ArgumentException("Anmeldename fehlt.", nameof(anmeldename));
        }

        // Length counts UTF-16 characters, so eight spaces also pass this check.
        if (passwort.Length < 8)
        {
            throw new ArgumentException("Das Passwort muss mindestens 8 Zeichen lang sein.",
                nameof(passwort));
        }

        await using ERechnungDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Both names are stored trimmed; for example, " anna " is saved as "anna".
        var benutzer = new Benutzer
        {
            Anmeldename = anmeldename.Trim(),
            Anzeigename = anzeigename.Trim(),
            PasswortHash = PasswortHasher.Hash(passwort),
            Rolle = rolle,
        };
        db.Benutzer.Add(benutzer);
        await db.SaveChangesAsync(ct);
        return benutzer;
    }

    public async Task<IReadOnlyList<Benutzer>> AlleAsync(CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // The list is returned sorted by login name.
        return await db.Benutzer.AsNoTracking().OrderBy(b => b.Anmeldename).ToListAsync(ct);
    }
}
