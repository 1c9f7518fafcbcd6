/*
 * Part of the local-database data access covering SEPA direct debits and copying documents. The
 * debit listing computes each invoice's open amount from its payments. File creation and payment
 * booking both depend on that amount. File creation validates the selection, builds one item per
 * invoice, stamps the invoices and writes a log entry. Booking collected debits reuses the listing
 * and records a payment per selected open invoice. Duplication builds one new document per
 * customer, saves it, and collects tax notes when the customer or the document type changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Zahlung;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Zugriff auf die lokale SQLite-Datenbank (Einzelplatz-Modus).</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>Festgeschriebene Lastschrift-Rechnungen; mit <paramref name="nurOffen"/> nur die noch nicht vollständig bezahlten.</summary>
    public async Task<IReadOnlyList<Lastschriftzeile>> LastschriftenAsync(
        bool nurOffen = true, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeLesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Read-only query: committed debit invoices, excluding cancelled ones and templates,
        // sorted by collection date and then number.
        var belege = await db.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.Lastschrift && b.FestgeschriebenAm != null
                && b.Status != Belegstatus.Storniert && !b.IstMuster)
            .OrderBy(b => b.Einzugsdatum).ThenBy(b => b.Nummer).ToListAsync(ct);
        return belege.Select(b =>
        {
            // Open amount decides the paid flag; an overpaid invoice gives a negative amount and
            // also counts as paid.
            var offen = Offen(b);
            return new Lastschriftzeile(b.Id, b.Nummer ?? "", b.EmpfaengerFirma ?? b.EmpfaengerName ?? "",
                b.Datum, b.Einzugsdatum ?? b.Datum, offen, b.MandatsReferenz ?? "",
                b.LastschriftDateiAm, offen <= 0m);
        }).Where(z => !nurOffen || !z.Bezahlt).ToList();
    }

    /// <summary>
    /// Only payments that are not cancelled and have MindertOffen set reduce the amount, each by
    /// amount plus discount. Example: Zahlbetrag 119.00 with a payment of 100.00 and Skonto 2.00
    /// leaves 17.00.
    /// </summary>
    private static decimal Offen(Beleg b) => b.Zahlbetrag
        - b.Zahlungen.Where(z => !z.Storniert && z.MindertOffen).Sum(z => z.Betrag + z.Skonto);

    /// <summary>Erzeugt die Einzugsdatei und vermerkt deren Erstellung an den Belegen.</summary>
    public async Task<Lastschriftdateiergebnis> LastschriftdateiErstellenAsync(
        IReadOnlyList<int> belegIds, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeSchreiben);
        // The "abo-rechnungen" module is checked before any database work.
        await ModulPruefenAsync("abo-rechnungen", ct);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var firma = await db.Firmen.AsNoTracking().FirstAsync(ct);
        // Loaded with tracking so the timestamp set below is saved; ids with no matching document
        // are simply not loaded.
        var belege = await db.Belege.Include(b => b.Zahlungen).Where(b => belegIds.Contains(b.Id)).ToListAsync(ct);
        var fehler = new List<string>();
        foreach (var b in belege)
        {
            if (b.IstMuster) fehler.Add($"{b.Nummer}: Musterbelege lassen sich nicht einziehen.");
            else if (!b.Lastschrift || !b.IstFestgeschrieben) fehler.Add($"{b.Nummer}: keine festgeschriebene Lastschrift-Rechnung.");
            else if (b.Status == Belegstatus.Storniert) fehler.Add($"{b.Nummer}: storniert.");
            else if (Offen(b) <= 0m) fehler.Add($"{b.Nummer}: bereits bezahlt.");
        }
        // Also catches a selection whose ids all match nothing.
        if (belege.Count == 0) fehler.Add("Bitte mindestens eine Lastschrift auswählen.");
        if (!Glaeubiger.IstGueltig(firma.GlaeubigerId)) fehler.Add("In den Firmendaten fehlt eine gültige Gläubiger-Identifikationsnummer.");
        // All problems are collected and thrown together before anything is written or generated.
        if (fehler.Count > 0) throw new EingabeFehlerException(fehler);
        var jetzt = _zeit.GetLocalNow().DateTime;
        // Each item collects the current open amount. Its due date is the collection date, or
        // Heute if none, but never earlier than the day after Heute. Example: a collection date
        // equal to Heute becomes the next day.
        var posten = belege.Select(b => new Lastschriftposten(b.Nummer!, Offen(b), b.MandatsReferenz!, b.MandatDatum!.Value,
            b.LastschriftIban!, b.LastschriftBic, b.EmpfaengerFirma ?? b.EmpfaengerName ?? "",
            $"Rechnung {b.Nummer} vom {b.Datum:dd.MM.yyyy}",
            Max(b.Einzugsdatum ?? Heute, Heute.AddDays(1)), b.Lastschriftart)).ToList();
        // The message id is unique to the second; the file name below only to the minute.
        var id = $"REE-{jetzt:yyyyMMddHHmmss}";
        byte[] datei;
        // Errors from the file generator become input errors; the invoices are not yet stamped at
        // this point.
        try { datei = Lastschriftdatei.Erzeugen(firma, posten, jetzt, id); }
        catch (ArgumentException ex) { throw new EingabeFehlerException([ex.Message]); }
        // The stamp is saved only after the file was produced, so a failed generation leaves the
        // invoices unmarked.
        foreach (var b in belege) b.LastschriftDateiAm = jetzt;
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Beleg", null, Protokollaktion.Lastschriftdatei,
            $"Lastschriftdatei {id}: {posten.Count} Einzüge, {posten.Sum(p => p.Betrag).ToString("N2", CultureInfo.GetCultureInfo("de-DE"))} € ({string.Join(", ", posten.Select(p => p.EndToEndId))})", ct);
        return new Lastschriftdateiergebnis(datei, $"Lastschriften-{jetzt:yyyy-MM-dd-HHmm}.xml", posten.Count, posten.Sum(p => p.Betrag));
    }

    /// <summary>
    /// Returns the later of the two dates.
    /// </summary>
    private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;

    /// <summary>Bucht die gewählten offenen Lastschriften als eingezogene Zahlung.</summary>
    public async Task LastschriftenEingezogenAsync(IReadOnlyList<int> belegIds, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeSchreiben);
        // Reusing the listing restricts booking to committed, uncancelled, still-open debits.
        // Selected ids outside that list are ignored, and the booked amount is exactly the open
        // remainder.
        var zeilen = await LastschriftenAsync(nurOffen: true, ct);
        foreach (var z in zeilen.Where(z => belegIds.Contains(z.BelegId) && z.Betrag > 0m))
            await ZahlungErfassenAsync(z.BelegId, new Core.Model.Zahlung
            {
                Datum = z.Einzugsdatum <= Heute ? z.Einzugsdatum : Heute,
                Betrag = z.Betrag,
                Bemerkung = "SEPA-Lastschrift eingezogen"
            }, ct);
    }

    /// <summary>Belegarten, auf die sich ein Beleg dublizieren lässt (Positionen & Kopfdaten vorbelegen).</summary>
    public static IReadOnlyList<Belegart> DuplizierZiele { get; } = [
        Belegart.Angebot, Belegart.Auftragsbestaetigung, Belegart.Lieferschein, Belegart.Rechnung,
        Belegart.Teilrechnung, Belegart.Proformarechnung, Belegart.Abschlagsrechnung,
        Belegart.Serienrechnung, Belegart.Stornorechnung
    ];

    /// <summary>
    /// Copies a document, optionally into another type, once per distinct customer id; a null id
    /// means the source's own customer. Returns the saved copies and the tax notes.
    /// </summary>
    public async Task<Duplizierergebnis> DuplizierenAsync(int quelleId, Belegart zielArt,
        IReadOnlyList<int?> kundeIds, bool preiseAktualisieren, CancellationToken ct = default)
    {
        Pruefe(Recht.RechnungenSchreiben);
        if (kundeIds.Count == 0)
            throw new EingabeFehlerException(["Bitte mindestens einen Kunden wählen."]);
        var quelle = await BelegLadenAsync(quelleId, ct);
        var firma = await FirmaAsync(ct);
        var saetze = await ListeAsync<Steuersatz>(ct);
        // The article lookup stays empty unless prices are refreshed, so the check further down
        // only matches then.
        var artikel = preiseAktualisieren ? (await ListeAsync<Artikel>(ct)).ToDictionary(a => a.Id) : [];
        var neue = new List<Beleg>();
        var hinweise = new List<Pruefmeldung>();
        foreach (var kundeId in kundeIds.Distinct())
        {
            // Null and the source's customer both count as the same customer, and only then are
            // project, order numbers and the recipient copied.
            var gleicherKunde = kundeId is null || kundeId == quelle.KundeId;
            var neu = await NeuerBelegAsync(zielArt, kundeId ?? quelle.KundeId, ct);
            // A source without a customer record has its recipient entered directly, so the
            // recipient fields are taken over from it.
            if (gleicherKunde && quelle.KundeId is null)
                EmpfaengerKopieren(quelle, neu);
            neu.HerkunftBelegId = quelle.Id;
            neu.Betreff = quelle.Betreff;
            neu.Kostenstelle = quelle.Kostenstelle;
            neu.ProjektId = gleicherKunde ? quelle.ProjektId : null;
            if (gleicherKunde) { neu.Bestellnummer = quelle.Bestellnummer; neu.Auftragsnummer = quelle.Auftragsnummer; }
            // Header and footer texts carry over only within the same type; a null source text
            // keeps the new document's default.
            if (zielArt == quelle.Art) { neu.Kopftext = quelle.Kopftext ?? neu.Kopftext; neu.Fusstext = quelle.Fusstext ?? neu.Fusstext; }
            foreach (var p in quelle.Positionen.OrderBy(p => p.Reihenfolge))
            {
                var kopie = Kopie(p);
                // Only positions linked to a still-existing article get its current net price; all
                // others keep the source price.
                if (preiseAktualisieren && p.ArtikelId is { } aid && artikel.TryGetValue(aid, out var art))
                    kopie.EinzelpreisNetto = art.PreisNetto;
                neu.Positionen.Add(kopie);
            }
            var gespeichert = await BelegSpeichernAsync(neu, ct);
            neue.Add(gespeichert);
            var kunde = gespeichert.EmpfaengerFirma ?? gespeichert.EmpfaengerName ?? "(ohne Kunde)";
            // Tax notes are produced only when the customer or the type changed, since an
            // unchanged copy inherits an already accepted setup.
            if (!gleicherKunde || zielArt != quelle.Art)
            {
                // Keeps warnings and errors plus informational messages that mention the EU, each
                // prefixed with the customer name.
                foreach (var m in Steuerpruefung.PruefeBeleg(gespeichert, firma, saetze)
                         .Where(m => m.Schwere != Schwere.Info || m.Text.Contains("EU")))
                    hinweise.Add(m with { Text = kunde + ": " + m.Text });
                // Only invoice documents for a recipient with a Leitweg-ID get this note.
                if (!string.IsNullOrWhiteSpace(gespeichert.EmpfaengerLeitwegId) && gespeichert.IstRechnungsbeleg)
                    hinweise.Add(new Pruefmeldung(Schwere.Info, kunde + ": Öffentlicher Auftraggeber (Leitweg-ID) – die Rechnung wird als XRechnung erzeugt."));
                // A recipient country outside the EU list combined with any standard-VAT position
                // triggers a warning to review the German VAT.
                if (!Steuerpruefung.EuLaender.Contains(gespeichert.EmpfaengerLand) &&
                    gespeichert.Positionen.Any(p => p.SteuerKategorie == Steuerkategorie.StandardUSt))
                    hinweise.Add(new Pruefmeldung(Schwere.Warnung,
                        kunde + ": Kunde außerhalb der EU – deutsche Umsatzsteuer prüfen (Ausfuhrlieferung bzw. nicht im Inland steuerbare Leistung)."));
            }
        }
        // Angebot in Bearbeitung setzen, wenn es für den eigenen Kunden umgewandelt wurde.
        var umwandlung = quelle.Art == Belegart.Angebot && zielArt is Belegart.Auftragsbestaetigung
            or Belegart.Lieferschein or Belegart.Rechnung;
        // An offer in Entwurf, Erstellt or AnPruefung is set to ImBearbeitung when converted into
        // a confirmation, delivery note or invoice for its own customer. Example: customers [null,
        // 7] trigger it; [7] alone does not, if 7 is a different customer.
        if (umwandlung && kundeIds.Any(k => k is null || k == quelle.KundeId)
            && quelle.Status is Belegstatus.Entwurf or Belegstatus.Erstellt or Belegstatus.AnPruefung)
            await StatusSchreibenAsync(quelle.Id, Belegstatus.ImBearbeitung, ct);
        // The log entry lists the ids of all new documents.
        await _protokoll.SchreibeAsync("Beleg", quelle.Id, Protokollaktion.Duplizieren,
            $"dupliziert als {zielArt} ({neue.Count}×): {string.Join(", ", neue.Select(n => n.Id))}", ct);
        return new Duplizierergebnis(neue, hinweise);
    }

    /// <summary>
    /// Copies every recipient field and the customer link; the only caller uses it when the source
    /// has no customer id.
    /// </summary>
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
    /// Copies content, pricing, tax and accounting fields, but not the id or the owning document,
    /// so the copy is not tied to the source.
    /// </summary>
    private static Belegposition Kopie(Belegposition p) => new()
    {
        Reihenfolge = p.Reihenfolge, Art = p.Art, Artikelnummer = p.Artikelnummer, ArtikelId = p.ArtikelId,
        Bezeichnung = p.Bezeichnung, Langtext = p.Langtext, Menge = p.Menge, Einheit = p.Einheit,
        EinzelpreisNetto = p.EinzelpreisNetto, RabattProzent = p.RabattProzent, RabattBetrag = p.RabattBetrag,
        SteuersatzId = p.SteuersatzId, SteuerProzent = p.SteuerProzent, SteuerKategorie = p.SteuerKategorie,
        BefreiungsgrundCode = p.BefreiungsgrundCode, BefreiungsgrundText = p.BefreiungsgrundText,
        SteuerHinweistext = p.SteuerHinweistext, SteuerLand = p.SteuerLand,
        Erloeskonto = p.Erloeskonto, BuSchluessel = p.BuSchluessel, Kostenstelle = p.Kostenstelle
    };
}
