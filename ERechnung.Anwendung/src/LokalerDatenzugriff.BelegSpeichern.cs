/*
 * Saves a draft invoicing document, new or edited, after checking rights, the licence and the
 * finalised flag. The sample flag is derived first because the licence check needs it; then
 * prepayments are netted and totals recalculated. New documents lose all system state and are
 * inserted. Existing ones are overwritten from the editor object, except for system fields, with
 * its Version used as the concurrency token. An audit entry follows only a successful save, and
 * the document is reloaded.
 */
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <inheritdoc />
    public async Task<Beleg> BelegSpeichernAsync(Beleg beleg, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        if (beleg.IstFestgeschrieben)
            throw new GoBDVerletzungException("Festgeschriebene Belege können nicht geändert werden.");

        // Musterstatus vom Kunden, vom gespeicherten Beleg bzw. vom Bezugsbeleg mitführen.
        beleg.IstMuster = beleg.Id == 0
            ? beleg.IstMuster || await MusterFuerAsync(beleg.KundeId, ct)
            : await IstMusterbelegAsync(beleg.Id, ct) || await IstMusterkundeAsync(beleg.KundeId, ct);
        // The non-short-circuit | always runs the lookup on the referenced document, and a true
        // flag is never cleared.
        beleg.IstMuster = beleg.IstMuster | await IstMusterbelegAsync(beleg.BezugBelegId, ct);

        await LizenzPruefenAsync(beleg.IstMuster, beleg.KundeId, ModulFuer(beleg.Art), ct);

        // Amortisationsrechnungen verrechnen die zuvor erfassten Anzahlungen des Auftrags beim Speichern.
        if (beleg.Id > 0 && beleg.Art is Belegart.Schlussrechnung or Belegart.Teilschlussrechnung)
        {
            await using var db0 = await _factory.CreateDbContextAsync(ct);
            // The gross totals of all documents settled into this one are summed in memory, e.g.
            // 119 and 238 give 357; no match gives 0.
            beleg.Vorauszahlung = (await db0.Belege
                    .Where(b => b.VerrechnetInBelegId == (int?)beleg.Id)
                    .Select(b => b.SummeBrutto)
                    .ToListAsync(ct))
                .Sum();
        }

        // Positions are renumbered before the totals, so totals and saved order match.
        Belegvorlage.Neunummerieren(beleg.Positionen);
        var summen = Belegrechner.Berechne(beleg, beleg.Vorauszahlung);
        beleg.SummeNetto = summen.SummeNetto;
        beleg.SummeSteuer = summen.SummeSteuer;
        beleg.SummeBrutto = summen.SummeBrutto;
        beleg.Zahlbetrag = summen.Zahlbetrag;

        await using var db = await _factory.CreateDbContextAsync(ct);
        var neu = beleg.Id == 0;
        if (neu)
        {
            foreach (var p in beleg.Positionen)
            {
                // Zero keys make EF Core insert the positions as new rows, even when they were
                // copied from another document.
                p.Id = 0;
                p.BelegId = 0;
            }

            // Clearing navigations keeps Add from tracking related entities; only foreign keys
            // like KundeId stay.
            beleg.Kunde = null!;
            beleg.Projekt = null;
            beleg.Nummer = null;
            beleg.Status = Belegstatus.Entwurf;
            beleg.FestgeschriebenAm = null;
            beleg.FestgeschriebenVon = null;
            beleg.ArchivPdfPfad = null;
            beleg.ArchivXmlPfad = null;
            beleg.ArchivHash = null;
            beleg.LayoutversionId = null;
            beleg.StorniertDurchBelegId = null;
            beleg.VerrechnetInBelegId = null;
            beleg.LastschriftDateiAm = null;
            beleg.LetzteMahnungAm = null;
            beleg.Zahlungen = [];
            beleg.Versandprotokolle = [];
            db.Belege.Add(beleg);
        }
        else
        {
            var vorhanden = await db.Belege.Include(x => x.Positionen).SingleAsync(x => x.Id == beleg.Id, ct);

            // Race-Schutz: Der Beleg könnte zwischen dem Laden im Editor und dem Speichern festgeschrieben worden sein.
            if (vorhanden.IstFestgeschrieben)
                throw new GoBDVerletzungException("Der Beleg wurde inzwischen festgeschrieben.");

            var eintrag = db.Entry(vorhanden);
            // SetValues copies scalar values only; the tracked positions stay untouched until they
            // are removed below.
            eintrag.CurrentValues.SetValues(beleg);

            // Archivfelder sind Systemfelder: Sie dürfen nicht über den Stale-Snapshot des UI-Objektes zurückgesetzt werden.
            foreach (var feld in Systemfelder)
                eintrag.Property(feld).CurrentValue = eintrag.Property(feld).OriginalValue;

            // Optimistische Parallelität mit dem im Editor geladenen Version-Wert prüfen.
            eintrag.Property<long>(x => x.Version).OriginalValue = beleg.Version;

            // Positions are replaced wholesale, not diffed, so edited rows get new keys.
            db.Belegpositionen.RemoveRange(vorhanden.Positionen);
            foreach (var p in beleg.Positionen)
            {
                p.Id = 0;
                p.BelegId = vorhanden.Id;
                p.Version = 0;
                db.Belegpositionen.Add(p);
            }
        }

        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new InvalidOperationException("Der Beleg wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden.");
        }

        // After SaveChanges, beleg.Id holds the generated key for new documents.
        await _protokoll.SchreibeAsync("Beleg", beleg.Id, neu ? Protokollaktion.Angelegt : Protokollaktion.Geaendert,
            $"{beleg.Art} (Entwurf)", ct);
        // Reloading returns the stored state, not the editor object.
        return await BelegLadenAsync(beleg.Id, ct);
    }
}
