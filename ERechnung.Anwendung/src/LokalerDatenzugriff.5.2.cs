/*
 * Exports receipts as DATEV or Simba files, imports customers and articles from already parsed CSV
 * entries, and loads a form layout. Each method first checks the user's right with Pruefe. The
 * export takes the prepared receipts from VorbereitenAsync and filters and validates them. It then
 * builds either EXTF CSV files (a booking batch plus a debtor directory) or XML packages. Finally
 * it stores one export record per file that holds receipts and writes an audit entry. The import
 * validates every entry before opening a transaction, then inserts or updates by Id and turns
 * database conflicts into user-facing errors.
 */
using System.Security.Cryptography;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Sicherheit;
using ERechnung.Export.Datev;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Model;
namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <inheritdoc/>
    public async Task<Exportergebnis> ExportierenAsync(Exportauftrag a, CancellationToken ct = default)
    {
        // VorbereitenAsync supplies the receipts with their exported flag, the company, the
        // settings and the general messages that everything below reads from v.
        Pruefe(Recht.Export);
        var v = await VorbereitenAsync(a, ct);

        // Genau die auszugebenden Belege: die bereits exportierten zählen nur bei nachholender
        // Mehrfachausgabe mit - nicht exportierte Belege bleiben immer dabei.
        var auswahl = v.Belege.Where(x => !x.Exportiert || a.BereitsExportierteEinbeziehen)
            .Select(x => x.Beleg).ToList();

        // Fehlerhafte Belege blockieren die Ausgabe (mit Liste), sofern sie nicht ausgelassen
        // werden - dann gehen sie weder in Datei noch Protokoll ein.
        var fehlerhaft = auswahl.Where(x => !x.Exportierbar).ToList();
        // Without the skip option the whole export stops, and the error list is capped at 30
        // lines. With the option, the faulty receipts are only dropped, but their count still goes
        // into the result.
        if (fehlerhaft.Count > 0 && !a.FehlerhafteAuslassen)
            throw new EingabeFehlerException(
                fehlerhaft.SelectMany(x => x.Fehler.Select(f => x.Beleg.Nummer + ": " + f))
                    .Take(30).ToList());
        auswahl = auswahl.Where(x => x.Exportierbar).ToList();

        // The CSV path covers DATEV CSV and Simba with the EXTF flag; every other target takes the
        // XML branch.
        var cwb = a.Ziel == Exportziel.DatevCsv || (a.Ziel == Exportziel.Simba && a.SimbaAlsExtf);
        if (cwb && v.Allgemein.Count > 0)
        {
            // On the CSV path, general messages block the export unless each mentions
            // "Gutschrift". For example, ["…Gutschrift…", "X"] throws with only "X".
            if (v.Allgemein.Any(m => !m.Contains("Gutschrift")))
                throw new EingabeFehlerException(v.Allgemein.Where(m => !m.Contains("Gutschrift")).ToList());
        }
        // This check runs after faulty receipts are removed, so a period whose receipts are all
        // faulty and skipped also ends here.
        if (auswahl.Count == 0)
            throw new EingabeFehlerException(["Im Zeitraum gibt es keine (noch nicht exportierten) Belege."]);

        var jetzt = _zeit.GetLocalNow().DateTime;
        // Without a DATEV client number, the literal "Mandant" goes into every file name.
        var mandant = v.Firma.DatevMandantennummer?.ToString() ?? "Mandant";
        var zeitraum = $"{a.Von:yyyyMMdd}-{a.Bis:yyyyMMdd}";
        // All files of one run share this second-precision stamp and the yyyyMMdd-yyyyMMdd range,
        // so their names belong together.
        var stempel = jetzt.ToString("yyyyMMddHHmmss");
        var dateien = new List<(string Name, byte[] Inhalt, int Anzahl, decimal Summe,
            IReadOnlyList<Exportbeleg> Belege)>();

        if (cwb)
        {
            // Both CSV files use the same header built from company, period, time, user and
            // settings.
            var kopf = new ExtfKopf(v.Firma, a.Von, a.Bis, jetzt, Benutzer.Anmeldename, v.Einstellungen);
            var praefix = a.Ziel == Exportziel.Simba ? "Simba" : "DATEV";
            dateien.Add(
                ($"{praefix}_EXTF_Buchungsstapel_{mandant}_{zeitraum}_{stempel}.csv",
                    DatevExtf.Buchungsstapel(kopf, auswahl), auswahl.Count, auswahl.Sum(x => x.Summe),
                    auswahl));
            // Debitorenverzeichnis mit den Kunden der ausgegebenen Belege.
            await using var db = await _factory.CreateDbContextAsync(ct);
            // Receipts without a customer are skipped, and Distinct lists each debtor once. The
            // debtor file is added with zero count, zero sum and no receipts, so it gets no export
            // record.
            var kundenIds = auswahl.Select(x => x.Beleg.KundeId).Where(i => i.HasValue).Select(i => i!.Value)
                .Distinct().ToList();
            var kunden = await db.Kunden.AsNoTracking().Where(k => kundenIds.Contains(k.Id)).ToListAsync(ct);
            dateien.Add(
                ($"{praefix}_EXTF_Debitoren_{mandant}_{zeitraum}_{stempel}.csv",
                    DatevExtf.Debitoren(kopf, kunden), 0, 0m, Array.Empty<Exportbeleg>()));
        }
        else
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            var archiv = await ArchivwurzelAsync(db, ct);
            var paket = new List<XmlBeleg>();
            foreach (var e in auswahl)
            {
                var bilder = new List<(string Name, byte[] Inhalt)>();
                // The archive PDF is attached only when the setting is on and the receipt has a
                // path. A missing file aborts the whole export before anything is recorded.
                if (v.Einstellungen.BelegbilderMitliefern && e.Beleg.ArchivPdfPfad is { } quelle)
                {
                    var datei = Path.Combine(archiv, quelle);
                    if (!File.Exists(datei))
                        throw new InvalidOperationException("Archiv-PDF zu " + e.Beleg.Nummer + " fehlt: " + datei);
                    bilder.Add(("beleg.pdf", await File.ReadAllBytesAsync(datei, ct)));
                }
                paket.Add(new XmlBeleg(e, bilder));
            }

            var praefix = a.Ziel == Exportziel.Simba ? "Simba" : "DATEV";
            var dateinamen = $"{praefix}_Ausgangsrechnungen_{mandant}_{zeitraum}_{stempel}";

            try
            {
                // Erzeuge can return several packages, and each package names the receipt files it
                // contains.
                foreach (var bereit in DatevXmlOnline.Erzeuge(paket, v.Firma, v.Einstellungen, Programmname,
                             jetzt, dateinamen, null))
                {
                    // Receipts are matched to a package through their Belegdatei name, so each
                    // record lists only the receipts in that file.
                    var enthalten = new HashSet<string>(bereit.Dateien);
                    dateien.Add((bereit.Dateiname, bereit.Inhalt, bereit.AnzahlBelege, bereit.Summe,
                        auswahl.Where(e => enthalten.Contains(DatevXmlOnline.Dateinamen(e).Belegdatei)).ToList()));
                }
            }
            catch (DatevExportException except)
            {
                // XML generation errors are passed on as input errors, capped at 30.
                throw new EingabeFehlerException(except.Fehler.Take(30).ToList());
            }
        }

        // Pro Datei nur die tatsächlich enthaltenen Belege; Dateien ohne Belege erhalten
        // keinen Protokolleintrag.
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // All records are saved in one SaveChanges. The checksum is the uppercase hex SHA-256
            // of the exact file bytes returned.
            foreach (var d in dateien.Where(d => d.Belege.Count > 0))
            {
                db.Exportprotokolle.Add(new Exportprotokoll
                {
                    Ziel = a.Ziel, Zeitpunkt = jetzt, Benutzer = Benutzer.Anmeldename,
                    ZeitraumVon = a.Von, ZeitraumBis = a.Bis, Dateiname = d.Name,
                    Pruefsumme = Convert.ToHexString(SHA256.HashData(d.Inhalt)),
                    AnzahlBelege = d.Anzahl, SummeBrutto = d.Summe,
                    Belege = d.Belege.Select(x => new ExportBeleg { BelegId = x.Beleg.Id }).ToList(),
                });
            }
            await db.SaveChangesAsync(ct);
        }
        // The audit entry is written only after the records are saved, and it totals the whole
        // selection across all file names.
        await _protokoll.SchreibeAsync("Exportprotokoll", null, Protokollaktion.Ausgegeben,
            $"{a.Ziel} {a.Von:dd.MM.yyyy}–{a.Bis:dd.MM.yyyy}: {auswahl.Count} Belege, " +
            $"{auswahl.Sum(x => x.Summe):N2} € → {string.Join(", ", dateien.Select(d => d.Name))}", ct);

        // The last value is the number of faulty receipts, which are non-zero here only when they
        // were skipped.
        return new Exportergebnis(dateien.Select(d => new Exportdatei(d.Name, d.Inhalt)).ToList(),
            auswahl.Count, auswahl.Sum(x => x.Summe), fehlerhaft.Count);
    }

    /// <inheritdoc/>
    public async Task<Importergebnis> ImportierenAsync<T>(IReadOnlyList<T> eintraege, string quelle,
        CancellationToken ct = default) where T : Entitaet
    {
        // The method is generic, but only these two entity types are accepted.
        if (typeof(T) != typeof(Kunde) && typeof(T) != typeof(Artikel))
            throw new NotSupportedException("Importiert werden können nur Kunden und Artikel.");

        Pruefe(Rechte.ZumSchreiben(typeof(T)));

        // Row numbers are reported from 1, so entry index 0 appears as "Datensatz 1". At most 20
        // problems are shown.
        var probleme = eintraege.Select((e, i) => (Zeile: i, Fehler: Validiere(e)))
            .Where(x => x.Fehler.Count > 0).Select(x => $"Datensatz {x.Zeile + 1}: {string.Join(" ", x.Fehler)}")
            .ToList();
        if (probleme.Count > 0) throw new EingabeFehlerException(probleme.Take(20).ToList());

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Der Musterkunde kann nicht per Import geändert werden; die IstMuster-Markierung
        // gibt nicht die Importdatei vor, sondern das System.
        var musterIds = await db.Kunden.Where(k => k.IstMuster).Select(k => k.Id).ToListAsync(ct);
        foreach (var k in eintraege.OfType<Kunde>())
        {
            // Id 0 means a new entry. An existing Id that belongs to a pattern customer aborts the
            // import before any write, and IstMuster is then cleared on every imported customer.
            if (k.Id != 0 && musterIds.Contains(k.Id))
                throw new EingabeFehlerException([
                    "Der Musterkunde (" + k.Kundennummer + ") kann nicht per Import geändert werden. Bitte diese Zeile entfernen."]);
            k.IstMuster = false;
        }
        // The transaction starts only after all checks have passed, so failed validation opens
        // nothing.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        int neu = 0;
        int geaendert = 0;
        foreach (T e in eintraege)
        {
            // Every imported article is saved with Steuersatz set to null, whatever the file
            // contained.
            if (e is Artikel a) a.Steuersatz = null;
            // Entries with Id 0 are inserted; entries with any other Id are attached with Update,
            // which marks all their columns as modified.
            if (e.Id == 0)
            {
                db.Add(e);
                neu++;
            }
            else
            {
                db.Update(e);
                geaendert++;
            }
        }
        try
        {
            // If saving throws, the commit is skipped and disposing the uncommitted transaction
            // rolls it back, so no entry of the batch is kept.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new InvalidOperationException(
                "Ein Datensatz wurde während des Imports von einem anderen Benutzer geändert. Bitte erneut prüfen und importieren.");
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Only inner messages containing "UNIQUE" (case-insensitive) are caught here; other
            // database errors pass through unchanged.
            throw new EingabeFehlerException([
                typeof(T) == typeof(Kunde)
                    ? "Eine Kunden- oder Debitorennummer ist inzwischen bereits vergeben. Bitte erneut prüfen."
                    : "Ein Schlüssel ist bereits vergeben. Bitte erneut prüfen."]);
        }

        // Both counters reflect inserts and updates as planned and are logged only after a
        // successful commit.
        await _protokoll.SchreibeAsync(typeof(T).Name, null, Protokollaktion.Importiert,
            $"CSV-Import {quelle}: {neu} neu, {geaendert} aktualisiert", ct);
        return new Importergebnis(neu, geaendert);
    }

    public async Task<Formularlayout> LayoutLadenAsync(int id, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws if no layout has this id, and the entity is read without tracking.
        return await db.Formularlayouts.AsNoTracking().SingleAsync(l => l.Id == id, ct);
    }
}
