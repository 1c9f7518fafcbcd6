/*
 * Handles two groups of document work: SEPA direct debits and copying documents. For debits,
 * LastschriftenAsync loads finalized, non-cancelled, non-sample invoices marked for direct debit
 * together with their payments, and works out each open amount with Offen.
 * LastschriftdateiErstellenAsync checks the chosen invoices, builds one collection entry per
 * invoice, has Lastschriftdatei produce the XML and stamps each invoice with the creation time.
 * LastschriftenEingezogenAsync reuses the open list to book one payment per selected invoice.
 * DuplizierenAsync turns one source document into a saved draft per distinct customer through
 * NeuerBelegAsync, Kopie and BelegSpeichernAsync, then collects tax notices for the new drafts.
 */
using System.Globalization;
using ERechnung.Core.Model;
using ERechnung.Core;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Zahlung;
using ERechnung.Core.Dienste;
using ERechnung.Export;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

partial class LokalerDatenzugriff
{
    // ============================ Lastschriften (SEPA-DD) ============================

    /// <summary>
    /// Rechnungen zum Lastschrifteinzug. Mit <paramref name="nurOffen"/> nur die noch nicht bezahlten.
    /// </summary>
    public async Task<IReadOnlyList<Lastschriftzeile>> LastschriftenAsync(bool nurOffen = true,
        CancellationToken ct = default)
    {
        // The role check runs before any context is opened, so a caller without read rights never
        // reaches the database.
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);

