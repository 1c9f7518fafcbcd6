/*
 * Writes one audit entry per call, stamped with local time and with the login name that
 * IBenutzerKontext reports at that moment. Each call creates, saves and disposes its own context,
 * so the entry is committed on its own, apart from any context the caller is using.
 */
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Data.Dienste;

/// <summary>Protokolliert Vorgänge in der lokalen Datenbank.</summary>
public class LokalesProtokoll : IProtokoll
{
    private readonly IDbContextFactory<ERechnungDbContext> dbFactory;
    private readonly IBenutzerKontext benutzerKontext;
    private readonly TimeProvider zeitgeber;

    public LokalesProtokoll(IDbContextFactory<ERechnungDbContext> factory, IBenutzerKontext benutzer,
        TimeProvider zeit)
    {
        dbFactory = factory;
        benutzerKontext = benutzer;
        zeitgeber = zeit;
    }

    public async Task SchreibeAsync(string entitaet, int? entitaetId, Protokollaktion aktion,
        string? details = null, CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await dbFactory
            .CreateDbContextAsync(ct);

        // The entity id may be null for actions that are not tied to a single record, and details
        // are optional.
        db.Protokoll.Add(new Protokolleintrag
        {
            Zeitpunkt = zeitgeber.GetLocalNow().DateTime,
            Benutzer = benutzerKontext.Anmeldename,
            Entitaet = entitaet,
            EntitaetId = entitaetId,
            Aktion = aktion,
            Details = details,
        });
        await db.SaveChangesAsync(ct);
    }
}
