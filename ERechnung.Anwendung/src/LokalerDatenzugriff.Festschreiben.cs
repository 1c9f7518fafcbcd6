/*
 * Commits a document permanently after checking permissions, the licence for its document type
 * and, for documents dated in an earlier year, the accounting right. The commit itself goes to
 * _festschreibung. The prior-year log entry, the dunning-level update and the project's
 * final-invoice flag are then written afterwards, each as a separate step, from the returned
 * document.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff
{
    /// <summary>
    /// Schreibt einen Beleg dauerhaft fest. Die Methode verlangt das Recht „Belege ändern“ und prüft die
    /// Lizenz für die Belegart. Belege mit Datum in einem früheren Jahr darf nur festschreiben, wer das
    /// Recht „Buchhaltung“ hat.
    /// </summary>
    public async Task<Beleg> FestschreibenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeAendern);
        Beleg festgeschrieben;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // Both queries return null for an unknown id, so the licence and year checks are
            // skipped and the id goes on unchecked to the commit.
            var datum = await db.Belege.Where(x => x.Id == id).Select(x => (DateOnly?)x.Datum).SingleOrDefaultAsync(ct);
            var info = await db.Belege.Where(x => x.Id == id)
                .Select(x => new { x.Art, x.IstMuster, x.KundeId }).SingleOrDefaultAsync(ct);
            if (info is not null)
                await LizenzPruefenAsync(info.IstMuster, info.KundeId, ModulFuer(info.Art), ct);
            // Only the year is compared, so a document dated in December of the previous year
            // already needs the accounting right in January.
            if (datum is DateOnly belegdatum && belegdatum.Year < Heute.Year
                && !Rechte.Darf(Benutzer.Rolle, Recht.Buchhaltung))
                throw new EingabeFehlerException(
                    [$"Belege mit Datum im Jahr {belegdatum.Year} dürfen nur Benutzer mit dem Recht „Buchhaltung“ festschreiben."]);
        }

        festgeschrieben = await _festschreibung.FestschreibenAsync(id, ct);
        // This check uses the committed document's date, not the date read earlier.
        if (festgeschrieben.Datum.Year < Heute.Year)
            await _protokoll.SchreibeAsync(nameof(Beleg), festgeschrieben.Id, Protokollaktion.Gebucht,
                $"{festgeschrieben.Nummer}: Belegdatum {festgeschrieben.Datum:dd.MM.yyyy} im Vorjahr, "
                + $"festgeschrieben am {Heute:dd.MM.yyyy}", ct);
        // Eine festgeschriebene Mahnung treibt den Mahnstand.
        if (festgeschrieben.Art == Belegart.Mahnung)
            await MahnstandFortschreibenAsync(festgeschrieben, ct);
        // Eine festgeschriebene Rechnung mit Projekt gilt als Schlussrechnung und setzt das Projekt-Flag.
        if (festgeschrieben.Art == Belegart.Rechnung && festgeschrieben.ProjektId is int projektId)
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            // SingleAsync throws if the project row is missing, and by then the document is
            // already committed.
            var projekt = await db.Projekte.SingleAsync(x => x.Id == projektId, ct);
            projekt.Schlussgerechnet = true;
            await db.SaveChangesAsync(ct);
        }
        return festgeschrieben;
    }
}
