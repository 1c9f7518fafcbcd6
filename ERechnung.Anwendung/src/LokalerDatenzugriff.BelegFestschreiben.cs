/*
 * Finalizes a document by id. It first checks rights, licence and the earlier-year rule in a
 * short-lived context, then hands the finalization itself to _festschreibung. Afterwards it logs a
 * back-dated finalization, updates the dunning state for reminders, and marks the project of a
 * final invoice in a second context.
 */
using System.IO.Compression;
using System.Text.Json;

using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Beleg> FestschreibenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        // The block closes this context before _festschreibung.FestschreibenAsync runs, so the
        // checks hold no connection during finalization.
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            var zieldatum = await db.Belege
                .Where(x => x.Id == id)
                .Select(x => (DateOnly?)x.Datum)
                .SingleOrDefaultAsync(ct);
            var kopf = await db.Belege
                .Where(x => x.Id == id)
                .Select(x => new { x.Art, x.IstMuster, x.KundeId })
                .SingleOrDefaultAsync(ct);
            if (kopf is not null) await LizenzPruefenAsync(kopf.IstMuster, kopf.KundeId, ModulFuer(kopf.Art), ct);
            // A date in any year before the current one needs the Buchhaltung right. For an
            // unknown id the date is null, so the rule is skipped.
            if (zieldatum is { Year: var jahr } && jahr < Heute.Year && !Rechte.Darf(Benutzer.Rolle, Recht.Buchhaltung))
                throw new EingabeFehlerException(
                    [$"Belege mit Datum im Jahr {zieldatum.Value.Year} dürfen nur Benutzer mit dem Recht „Buchhaltung“ festschreiben."]);
        }

        var beleg = await _festschreibung.FestschreibenAsync(id, ct);

        // Besondere Revisionsspur für die Rückdatierung in ein früheres Jahr.
        if (beleg.Datum.Year < Heute.Year)
            await _protokoll.SchreibeAsync("Beleg", beleg.Id, Protokollaktion.Festgeschrieben,
                $"{beleg.Nummer}: Belegdatum {beleg.Datum:dd.MM.yyyy} im Vorjahr, festgeschrieben am {Heute:dd.MM.yyyy}",
                ct);
        if (beleg.Art == Belegart.Mahnung)
            await MahnstandFortschreibenAsync(beleg, ct);
        // Setting Schlussgerechnet makes AbschlagAnlegenAsync refuse further down payments for
        // this project.
        if (beleg.Art == Belegart.Schlussrechnung && beleg.ProjektId is { } pid)
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            // This read is tracked, unlike the reads above, so SaveChangesAsync writes the changed
            // flag.
            var projekt = await db.Projekte.SingleAsync(x => x.Id == pid, ct);
            projekt.Schlussgerechnet = true;
            await db.SaveChangesAsync(ct);
        }
        return beleg;
    }
}
