/*
 * Turns a dunning request into a saved reminder document and loads mail account settings, each
 * behind a permission check. The reminder path checks the selection against the overdue
 * suggestions for the cut-off date and takes the customer from the oldest invoice. It sets texts
 * and payment terms from the configured dunning level, then adds a position per invoice plus
 * optional interest, flat-fee and charge positions before saving. A short-lived database context
 * finds invoices already charged a flat fee.
 */
using ERechnung.Core;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export;
using EFCore = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Texte;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    #region Mahnwesen

    public async Task<Beleg> MahnungErstellenAsync(Mahnauftrag auftrag, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        if (auftrag.RechnungIds.Count == 0)
            throw new EingabeFehlerException(new Meldung<string>("Bitte mindestens eine Rechnung auswählen."));

        var optionen = await MahneinstellungenAsync(ct);
        var stufe = optionen.Stufen.FirstOrDefault(s => s.Stufe == auftrag.Stufe)
            ?? throw new EingabeFehlerException(new Meldung<string>($"Mahnstufe {auftrag.Stufe} ist nicht eingerichtet."));
        // Any selected id missing from the suggestions for this cut-off date rejects the whole
        // request, not just that invoice.
        var vorschlaege = (await MahnvorschlaegeAsync(auftrag.Stichtag, ct)).ToDictionary(v => v.RechnungId);
        if (auftrag.RechnungIds.Where(id => !vorschlaege.ContainsKey(id)).ToList().Count > 0)
            throw new InvalidOperationException("Mindestens eine gewählte Rechnung ist nicht (mehr) überfällig, bezahlt oder storniert.");
        // Sorting by due date makes the first entry the oldest invoice, which supplies the
        // customer and, for a single invoice, the reference and subject.
        var gewaehlt = auftrag.RechnungIds.Select(id => vorschlaege[id]).OrderBy(v => v.Faelligkeit).ToList();
        // An invoice without a customer id is identified by its name string, so two such invoices
        // with the same name count as one customer.
        if (gewaehlt.Select(v => v.KundeId?.ToString() ?? v.Kunde).Distinct().Count() > 1)
            throw new EingabeFehlerException(new Meldung<string>("Eine Sammelmahnung kann nur Rechnungen desselben Kunden enthalten."));

        var erste = await BelegLadenAsync(gewaehlt[0].RechnungId, ct);
        var mahnung = await NeuerBelegAsync(Belegart.Zahlungserinnerung, erste.KundeId, ct);
        if (erste.KundeId == null)
            EmpfaengerKopieren(erste, mahnung);
        // The compound OR can only set the sample flag from the oldest invoice, never clear one
        // the new document already has.
        mahnung.IstMuster |= erste.IstMuster;
        mahnung.Mahnstufe = stufe.Stufe;
        mahnung.BezugBelegId = gewaehlt.Count == 1 ? gewaehlt[0].RechnungId : null;
        mahnung.Betreff = Verzug.Betreff(stufe, gewaehlt.Count == 1
            ? $"{Platzhalter.Belegartname(gewaehlt[0].Art)} {gewaehlt[0].Nummer}" : $"{gewaehlt.Count} offenen Rechnungen");
        mahnung.Kopftext = "Sehr geehrte Damen und Herren,\n" + stufe.Text;
        mahnung.Fusstext = string.IsNullOrWhiteSpace(stufe.Schlusstext)
            ? "Sollten Sie die Zahlung inzwischen geleistet haben, betrachten Sie dieses Schreiben bitte als gegenstandslos."
            : stufe.Schlusstext;
        // The level's own deadline wins over the general payment term, and both discount tiers and
        // the payment condition are cleared first because the payment text below is generated from
        // these fields.
        mahnung.ZahlungszielTage = stufe.Frist ?? optionen.Zahlungsfrist;
        mahnung.SkontoProzent = null;
        mahnung.SkontoTage = null;
        mahnung.Skonto2Prozent = null;
        mahnung.Skonto2Tage = null;
        mahnung.ZahlungsbedingungId = null;
        mahnung.Zahlungstext = Zahlungstexte.Standardvorlage(mahnung);

        HashSet<int> schon;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // Casting to nullable int lets Contains compare against the nullable reference column
            // in the query.
            var ids = gewaehlt.Select(g => (int?)g.RechnungId).ToList();
            // Only finalized reminders count, so a flat fee on a draft does not stop it being
            // charged again.
            schon = (await db.Belegpositionen.AsNoTracking()
                .Where(p => ids.Contains(p.BezugBelegId) && p.Bezeichnung.StartsWith("Verzugspauschale"))
                .Join(db.Belege.Where(b => b.Art == Belegart.Zahlungserinnerung && b.FestgeschriebenAm != null),
                    p => p.BelegId, b => b.Id, (p, b) => p.BezugBelegId!.Value)
                .ToListAsync(ct)).ToHashSet();
        }
        foreach (var v in gewaehlt)
        {
            // The breakdown appears only when the open amount differs from the total; e.g. total
            // 1000, open 600, retained 100 gives paid 300, retained 100, dunned 600.
            mahnung.Positionen.Add(Position($"{Platzhalter.Belegartname(v.Art)} {v.Nummer} vom {v.Datum:dd.MM.yyyy}, fällig am {v.Faelligkeit:dd.MM.yyyy}", v.Offen, v.RechnungId,
                v.Offen != v.Zahlbetrag ? $"Rechnungsbetrag {Euro(v.Zahlbetrag)}, bereits gezahlt {Euro(v.Zahlbetrag - v.Offen - v.Einbehalten)}"
                    + (v.Einbehalten > 0m ? $", einbehalten (noch nicht fällig) {Euro(v.Einbehalten)}" : "") + $", angemahnt {Euro(v.Offen)}" : null));
            if (auftrag.Zinsen)
            {
                // Interest runs from the day after the due date up to the cut-off date, using the
                // level's fixed rate when set and otherwise the configured base rates.
                var zinsen = Verzug.Zinsen(v.Offen, v.Faelligkeit.AddDays(1), auftrag.Stichtag,
                    v.IstUnternehmer, optionen.Basiszinsen, stufe.Zinssatz);
                if (zinsen.Zinsen > 0m)
                    mahnung.Positionen.Add(Position($"Verzugszinsen auf {Euro(v.Offen)} vom {v.Faelligkeit.AddDays(1):dd.MM.yyyy} bis "
                        + $"{auftrag.Stichtag:dd.MM.yyyy}" + (stufe.Zinssatz is { } p ? $" ({p:0.##} % p. a.)" : " (§ 288 BGB)"),
                        zinsen.Zinsen, v.RechnungId, string.Join("\n", zinsen.Abschnitte.Select(a => $"{a.Von:dd.MM.yyyy}–{a.Bis:dd.MM.yyyy}: "
                            + $"{a.Tage} Tage zu {a.Zinssatz:0.00} % p. a. = {Euro(a.Zinsen)}"))));
            }
            // The flat fee is only for business customers and is skipped for invoices already
            // charged one.
            if (auftrag.Pauschale && stufe.Pauschale > 0m && v.IstUnternehmer && !schon.Contains(v.RechnungId))
                mahnung.Positionen.Add(Position($"Verzugspauschale nach § 288 Abs. 5 BGB zu {v.Nummer}", stufe.Pauschale, v.RechnungId));
        }
        // The dunning charge is added once per reminder and carries no invoice reference.
        if (auftrag.Gebuehr && stufe.Gebuehr > 0m)
            mahnung.Positionen.Add(Position($"Mahngebühr ({stufe.Bezeichnung})", stufe.Gebuehr));
        return await BelegSpeichernAsync(mahnung, ct);
    }

    #endregion

    #region Mailversand

    public async Task<MailEinstellungen> MailEinstellungenLadenAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Stammdaten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var werte = await MailwerteAsync(db, ct);
        var konto = KontoAus(werte, false);
        // Without a configured sender address, the first company record supplies the address and,
        // only if the configured name is empty, the name.
        if (string.IsNullOrWhiteSpace(konto.AbsenderAdresse))
        {
            var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct);
            konto = konto with { AbsenderName = konto.AbsenderName.Length > 0 ? konto.AbsenderName : firma?.Name ?? "",
                AbsenderAdresse = firma?.Email ?? "" };
        }
        // Only whether a password entry exists is returned, not the password itself.
        return new MailEinstellungen(konto, werte.ContainsKey("Mail.Passwort"));
    }

    #endregion
}
