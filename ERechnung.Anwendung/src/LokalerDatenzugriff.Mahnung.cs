/*
 * Builds a dunning letter for one customer's overdue invoices and reads the mail account settings.
 * MahnungErstellenAsync checks the right and validates the chosen invoices against the current
 * suggestions for the cutoff date. It creates a new document from the earliest-due invoice, adds
 * one line per invoice plus optional interest, flat-fee and charge lines, and saves it through
 * BelegSpeichernAsync. A separate short-lived context is opened only to find flat fees already
 * charged. MahnvorschlaegeAsync lists the overdue open invoices with their next due stage.
 * MailEinstellungenAsync reads the stored mail values and fills a missing sender from the
 * company record.
 */
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Datenzugriff der Einzelplatz-Anwendung: direkt gegen die
/// SQLite-Datei, jede Operation in einem kurzlebigen <see cref="ERechnungDbContext"/>.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Beleg> MahnungErstellenAsync(Mahnauftrag auftrag, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        if (auftrag.RechnungIds.Count == 0)
            throw new EingabeFehlerException("Bitte mindestens eine Rechnung auswählen.");
        var einstellungen = await MahneinstellungenAsync(ct);
        var stufe = einstellungen.Stufen.FirstOrDefault(s => s.Stufe == auftrag.Stufe)
            ?? throw new EingabeFehlerException($"Mahnstufe {auftrag.Stufe} ist nicht eingerichtet.");
        var vorschlaege = (await MahnvorschlaegeAsync(auftrag.Stichtag, ct)).ToDictionary(v => v.RechnungId);
        // Every chosen id must be among the suggestions for the cutoff date; one missing id
        // rejects the whole request rather than being skipped.
        if (auftrag.RechnungIds.Where(id => !vorschlaege.ContainsKey(id)).ToList() is { Count: > 0 })
            throw new InvalidOperationException(
                "Mindestens eine gewählte Rechnung ist nicht (mehr) überfällig, bezahlt oder storniert.");
        // Sorting by due date makes faellige[0] the earliest-due invoice, which supplies the
        // customer and recipient for the letter.
        var faellige = auftrag.RechnungIds.Select(id => vorschlaege[id]).OrderBy(v => v.Faelligkeit).ToList();
        // Customer identity is the id when present, otherwise the name text, so two invoices
        // without KundeId but with different names count as different customers.
        if (faellige.Select(v => v.KundeId?.ToString() ?? v.Kunde).Distinct().Count() > 1)
            throw new EingabeFehlerException("Eine Sammelmahnung kann nur Rechnungen desselben Kunden enthalten.");
        var quelle = await BelegLadenAsync(faellige[0].RechnungId, ct);
        var beleg = await NeuerBelegAsync(Belegart.Mahnung, quelle.KundeId, ct);
        // Without a customer record the recipient has to be copied from the source invoice.
        if (quelle.KundeId is null) EmpfaengerKopieren(quelle, beleg);
        beleg.IstMuster |= quelle.IstMuster;
        beleg.Mahnstufe = stufe.Stufe;
        // Only a single-invoice letter references its invoice here; a collective letter references
        // each invoice through its lines.
        beleg.BezugBelegId = faellige.Count == 1 ? faellige[0].RechnungId : null;
        beleg.Betreff = Verzug.Betreff(stufe, faellige.Count == 1
            ? $"{Platzhalter.Belegartname(faellige[0].Art)} {faellige[0].Nummer}"
            : $"{faellige.Count} offenen Rechnungen");
        beleg.Kopftext = "Sehr geehrte Damen und Herren,\n" + stufe.Text;
        beleg.Fusstext = string.IsNullOrWhiteSpace(stufe.Schlusstext)
            ? "Sollten Sie die Zahlung inzwischen geleistet haben, betrachten Sie dieses Schreiben bitte als gegenstandslos."
            : stufe.Schlusstext;
        beleg.ZahlungszielTage = stufe.Frist ?? einstellungen.Zahlungsfrist;
        // Discount and payment-condition values are cleared before the payment text is built from
        // the document, so that text shows only the deadline.
        beleg.SkontoProzent = beleg.Skonto2Prozent = null;
        beleg.SkontoTage = beleg.Skonto2Tage = null;
        beleg.ZahlungsbedingungId = null;
        beleg.Zahlungstext = Zahlungstexte.Standardvorlage(beleg);
        // Bereits berechnete Verzugspauschalen (aus früheren Mahnungen) werden übersprungen.
        HashSet<int> schonGerechneteIds;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            var ids = faellige.Select(v => (int?)v.RechnungId).ToList();
            // Collects invoices that already carry a line starting with "Verzugspauschale" on a
            // finalized dunning letter; lines on unfinalized letters do not count.
            schonGerechneteIds = (await db.Belegpositionen.AsNoTracking()
                .Where(p => ids.Contains(p.BezugBelegId) && p.Bezeichnung.StartsWith("Verzugspauschale"))
                .Join(db.Belege.Where(b => b.Art == Belegart.Mahnung && b.FestgeschriebenAm != null),
                    p => p.BelegId, b => b.Id, (p, b) => p.BezugBelegId!.Value)
                .ToListAsync(ct)).ToHashSet();
        }
        foreach (var v in faellige)
        {
            // The detail text appears only when Offen differs from Zahlbetrag, e.g. Zahlbetrag
            // 1000, Offen 600, Einbehalten 100 gives paid 300, withheld 100, claimed 600.
            beleg.Positionen.Add(DienstleistungSatz($"{Platzhalter.Belegartname(v.Art)} {v.Nummer} vom {v.Datum:dd.MM.yyyy}, fällig am {v.Faelligkeit:dd.MM.yyyy}",
                v.Offen, v.RechnungId, v.Offen != v.Zahlbetrag ? $"Rechnungsbetrag {Euro(v.Zahlbetrag)}, bereits gezahlt {Euro(v.Zahlbetrag - v.Offen - v.Einbehalten)}{(v.Einbehalten > 0 ? $", einbehalten (noch nicht fällig) {Euro(v.Einbehalten)}" : "")}, angemahnt {Euro(v.Offen)}" : null));
            if (auftrag.Zinsen)
            {
                // Interest runs from the day after the due date up to the cutoff date; the label
                // names the step's fixed rate when set, otherwise § 288 BGB, and each period goes
                // into the detail text.
                var zinsen = Verzug.Zinsen(v.Offen, v.Faelligkeit.AddDays(1), auftrag.Stichtag, v.IstUnternehmer,
                    einstellungen.Basiszinsen, stufe.Zinssatz);
                if (zinsen.Zinsen > 0)
                {
                    beleg.Positionen.Add(DienstleistungSatz(
                        $"Verzugszinsen auf {Euro(v.Offen)} vom {v.Faelligkeit.AddDays(1):dd.MM.yyyy} bis {auftrag.Stichtag:dd.MM.yyyy}"
                        + (stufe.Zinssatz is { } zs ? $" ({zs:0.##} % p. a.)" : " (§ 288 BGB)"),
                        zinsen.Zinsen, v.RechnungId,
                        string.Join("\n", zinsen.Abschnitte.Select(a => $"{a.Von:dd.MM.yyyy}–{a.Bis:dd.MM.yyyy}: {a.Tage} Tage zu {a.Zinssatz:0.00} % p. a. = {Euro(a.Zinsen)}"))));
                }
            }
            // Only business customers get the fee, and at most once per invoice across finalized
            // letters; its description must keep the "Verzugspauschale" prefix that the lookup
            // above matches.
            if (auftrag.Pauschale && stufe.Pauschale > 0 && v.IstUnternehmer && !schonGerechneteIds.Contains(v.RechnungId))
                beleg.Positionen.Add(DienstleistungSatz($"Verzugspauschale nach § 288 Abs. 5 BGB zu {v.Nummer}", stufe.Pauschale, v.RechnungId, null));
        }
        // The charge is one line per letter, not per invoice, and has no invoice reference.
        if (auftrag.Gebuehr && stufe.Gebuehr > 0)
            beleg.Positionen.Add(DienstleistungSatz($"Mahngebühr ({stufe.Bezeichnung})", stufe.Gebuehr, null, null));
        return await BelegSpeichernAsync(beleg, ct);
    }

    /// <summary>
    /// Die zum Stichtag überfälligen, noch offenen Rechnungen mit der nächsten fälligen Mahnstufe
    /// (null, solange keine weitere Stufe fällig ist). Ein noch nicht fälliger Einbehalt wird nicht angemahnt.
    /// </summary>
    public async Task<List<Mahnvorschlag>> MahnvorschlaegeAsync(DateOnly stichtag, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        var einstellungen = await MahneinstellungenAsync(ct);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rechnungen = await db.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.FestgeschriebenAm != null && b.Status != Belegstatus.Storniert && MahnbareArten.Contains(b.Art))
            .ToListAsync(ct);
        var vorschlaege = new List<Mahnvorschlag>();
        foreach (var b in rechnungen)
        {
            var faellig = b.Faelligkeit ?? b.Datum;
            if (faellig >= stichtag) continue;
            var gueltig = b.Zahlungen.Where(z => !z.Storniert).ToList();
            var einbehalten = gueltig.Where(z => z.Art == Zahlungsart.Einbehalt && z.FaelligAm > stichtag).Sum(z => z.Betrag);
            var offen = b.Zahlbetrag - gueltig.Where(z => z.MindertOffen).Sum(z => z.Betrag + z.Skonto) - einbehalten;
            if (offen <= 0.005m) continue;
            vorschlaege.Add(new Mahnvorschlag(b.Id, b.Art, b.Nummer ?? "", b.KundeId, b.EmpfaengerFirma ?? b.EmpfaengerName ?? "",
                b.Datum, faellig, b.Zahlbetrag, offen, stichtag.DayNumber - faellig.DayNumber, b.Mahnstufe, b.LetzteMahnungAm,
                Verzug.NaechsteStufe(b.Mahnstufe, faellig, b.LetzteMahnungAm, stichtag, einstellungen.Stufen),
                b.EmpfaengerIstUnternehmer, einbehalten));
        }
        return vorschlaege.OrderBy(v => v.Faelligkeit).ThenBy(v => v.Nummer).ToList();
    }

    /// <summary>Das Mailkonto aus den Einstellungen, das Passwort steht nie da drin.
    /// Solange die Absender-Adresse fehlt, kommt sie von der Firma.</summary>
    public async Task<MailEinstellungen> MailEinstellungenAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var werte = await MailwerteAsync(db, ct);
        var konto = KontoAus(werte, false);
        // The name is kept if set, otherwise the company name is used; the address is always taken
        // from the company e-mail, or left empty.
        if (string.IsNullOrWhiteSpace(konto.AbsenderAdresse))
        {
            var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct);
            konto = konto with
            {
                AbsenderName = konto.AbsenderName.Length > 0 ? konto.AbsenderName : firma?.Name ?? "",
                AbsenderAdresse = firma?.Email ?? "",
            };
        }
        // The second value reports only whether a password entry exists; the password itself is
        // never returned.
        return new(konto, werte.ContainsKey("Mail.Passwort"));
    }
}
