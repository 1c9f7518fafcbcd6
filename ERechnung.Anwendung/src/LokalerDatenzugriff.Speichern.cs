/*
 * Saves one entity in the local database. It checks rights and input first, then opens its own
 * short-lived context to write the entity, so a failure before saving leaves the stored data
 * untouched. For customers it keeps the sample flag as stored, rejects numbers already in use and
 * deletes contacts and addresses no longer listed. After a successful save it adjusts number-range
 * counters or the company's bank details, then writes a log entry.
 */
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<T> SpeichernAsync<T>(T eintrag, CancellationToken ct = default) where T : Entitaet
    {
        NurStammdaten(eintrag.GetType(), false);
        Pruefe(Rechte.ZumSchreiben(typeof(T)));
        if (eintrag is Kunde kd) KundennummerUebernehmen(kd);
        if (eintrag is Kunde musterKunde)
        {
            await using var pruef = await _factory.CreateDbContextAsync(ct);
            // The flag is read from the stored row and not taken from the incoming object. A new
            // customer (Id 0) or a missing row yields false.
            var istMuster = musterKunde.Id > 0 && await pruef.Kunden.AsNoTracking()
                .Where(x => x.Id == musterKunde.Id)
                .Select(x => x.IstMuster)
                .SingleOrDefaultAsync(ct);
            musterKunde.IstMuster = istMuster;
            if (musterKunde.IstMuster && !Musterkunde.IstUnveraendert(musterKunde))
                throw new EingabeFehlerException(new[]
                { "Name und Anschrift des Musterkunden sind fest vorgegeben und können nicht geändert werden." });
        }
        var meldungen = Validiere(eintrag);
        if (meldungen.Count > 0) throw new EingabeFehlerException(meldungen);

        await using var db = await _factory.CreateDbContextAsync(ct);
        var neu = eintrag.Id == 0;
        if (eintrag is Kunde kunde)
        {
            // Excluding the customer's own Id lets an unchanged number pass when an existing
            // customer is saved again. The match shows the company name, or else first and last
            // name.
            var vorhanden = await db.Kunden.AsNoTracking()
                .Where(x => x.Id != kunde.Id && x.Kundennummer == kunde.Kundennummer)
                .Select(x => x.Firmenname ?? x.Vorname + " " + x.Nachname).FirstOrDefaultAsync(ct);
            if (vorhanden != null)
                throw new EingabeFehlerException(new[] {
                    $"Die Kundennummer {kunde.Kundennummer} ist bereits an „{vorhanden.Trim()}“ vergeben. Bei einer Namens- oder Adressänderung bitte beim bestehenden Kunden „Anschrift ändern ab …“ verwenden." });
        }
        // Kontaktpersonen/Anschriften sind Teil des Kunden: entfernte aus dem Formular direkt löschen.
        if (eintrag is Kunde kBereinigt && !neu)
        {
            // Entries with Id 0 are new and get inserted with the customer, so only stored ids
            // count as kept. Anything stored under this customer that is not in the list is
            // deleted.
            var behalten = kBereinigt.Ansprechpartner.Where(a => a.Id != 0).Select(a => a.Id).ToList();
            db.Ansprechpartner.RemoveRange(await db.Ansprechpartner.Where(a => a.KundeId == kBereinigt.Id && !behalten.Contains(a.Id)).ToListAsync(ct));
            var anschriften = kBereinigt.Anschriften.Where(a => a.Id != 0).Select(a => a.Id).ToList();
            db.Kundenanschriften.RemoveRange(await db.Kundenanschriften.Where(a => a.KundeId == kBereinigt.Id && !anschriften.Contains(a.Id)).ToListAsync(ct));
        }

        await SpeichereStandardflagAsync(eintrag, db, ct);
        // Computed before Add/Update and used as the log text for edits.
        var vorher = neu ? null : await AenderungenAsync(db, eintrag, ct);
        if (neu) db.Add(eintrag); else db.Update(eintrag);
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { throw new InvalidOperationException("Der Datensatz wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden."); }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) == true)
        { throw new EingabeFehlerException(new[] { EindeutigText(eintrag) }); }

        if (eintrag is Nummernkreis nummerneintrag)
        {
            await ZaehlerSetzenAsync(db, nummerneintrag, ct);
        }
        // This runs directly in the database, outside SaveChanges: the default account becomes the
        // company's bank details.
        if (eintrag is Bankkonto konto && konto.Standard)
            await db.Firmen.ExecuteUpdateAsync(s => s
                .SetProperty(f => f.Bankname, konto.Bankname)
                .SetProperty(f => f.Iban, konto.Iban)
                .SetProperty(f => f.Bic, konto.Bic), ct);

        // Runs after saving, so a new entry logs its generated Id.
        await _protokoll.SchreibeAsync(typeof(T).Name, eintrag.Id,
            neu ? Protokollaktion.Angelegt : Protokollaktion.Geaendert,
            neu ? Kurzbeschreibung(eintrag) : vorher, ct);
        return eintrag;
    }
}
