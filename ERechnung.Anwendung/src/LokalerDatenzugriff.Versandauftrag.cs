/*
 * Prepares an archived document for mail without sending it. The method checks the right first,
 * then the licence. It then parses and validates the To, Cc and Bcc fields, reads the document and
 * the mail account, and builds the attachments from the archive. Each database step opens its own
 * short-lived context and disposes of it before the next step starts, so archive reads run with no
 * context open. The caller gets back the document, the account, the three address lists and the
 * attachments.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Der Zugriff auf die Datenbank, <b>im Arbeitsspeicher des laufenden Programms</b>.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // ------------------------------------------------------------------------------ Vorbereitung & E-Mail

    private async Task<(Beleg, MailKonto, List<string>, List<string>, List<string>, List<Anhang>)>
        VersandauftragPruefenAsync(int belegId, Versandauftrag auftrag, bool anMussSein,
            CancellationToken ct = default)
    {
        // This runs before any database access or address parsing.
        Pruefe(Recht.BelegeBearbeiten);

        // 1. Lizenz prüfen: Musterbeleg und Kunde des Belegs.
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // Only IstMuster and KundeId are read. An unknown belegId yields null here, so the
            // licence check gets false and no customer, and the missing document only fails later
            // at SingleAsync.
            var muster = await db.Belege.Where(b => b.Id == belegId)
                .Select(b => new { b.IstMuster, b.KundeId })
                .SingleOrDefaultAsync(ct);
            await LizenzPruefenAsync(muster?.IstMuster ?? false, muster?.KundeId, null, ct);
        }

        // 2. Empfänger: alle Schreibweisen aufgelöst, ungültige gesammelt benannt – ein Durchlauf.
        var an = Adressen.Zerlege(auftrag.An).ToList();
        var cc = Adressen.Zerlege(auftrag.Cc).ToList();
        var bcc = Adressen.Zerlege(auftrag.Bcc).ToList();

        // Bad entries from all three fields go into one list, so the exception names every problem
        // at once instead of stopping at the first.
        var fehler = Adressen.Ungueltige(auftrag.An).Concat(Adressen.Ungueltige(auftrag.Cc))
            .Concat(Adressen.Ungueltige(auftrag.Bcc))
            .Select(a => $"„{a}“ ist keine gültige E-Mail-Adresse.").ToList();
        // Both required-field checks depend on anMussSein; with it false, an empty To field or
        // subject passes and only malformed addresses fail.
        if (anMussSein && an.Count == 0) fehler.Add("Bitte mindestens einen Empfänger im Feld „An“ angeben.");
        if (anMussSein && string.IsNullOrWhiteSpace(auftrag.Betreff)) fehler.Add("Der Betreff fehlt.");
        if (fehler.Count > 0) throw new EingabeFehlerException(fehler);

        // 3. Datenbank lesen und verlassen.
        Beleg beleg;
        MailKonto konto;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // The entity outlives this context's block, so it is read without change tracking.
            beleg = await db.Belege.AsNoTracking().SingleAsync(x => x.Id == belegId, ct);
            if (!beleg.IstFestgeschrieben)
                throw new InvalidOperationException(
                    "Nur festgeschriebene Belege können versendet werden – so ist sichergestellt, " +
                    "dass genau das archivierte Original beim Empfänger ankommt.");

            konto = KontoAus(await MailwerteAsync(db, ct), true);
        }

        // 4. Anhänge aus dem Ablageort.
        var dateien = await _festschreibung.ArchivLesenAsync(belegId, ct);
        var anhaenge = new List<Anhang>
        {
            new(Belegdateiname(beleg) + ".pdf", dateien.Pdf, "application/pdf"),
        };
        // The XML is attached only when it is requested and the archive holds one; otherwise it is
        // left out without an error.
        if (auftrag.MitXml && dateien.Xml is not null)
            anhaenge.Add(new Anhang(Belegdateiname(beleg) + ".xml", dateien.Xml, "application/xml"));

        // Checkbox „Originalrechnungen anhängen“: die gemahnten Rechnungen können in derselben Mail mit.
        if (auftrag.MitOriginalrechnungen)
        {
            List<Beleg> originale;
            // A new context is needed because the earlier ones are already disposed.
            await using (var db = await _factory.CreateDbContextAsync(ct))
                originale = await GemahnteRechnungenAsync(beleg, db, ct);

            foreach (var original in originale)
            {
                // The originals are read one after another and attached as PDF only, even when
                // MitXml is set.
                var daten = await _festschreibung.ArchivLesenAsync(original.Id, ct);
                anhaenge.Add(new Anhang(Belegdateiname(original) + ".pdf", daten.Pdf, "application/pdf"));
            }
        }

        // Extra attachments are appended unchanged, after the document's own files and the
        // originals.
        anhaenge.AddRange(auftrag.Zusatzanhaenge);

        return (beleg, konto, an, cc, bcc, anhaenge);
    }
}
