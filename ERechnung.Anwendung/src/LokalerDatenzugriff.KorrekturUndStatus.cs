/*
 * Local single-user data access that checks every call against the signed-in user's role and opens
 * a short-lived context from the factory for each operation. The time provider, the audit log and
 * the finalization service are created once in the constructor and shared by all methods.
 * Cancelling an invoice runs in a fixed order: validate the original, build and save a mirrored
 * cancellation invoice, finalize it, mark the original in a separate context, write the log entry,
 * and optionally duplicate the original. The check which types the generic master-data path
 * accepts sits alongside.
 */
using System.Globalization;
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Lokale Implementierung (Einzelplatz) – arbeitet direkt auf der Datenbank.</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Returns the finalized cancellation invoice, reloaded, plus an optional fresh copy of the
    /// original; all checks run before anything is written, so a rejected call changes nothing.
    /// </summary>
    public async Task<Korrekturergebnis> KorrigierenAsync(
        int originalId, bool kopieAnlegen, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        var o = await BelegLadenAsync(originalId, ct);
        await LizenzPruefenAsync(o.IstMuster, o.KundeId, null, ct);
        // Only finalized invoice-type documents get past these checks. Cancellation invoices,
        // documents already cancelled by link or by status, and invoices settled in a final
        // invoice each throw InvalidOperationException.
        if (!o.IstFestgeschrieben)
            throw new InvalidOperationException("Entwürfe werden direkt bearbeitet oder gelöscht – ein Storno ist nur für festgeschriebene Belege nötig.");
        if (!o.IstRechnungsbeleg || o.Art == Belegart.Rechnungskorrektur)
            throw new InvalidOperationException(ERechnung.Core.Texte.Platzhalter.Belegartname(o.Art) + " können nicht storniert werden.");
        if (o.StorniertDurchBelegId is not null || o.Status == Belegstatus.Storniert)
            throw new InvalidOperationException(o.Nummer + " ist bereits storniert.");
        if (o.VerrechnetInBelegId is not null)
            throw new InvalidOperationException(
                o.Nummer + " ist bereits in einer Schlussrechnung verrechnet – bitte zuerst "
                + "die Schlussrechnung stornieren.");
        // The cancellation invoice mirrors the original: the prepayment is negated, the payment
        // term is zero days, the service start falls back to the original's date when it has none,
        // and the texts name the original's type, number and date.
        var storno = new Beleg
        {
            Art = Belegart.Rechnungskorrektur,
            IstMuster = o.IstMuster,
            Datum = Heute,
            BezugBelegId = o.Id,
            ProjektId = o.ProjektId,
            LeistungsdatumVon = o.LeistungsdatumVon ?? o.Datum,
            LeistungsdatumBis = o.LeistungsdatumBis,
            Bestellnummer = o.Bestellnummer,
            Auftragsnummer = o.Auftragsnummer,
            Kostenstelle = o.Kostenstelle,
            Waehrung = o.Waehrung,
            Vorauszahlung = -o.Vorauszahlung,
            ZahlungszielTage = 0,
            Betreff = $"Storno zu {ERechnung.Core.Texte.Platzhalter.Belegartname(o.Art)} {o.Nummer}",
            Kopftext = $"Hiermit stornieren wir unsere {ERechnung.Core.Texte.Platzhalter.Belegartname(o.Art)} {o.Nummer} vom {o.Datum:dd.MM.yyyy} vollständig.",
            Fusstext = "Bereits gezahlte Beträge werden erstattet bzw. verrechnet.",
            Zahlungstext = "Bereits gezahlte Beträge werden erstattet bzw. verrechnet.",
        };
        EmpfaengerKopieren(o, storno);   // der Empfänger der Stornorechnung ist der der Rechnung
        // Die Zeilen übernommen, Leistungszeilen mit umgekehrtem Vorzeichen.
        foreach (var p in o.Positionen.OrderBy(p => p.Reihenfolge))
        {
            // Every position is copied in its original order, but only Leistung positions get
            // their quantity negated; a quantity of 3 becomes -3, while other position kinds keep
            // their values.
            var k = Kopie(p);
            if (k.Art == Positionsart.Leistung) k.Menge = -k.Menge;
            storno.Positionen.Add(k);
        }
        // Saving first gives the cancellation invoice an Id for finalization; the finalized
        // instance replaces the local one, so storno.Nummer in the log entry is the assigned
        // number.
        storno = await BelegSpeichernAsync(storno, ct);
        storno = await _festschreibung.FestschreibenAsync(storno.Id, ct);
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // The original is loaded tracked in a new context, and SingleAsync throws if it no
            // longer exists, after the cancellation invoice is already finalized.
            var beleg = await db.Belege.SingleAsync(x => x.Id == o.Id, ct);
            beleg.StorniertDurchBelegId = storno.Id;
            beleg.Status = Belegstatus.Storniert;
            // For partial and final invoices, AbschlaegeFreigebenAsync gets the same context, and
            // a final invoice's project has Schlussgerechnet set to false. All of this is saved by
            // the single SaveChangesAsync together with the original's new status.
            if (o.Art is Belegart.Abschlagsrechnung or Belegart.Schlussrechnung)
            {
                await AbschlaegeFreigebenAsync(db, o.Id, ct);
                if (o.Art == Belegart.Schlussrechnung && o.ProjektId is int pid)
                    (await db.Projekte.SingleAsync(p => p.Id == pid, ct)).Schlussgerechnet = false;
            }
            await db.SaveChangesAsync(ct);
        }
        await _protokoll.SchreibeAsync(nameof(Beleg), o.Id, Protokollaktion.Storniert, $"{o.Nummer} storniert durch {storno.Nummer}", ct);
        Beleg? kopie = null;
        if (kopieAnlegen)
        {
            // The copy keeps the original's type; Single() throws unless the duplication yields
            // exactly one document.
            kopie = (await DuplizierenAsync(o.Id, o.Art, [null], false, ct)).Belege.Single();
        }
        return new Korrekturergebnis(await BelegLadenAsync(storno.Id, ct), kopie);
    }

    /// <summary>Manuelles Setzen des Status – nur für Angebote und die dafür
    /// vorgesehenen Werte.</summary>
    public async Task BelegstatusSetzenAsync(int belegId, Belegstatus status, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        var beleg = await BelegLadenAsync(belegId, ct);
        // Only quotes pass: Angenommen and Abgelehnt are always allowed, while Festgeschrieben and
        // Versendet are allowed only once the quote is finalized. Every other combination throws
        // before anything is written.
        if (!(beleg.Art == Belegart.Angebot && status is Belegstatus.Angenommen or Belegstatus.Abgelehnt)
            && !(beleg.Art == Belegart.Angebot
                && status is Belegstatus.Festgeschrieben or Belegstatus.Versendet
                && beleg.IstFestgeschrieben))
            throw new InvalidOperationException(
                $"Der Status „{status}“ kann für {ERechnung.Core.Texte.Platzhalter.Belegartname(beleg.Art)} nicht manuell gesetzt werden.");
        await StatusSchreibenAsync(belegId, status, ct);
    }

    /// <summary>Statuswert fortschreiben und die Änderung protokollieren; ist der
    /// Status bereits gesetzt, geschieht nichts.</summary>
    private async Task StatusSchreibenAsync(int belegId, Belegstatus status, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var beleg = await db.Belege.SingleAsync(x => x.Id == belegId, ct);
        // An unchanged status returns early, so neither a save nor a log entry happens.
        if (beleg.Status == status) return;
        var alt = beleg.Status;
        beleg.Status = status;
        await db.SaveChangesAsync(ct);
        // The log entry is written only after the save succeeds and records the old and new
        // status.
        await _protokoll.SchreibeAsync(nameof(Beleg), belegId, Protokollaktion.Geaendert, $"Status {alt} → {status}", ct);
    }

    public async Task<string> NaechsteKundennummerAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Stammdaten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Takes the highest debtor number among non-sample customers; with none, or only null
        // values, 10000 is used. The result is never below 10001: a maximum of 10500 gives
        // "10501", and a maximum of 42 gives "10001".
        var vorhanden = await db.Kunden.Where(k => !k.IstMuster).MaxAsync(k => k.Debitorennummer, ct) ?? 10000;
        var naechste = Math.Max(10001, vorhanden + 1);
        return naechste.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Documents, their positions and users are rejected with their own messages. All other types
    /// must be listed in Stammdatentypen, and Formularlayout is accepted only for deletion.
    /// </summary>
    private static void NurStammdaten(Type t, bool loeschen)
    {
        if (t == typeof(Beleg) || t == typeof(Belegposition))
            throw new NotSupportedException("Belege über BelegSpeichernAsync speichern.");
        if (t == typeof(Benutzer))
            throw new NotSupportedException("Benutzer über die Benutzerverwaltung ändern.");
        // Formularlayout: über den allgemeinen Weg nur Löschen
        if (!Stammdatentypen.Contains(t) || (!loeschen && t == typeof(Formularlayout)))
            throw new NotSupportedException(t.Name + " kann nur über die zugehörige Fachfunktion erfasst werden " +
                "(GoBD: Zahlungen, Protokolle und Versionen sind unveränderbar).");
    }
}
