using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Data.Dienste;

/// <summary>
/// Vergibt Belegnummern aus den Nummernkreisen der lokalen Datenbank: je Nummernkreis und
/// Zeitraum (Jahr, Monat oder durchgehend laut Rücksetzung) ein Zähler in Nummernzaehler.
/// Musterbelege erhalten eigene Nummern (MUSTER-…) und lassen den Zähler unberührt.
/// </summary>
public class LokaleNummernvergabe : INummernvergabe
{
    private const string Musterpraefix = "MUSTER-";
    private readonly IDbContextFactory<ERechnungDbContext> dbFactory;

    public LokaleNummernvergabe(IDbContextFactory<ERechnungDbContext> factory)
    {
        dbFactory = factory;
    }

    public async Task<string> NaechsteNummerAsync(Belegart art, DateOnly belegdatum, bool muster = false,
        CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await dbFactory.CreateDbContextAsync(ct);
        Nummernkreis kreis = await db.Nummernkreise.AsNoTracking().SingleOrDefaultAsync(n => n.Belegart == art, ct)
            ?? throw new InvalidOperationException($"Für die Belegart {art} ist kein Nummernkreis angelegt.");

        if (muster)
        {
            // Eigene Nummernfolge je Belegart aus den schon vergebenen Musternummern.
            List<string> vergeben = await db.Belege.AsNoTracking()
                .Where(b => b.Art == art && b.Nummer!.StartsWith(Musterpraefix))
                .Select(b => b.Nummer!).ToListAsync(ct);
            long n = vergeben.Count + 1;
            string nummer;
            while (vergeben.Contains(nummer = Musterpraefix + Nummernformat.Formatiere(kreis.Muster, n, belegdatum)))
                n++;
            return nummer;
        }

        // Das Versionsfeld (bzw. der eindeutige Index beim ersten Zähler des Zeitraums) verhindert,
        // dass zwei Arbeitsplätze dieselbe Nummer ziehen.
        int zeitraum = Nummernformat.Zeitraum(kreis.Ruecksetzung, belegdatum);
        Nummernzaehler zaehler = await db.Nummernzaehler
            .SingleOrDefaultAsync(z => z.NummernkreisId == kreis.Id && z.Zeitraum == zeitraum, ct)
            ?? db.Nummernzaehler.Add(new Nummernzaehler { NummernkreisId = kreis.Id, Zeitraum = zeitraum }).Entity;
        long laufend = zaehler.NaechsteNummer;
        zaehler.NaechsteNummer = laufend + 1;
        await db.SaveChangesAsync(ct);
        return Nummernformat.Formatiere(kreis.Muster, laufend, belegdatum);
    }
}
