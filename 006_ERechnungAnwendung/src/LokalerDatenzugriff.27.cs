/*
 * Prepares a finalized document for sending by mail in a fixed order: permission check, licence
 * check, validation of addresses and subject, loading of the document and the mail account, and
 * finally assembly of the attachments from the archive. Each phase opens its own short-lived
 * database context, and each is disposed before the next step starts. All input errors are
 * collected and thrown together as one EingabeFehlerException before any document or archive file
 * is read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Import;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Nummerierung;
using ERechnung.Core.Rechnen;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Einstellungen;
using ERechnung.Data;
using ERechnung.Export.Pdf;
using ERechnung.Export.ZugferdXml;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // --- Belege --------------------------------------------------------------------------------------------

    public async Task<(Beleg beleg, MailKonto? konto, List<string> an, List<string> cc, List<string> bcc, List<Anhang> anhaenge)> MailVorbereitenAsync(
        int belegId, Versandauftrag auftrag, bool anMussSein, CancellationToken ct)
    {
        // The permission check runs before any database access.
        Pruefe(Recht.BelegDrucken);

        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // Only two columns are projected; for an unknown id stamm is null, so the licence
            // check runs with IstMuster false and no customer, and the missing document only fails
            // later at SingleAsync.
            var stamm = await db.Belege.Where(x => x.Id == belegId).Select(x => new { x.IstMuster, x.KundeId }).SingleOrDefaultAsync(ct);
            await LizenzPruefenAsync(stamm?.IstMuster ?? false, stamm?.KundeId, null, ct);
        }
        var mcAn = ERechnung.Mail.Adressen.Zerlege(auftrag.An).ToList();
        var mcCc = ERechnung.Mail.Adressen.Zerlege(auftrag.Cc).ToList();
        var mcBcc = ERechnung.Mail.Adressen.Zerlege(auftrag.Bcc).ToList();
        // Invalid entries from An, Cc and Bcc are gathered into one list, so two bad addresses
        // yield two separate messages shown together.
        var fehler = ERechnung.Mail.Adressen.Ungueltige(auftrag.An).Concat(ERechnung.Mail.Adressen.Ungueltige(auftrag.Cc)).Concat(ERechnung.Mail.Adressen.Ungueltige(auftrag.Bcc))
            .Select(a => $"„{a}“ ist keine gültige E-Mail-Adresse.").ToList();
        // Recipient and subject are required only when anMussSein is true; otherwise an empty An
        // field and a blank subject pass.
        if (anMussSein && mcAn.Count == 0) fehler.Add("Bitte mindestens einen Empfänger im Feld „An“ angeben.");
        if (anMussSein && string.IsNullOrWhiteSpace(auftrag.Betreff)) fehler.Add("Der Betreff fehlt.");
        if (fehler.Count > 0) throw new EingabeFehlerException(fehler);

        Beleg beleg;
        MailKonto? konto;
        await using (var db2 = await _factory.CreateDbContextAsync(ct))
        {
            beleg = await db2.Belege.AsNoTracking().SingleAsync(x => x.Id == belegId, ct);
            // Versendet wird nur das Festgeschriebene – so ist sichergestellt, dass genau das
            // archivierte Original beim Empfänger ankommt.
            if (!beleg.IstFestgeschrieben)
                throw new InvalidOperationException("Nur festgeschriebene Belege können versendet werden – so ist sichergestellt, dass genau das archivierte Original beim Empfänger ankommt.");
            var werte = await MailwerteAsync(db2, ct);
            konto = KontoAus(werte, true);
        }

        // The archived PDF is always attached; the XML is added only when requested and when the
        // archive actually holds one.
        var datei = await _festschreibung.ArchivLesenAsync(belegId, ct);
        var anhaenge = new List<Anhang> { new($"{Belegdateiname(beleg)}.pdf", datei.Pdf, "application/pdf") };
        if (auftrag.MitXml && datei.Xml != null)
            anhaenge.Add(new($"{Belegdateiname(beleg)}.xml", datei.Xml, "application/xml"));

        // For a dunning notice, the archived PDFs of the dunned invoices follow, read one by one
        // after their query context is disposed.
        if (auftrag.MitOriginalrechnungen)
        {
            List<Beleg> gemahnte;
            await using (var dbMahn = await _factory.CreateDbContextAsync(ct))
                gemahnte = await GemahnteRechnungenAsync(dbMahn, beleg, ct);
            foreach (var vorher in gemahnte)
            {
                var d = await _festschreibung.ArchivLesenAsync(vorher.Id, ct);
                anhaenge.Add(new($"{Belegdateiname(vorher)}.pdf", d.Pdf, "application/pdf"));
            }
        }
        // Extra attachments always come last, after the document and any dunned invoices.
        anhaenge.AddRange(auftrag.Zusatzanhaenge);

        return (beleg, konto, mcAn, mcCc, mcBcc, anhaenge);
    }

    private enum Spaltentyp
    {
        Text = 0,
        Zahl = 1,
        Ganzzahl = 2,
        Datum = 3,
    }
}