        // Payments are included because Offen sums them. The filter keeps only direct-debit
        // documents that have a finalization time, are not cancelled and are not samples; the list
        // is ordered by collection date, then number.
        var belege = await db.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.Lastschrift && b.FestgeschriebenAm != null && b.Status != Belegstatus.Storniert && !b.IstMuster)
            .OrderBy(b => b.Einzugsdatum).ThenBy(b => b.Nummer)
            .ToListAsync(ct);

        // The collection date falls back to the invoice date, and a row counts as paid once its
        // open amount is zero or less. The nurOffen filter runs in memory after the rows are
        // built.
        return belege
            .Select(b => new Lastschriftzeile(b.Id, b.Nummer ?? "", b.EmpfaengerFirma ?? b.EmpfaengerName ?? "",
                b.Datum, b.Einzugsdatum ?? b.Datum, Offen(b), b.MandatsReferenz ?? "", b.LastschriftDateiAm,
                Offen(b) <= 0m))
            .Where(z => !nurOffen || !z.Bezahlt)
            .ToList();
    }

    /// <summary>
    /// Open amount is Zahlbetrag minus amount plus discount of every payment that is not cancelled
    /// and has MindertOffen set. For example, 119 with a payment of 100 and discount 2.38 leaves
    /// 16.62; an overpayment gives a negative value, which callers treat as paid.
    /// </summary>
    private static decimal Offen(Beleg b)
        => b.Zahlbetrag - b.Zahlungen.Where(z => !z.Storniert && z.MindertOffen).Sum(z => z.Betrag + z.Skonto);

    /// <summary>
    /// Erzeugt die Lastschriftdatei für die gewählten Rechnungen und vermerkt an ihnen den Zeitpunkt der
    /// Dateierstellung; festgelegt wird der Fälligkeitstag.
    /// </summary>
    public async Task<Lastschriftdateiergebnis> LastschriftdateiErstellenAsync(
        IReadOnlyList<int> belegIds, CancellationToken ct = default)
    {
        // Both the accounting right and the subscription-billing module are required before the
        // database is touched.
        Pruefe(Recht.Buchhaltung);
        await ModulPruefenAsync("abo-rechnungen", ct);
        await using var db = await _factory.CreateDbContextAsync(ct);

        // FirstAsync throws when no company row exists. The company supplies the creditor ID and
        // is handed to the file generator.
        var firma = await db.Firmen.AsNoTracking().FirstAsync(ct);
        // The documents are loaded tracked because LastschriftDateiAm is written to them later.
        // Requested ids with no matching document are simply absent from the list.
        var belege = await db.Belege.Where(b => belegIds.Contains(b.Id))
            .Include(b => b.Zahlungen).ToListAsync(ct);

        var meldungen = new List<string>();
        // Each document gets at most one message, the first check that matches in this order. All
        // messages are collected so the user sees every problem at once.
        foreach (var b in belege)
        {
            if (b.IstMuster) meldungen.Add($"{b.Nummer}: Musterbelege lassen sich nicht einziehen.");
            else if (!b.Lastschrift || !b.IstFestgeschrieben) meldungen.Add($"{b.Nummer}: keine festgeschriebene Lastschrift-Rechnung.");
            else if (b.Status == Belegstatus.Storniert) meldungen.Add($"{b.Nummer}: storniert.");
            else if (Offen(b) <= 0m) meldungen.Add($"{b.Nummer}: bereits bezahlt.");
        }
        // An empty selection, or one whose ids all miss, is reported here alongside any other
        // messages.
        if (belege.Count == 0) meldungen.Add("Bitte mindestens eine Lastschrift auswählen.");
        // The creditor ID is checked even when the document checks already failed, so both
        // problems appear together.
        if (!Glaeubiger.IstGueltig(firma.GlaeubigerId)) meldungen.Add("In den Firmendaten fehlt eine gültige Gläubiger-Identifikationsnummer.");
        // The throw happens before any XML is built or anything is saved.
        if (meldungen.Count > 0) throw new EingabeFehlerException(meldungen);

        // One timestamp is used for the message id, the generator call, the LastschriftDateiAm
        // stamps and the file name, so all of them agree.
        var jetzt = _zeit.GetLocalNow().DateTime;
        // Der Fälligkeitstag muss mindestens einen Tag im Voraus liegen.
        var posten = belege.Select(b => new Lastschriftposten(
            b.Nummer ?? "", Offen(b), b.MandatsReferenz!, b.MandatDatum!.Value,
            b.LastschriftIban!, b.LastschriftBic, b.EmpfaengerFirma ?? b.EmpfaengerName ?? "",
            $"Rechnung {b.Nummer} vom {b.Datum:dd.MM.yyyy}",
            Max(b.Einzugsdatum ?? Heute, Heute.AddDays(1)), b.Lastschriftart)).ToList();

        // The message id carries the timestamp down to the second.
        var nachrichtenId = $"AVO-{jetzt:yyyyMMddHHmmss}";
        byte[] xml;
        // An ArgumentException from the generator becomes an input error; nothing has been written
        // at this point.
        try { xml = Lastschriftdatei.Erzeugen(firma, posten, jetzt, nachrichtenId); }
        catch (ArgumentException e) { throw new EingabeFehlerException([e.Message]); }

        // The stamps are set only after the XML exists, and a single SaveChangesAsync writes them
        // for all invoices.
        foreach (var b in belege) b.LastschriftDateiAm = jetzt;
        await db.SaveChangesAsync(ct);
        // The log entry has no document id because it covers several invoices. The total is
        // formatted with German number formatting, and each entry's EndToEndId is listed.
        await _protokoll.SchreibeAsync("Beleg", null, Protokollaktion.Exportiert,
            $"Lastschriftdatei {nachrichtenId}: {posten.Count} Einzüge, {posten.Sum(p => p.Betrag).ToString("N2", CultureInfo.GetCultureInfo("de-DE"))} € " +
            $"({string.Join(", ", posten.Select(p => p.EndToEndId))})", ct);
        // The file name carries the same timestamp down to the minute. The returned count and sum
        // match the log entry.
        return new Lastschriftdateiergebnis(xml, $"Lastschriften-{jetzt:yyyy-MM-dd-HHmm}.xml", posten.Count, posten.Sum(p => p.Betrag));
    }

    /// <summary>
    /// Returns the later of two dates. The due date is the collection date or today, but never
    /// earlier than tomorrow, so a collection date three days in the past becomes tomorrow.
    /// </summary>
    private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;

    /// <summary>Bucht alle gewählten Lastschriften als eingegangen (Stichtag = Einzugsdatum, spätestens heute).</summary>
    public async Task LastschriftenEingezogenAsync(IReadOnlyList<int> belegIds, CancellationToken ct = default)
    {
        // LastschriftenAsync below also checks the read right, so callers need both rights.
        Pruefe(Recht.Buchhaltung);
        // Reusing the open list means paid, cancelled, sample and non-finalized invoices are
        // skipped without separate checks. Ids not in that list are ignored.
        var zeilen = await LastschriftenAsync(nurOffen: true, ct);
        // Only rows with a positive open amount are booked, each for its full open amount. A
        // collection date in the future is booked as today.
        foreach (var z in zeilen.Where(z => belegIds.Contains(z.BelegId) && z.Betrag > 0))
            await ZahlungErfassenAsync(z.BelegId, new Zahlung
            {
                Datum = z.Einzugsdatum <= Heute ? z.Einzugsdatum : Heute,
                Betrag = z.Betrag, Bemerkung = "SEPA-Lastschrift eingezogen",
            }, ct);
    }

    // ============================ Duplizieren ============================

    /// <summary>Belegarten, in die ein Beleg dupliziert werden kann.</summary>
    public static IReadOnlyList<Belegart> DuplizierZiele { get; } = Belegdaten.Arten;

    /// <summary>
    /// Kopiert einen Beleg als Entwurf der Zielart - auch für mehrere Kunden gleichzeitig.
    /// </summary>
    public async Task<Duplizierergebnis> DuplizierenAsync(int quelleId, Belegart zielArt,
        IReadOnlyList<int?> kundeIds, bool preiseAktualisieren, CancellationToken ct = default)
    {
        // Duplication needs the right to edit documents.
        Pruefe(Recht.BelegeBearbeiten);
        // An empty list is rejected. A null entry stands for the source document's own customer.
        if (kundeIds.Count == 0) throw new EingabeFehlerException(["Bitte mindestens einen Kunden wählen."]);

        // Source, company, tax rates and articles are loaded once and shared by every customer in
        // the loop. The article dictionary stays empty unless prices are refreshed.
        var quelle = await BelegLadenAsync(quelleId, ct);
        var firma = await FirmaAsync(ct);
        var saetze = await ListeAsync<Steuersatz>(ct);
        var artikel = preiseAktualisieren
            ? (await ListeAsync<Artikel>(ct)).ToDictionary(a => a.Id)
            : new Dictionary<int, Artikel>();
        var neue = new List<Beleg>();
        var hinweise = new List<Pruefmeldung>();

        // Distinct removes repeated ids. A null entry and the source's customer id are different
        // values, though, so both yield a copy.
        foreach (var kundeId in kundeIds.Distinct())
        {
            // A null id or the source's own customer counts as the same customer; only then are
            // project and order numbers carried over.
            var gleicherKunde = kundeId is null || kundeId == quelle.KundeId;
            var n = await NeuerBelegAsync(zielArt, kundeId ?? quelle.KundeId, ct);
            // Recipient fields are copied only for the same customer when the source has no
            // customer record.
            if (gleicherKunde && quelle.KundeId is null) EmpfaengerKopieren(quelle, n);

            n.HerkunftBelegId = quelle.Id;
            n.Betreff = quelle.Betreff;
            n.Kostenstelle = quelle.Kostenstelle;
            // A different customer gets no project.
            n.ProjektId = gleicherKunde ? quelle.ProjektId : null;
            if (gleicherKunde)
            {
                n.Bestellnummer = quelle.Bestellnummer;
                n.Auftragsnummer = quelle.Auftragsnummer;
            }

            // Vorlagen nur für den gleichen Belegtyp übernehmen - ein Lieferschein-Text auf einer Rechnung
            // wäre irreführend.
            if (zielArt == quelle.Art)
            {
                // Source texts replace the defaults only when the target type equals the source
                // type and the source text is not null.
                n.Kopftext = quelle.Kopftext ?? n.Kopftext;
                n.Fusstext = quelle.Fusstext ?? n.Fusstext;
            }

            // Positions are copied in their original order. A price is refreshed only when the
            // position still has an article id that exists among the loaded articles; otherwise
            // the source price stays.
            foreach (var p in quelle.Positionen.OrderBy(p => p.Reihenfolge))
            {
                var z = Kopie(p);
                // Preise aus dem Stamm holen: nur sinnvoll, wenn die Position noch an einem Artikel hängt.
                if (preiseAktualisieren && p.ArtikelId is { } aid && artikel.TryGetValue(aid, out var a))
                    z.EinzelpreisNetto = a.PreisNetto;
                n.Positionen.Add(z);
            }

            // Über den normalen Weg prüfen und speichern.
            var gespeichert = await BelegSpeichernAsync(n, ct);
            // Every copy is saved on its own through the normal save path. The returned instance,
            // not the draft, is used for the notices and the result.
            neue.Add(gespeichert);

            // Bei anderem Kunden oder anderer Belegart die Steuerhinweise neu prüfen - der neue Beleg kann
            // andere Länder und Adressen tragen als die Quelle.
            var name = gespeichert.EmpfaengerFirma ?? gespeichert.EmpfaengerName ?? "(ohne Kunde)";
            // Notices are built only for a different customer or a different target type. Notes of
            // the lowest severity are kept only when their text contains "EU", and every message
            // is prefixed with the recipient name.
            if (!gleicherKunde || zielArt != quelle.Art)
            {
                foreach (var m in Steuerpruefung.PruefeBeleg(gespeichert, firma, saetze)
                             .Where(m => m.Schwere != Schwere.Hinweis || m.Text.Contains("EU")))
                    hinweise.Add(m with { Text = name + ": " + m.Text });
                // A Leitweg-ID on an invoice-type copy adds a notice.
                if (!string.IsNullOrWhiteSpace(gespeichert.EmpfaengerLeitwegId) && gespeichert.IstRechnungsbeleg)
                    hinweise.Add(new Pruefmeldung(Schwere.Hinweis, name +
                        ": Öffentlicher Auftraggeber (Leitweg-ID) – die Rechnung wird als XRechnung erzeugt."));
                // A recipient country outside the EU list with any standard-rated position adds a
                // warning.
                if (!Steuerpruefung.EuLaender.Contains(gespeichert.EmpfaengerLand)
                    && gespeichert.Positionen.Any(p => p.SteuerKategorie == Steuerkategorie.S))
                    hinweise.Add(new Pruefmeldung(Schwere.Warnung, name +
                        ": Kunde außerhalb der EU – deutsche Umsatzsteuer prüfen (Ausfuhrlieferung bzw. nicht im Inland steuerbare Leistung)."));
            }
        }
        // Angebot als angenommen markieren, wenn es für denselben Kunden übernommen wurde.
        if (quelle.Art == Belegart.Angebot
            && zielArt is Belegart.Auftragsbestaetigung or Belegart.Rechnung or Belegart.Abschlagsrechnung
            && kundeIds.Any(k => k is null || (k == quelle.KundeId))
            && quelle.Status is Belegstatus.Entwurf or Belegstatus.Festgeschrieben or Belegstatus.Versendet)
            await StatusSchreibenAsync(quelle.Id, Belegstatus.Angenommen, ct);

        // The log entry is written after the quote may have been marked accepted. It names the
        // target type, the number of copies and their ids.
        await _protokoll.SchreibeAsync("Beleg", quelle.Id, Protokollaktion.Angelegt,
            $"dupliziert als {zielArt} ({neue.Count}×): {string.Join(", ", neue.Select(n => n.Id))}", ct);
        // The result carries every saved copy and all collected notices.
        return new Duplizierergebnis(neue, hinweise);
    }

    /// <summary>Empfängerfelder von einem Beleg in einen anderen übernehmen.</summary>
    private static void EmpfaengerKopieren(Beleg von, Beleg nach)
    {
        (nach.EmpfaengerFirma, nach.EmpfaengerName, nach.EmpfaengerStrasse, nach.EmpfaengerAdresszusatz) =
            (von.EmpfaengerFirma, von.EmpfaengerName, von.EmpfaengerStrasse, von.EmpfaengerAdresszusatz);
        (nach.EmpfaengerPlz, nach.EmpfaengerOrt, nach.EmpfaengerLand, nach.EmpfaengerUStIdNr) =
            (von.EmpfaengerPlz, von.EmpfaengerOrt, von.EmpfaengerLand, von.EmpfaengerUStIdNr);
        (nach.EmpfaengerLeitwegId, nach.EmpfaengerEmail, nach.EmpfaengerIstUnternehmer) =
            (von.EmpfaengerLeitwegId, von.EmpfaengerEmail, von.EmpfaengerIstUnternehmer);
        (nach.EmpfaengerSteuernummer, nach.EmpfaengerIban) = (von.EmpfaengerSteuernummer, von.EmpfaengerIban);
        (nach.KundeId, nach.KundeKundennummer, nach.KundeDebitorennummer) =
            (von.KundeId, von.KundeKundennummer, von.KundeDebitorennummer);
    }

    /// <summary>
    /// Copies the listed position fields into a new instance. Id and document link are not set, so
    /// the copy is stored as a new position of the document it is added to.
    /// </summary>
    private static Belegposition Kopie(Belegposition p) => new()
    {
        Reihenfolge = p.Reihenfolge, Art = p.Art, Artikelnummer = p.Artikelnummer, ArtikelId = p.ArtikelId,
        Bezeichnung = p.Bezeichnung, Langtext = p.Langtext, Menge = p.Menge, Einheit = p.Einheit,
        EinzelpreisNetto = p.EinzelpreisNetto, RabattProzent = p.RabattProzent, RabattBetrag = p.RabattBetrag,
        SteuersatzId = p.SteuersatzId, SteuerProzent = p.SteuerProzent,
        SteuerKategorie = p.SteuerKategorie, BefreiungsgrundCode = p.BefreiungsgrundCode,
        BefreiungsgrundText = p.BefreiungsgrundText, SteuerHinweistext = p.SteuerHinweistext,
        SteuerLand = p.SteuerLand, Erloeskonto = p.Erloeskonto, BuSchluessel = p.BuSchluessel,
        Kostenstelle = p.Kostenstelle,
    };
}
