/*
 * Records mail dispatches, lets the user confirm or decline a handover to the mail program, lists
 * a document's dispatch history, and stores the acknowledgement of the review-duty notice. A
 * handover first gets a protocol entry that is not successful. VersandBestaetigenAsync later adds
 * a second entry that points back to it through UebergabeId, and once such an entry exists no
 * further answer is accepted. Any successful entry moves the document from Festgeschrieben to
 * Versendet before the general audit log is written. The acknowledgement lives as JSON in a single
 * setting and counts only while its check value matches the one asked for.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ERechnung.Core;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Zahlung;
using ERechnung.Data;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Einzelplatz-Umsetzung: spricht direkt mit der lokalen Datenbank.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Einen Eintrag des Versandprotokolls nachträglich bestätigen (der Versand über
    /// das E‑Mail-Programm ist erst ab der Bestätigung erfolgt) oder als nicht ausgeführt vermerken.
    /// Bestätigt der Benutzer, wird ein festgeschriebener Beleg als versendet eingestuft;
    /// in jedem Fall wird das Versandprotokoll ergänzt.
    /// </summary>
    public async Task<Versandprotokoll> VersandBestaetigenAsync(int protokollId, bool versendet,
        CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The original entry is read untracked and never changed; the answer is stored as a new
        // row.
        var urspr = await db.Versandprotokolle.AsNoTracking().SingleOrDefaultAsync(x => x.Id == protokollId, ct)
            ?? throw new InvalidOperationException("Der Eintrag im Versandprotokoll wurde nicht gefunden.");
        // Only an open handover qualifies: made through the mail program, not itself an answer
        // (UebergabeId is null), and not marked successful.
        if (!urspr.UeberMailprogramm || urspr.UebergabeId is not null || urspr.Erfolgreich)
            throw new InvalidOperationException("Dieser Eintrag ist keine Übergabe an das E-Mail-Programm.");
        // An existing answer of either kind, confirmed or declined, blocks a second one.
        if (await db.Versandprotokolle.AnyAsync(x => x.UebergabeId == protokollId, ct))
            throw new InvalidOperationException("Dieser Versand wurde bereits bestätigt bzw. als nicht versendet vermerkt.");

        // The answer copies recipients, subject and attachments from the original, and Erfolgreich
        // holds the user's choice.
        var ziel = new Versandprotokoll
        {
            BelegId = urspr.BelegId, Zeitpunkt = _zeit.GetLocalNow().DateTime, Benutzer = Benutzer.Anmeldename,
            An = urspr.An, Cc = urspr.Cc, Bcc = urspr.Bcc, Betreff = urspr.Betreff, Anhaenge = urspr.Anhaenge,
            UeberMailprogramm = true, UebergabeId = urspr.Id, Erfolgreich = versendet,
            Fehlermeldung = versendet ? UebergabeBestaetigt : UebergabeNichtVersendet,
        };
        db.Versandprotokolle.Add(ziel);

        if (versendet)
        {
            var beleg = await db.Belege.SingleAsync(x => x.Id == urspr.BelegId, ct);
            // Only Festgeschrieben is raised, so a document that is already paid, partly paid or
            // cancelled keeps its status.
            if (beleg.Status == Belegstatus.Festgeschrieben) beleg.Status = Belegstatus.Versendet;
        }
        // The new entry and the status change are saved together, before the audit log entry is
        // written.
        await db.SaveChangesAsync(ct);

        await _protokoll.SchreibeAsync("Beleg", urspr.BelegId, Protokollaktion.Versendet,
            versendet ? $"Versand über das E-Mail-Programm bestätigt{(urspr.An.Length > 0 ? $" (an {urspr.An})" : "")}"
            : "über das E-Mail-Programm nicht versendet", ct);
        return ziel;
    }

    /// <summary>Schreibt den Eintrag ins Versandprotokoll und stuft den Beleg bei Erfolg von Festgeschrieben auf Versendet.</summary>
    private async Task ProtokollSpeichernAsync(Versandprotokoll v, Beleg b, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Versandprotokolle.Add(v);
        // Failed attempts are stored as well, but they leave the document status alone.
        if (v.Erfolgreich)
        {
            var dbBeleg = await db.Belege.SingleAsync(x => x.Id == b.Id, ct);
            if (dbBeleg.Status == Belegstatus.Festgeschrieben) dbBeleg.Status = Belegstatus.Versendet;
        }
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Beleg", b.Id, Protokollaktion.Versendet,
            $"{(v.Erfolgreich ? "erfolgreich" : "FEHLGESCHLAGEN")} an {v.An}{(v.Cc is null ? "" : $", CC {v.Cc}")}"
            + $"{(v.Bcc is null ? "" : $", BCC {v.Bcc}")}", ct);
    }

    public async Task<List<Versandprotokoll>> VersandprotokollAsync(int belegId, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Newest entries come first.
        return await db.Versandprotokolle.AsNoTracking().Where(v => v.BelegId == belegId)
            .OrderByDescending(v => v.Zeitpunkt).ToListAsync(ct);
    }

    private const string PruefpflichtEinstellung = "Pruefpflicht.Bestaetigt";

    /// <summary>
    /// Liegt eine Bestätigung des Hinweises „Prüfpflicht und Haftung“ vor?
    /// Entscheidend ist allein der Prüfwert der bestätigten Fassung.
    /// </summary>
    public async Task<Pruefpflichtbestaetigung?> PruefpflichtAsync(string pruefwert, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        var rohwert = await EinstellungAsync(PruefpflichtEinstellung, ct);
        // A missing or empty setting means nothing has been confirmed yet.
        if (string.IsNullOrEmpty(rohwert)) return null;
        try
        {
            var b = System.Text.Json.JsonSerializer.Deserialize<Pruefpflichtbestaetigung>(rohwert);
            // The case-insensitive match accepts upper-case hex against the lower-case stored
            // value. An acknowledgement for another check value returns null, so a changed notice
            // must be confirmed again, and unreadable JSON also returns null.
            return b is not null && string.Equals(b.Pruefwert, pruefwert, StringComparison.OrdinalIgnoreCase) ? b : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Trägt die Kenntnisnahme des Hinweises zur aktuellen Fassung ein.</summary>
    public async Task<Pruefpflichtbestaetigung> PruefpflichtBestaetigenAsync(string pruefwert, string quelle,
        CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        // Requires exactly 64 hexadecimal digits, in either case.
        if (pruefwert.Length != 64 || !pruefwert.All(Uri.IsHexDigit))
            throw new EingabeFehlerException(["Ungültiger Prüfwert des Hinweises „Prüfpflicht und Haftung“."]);
        var b = new Pruefpflichtbestaetigung(pruefwert.ToLowerInvariant(), _zeit.GetLocalNow().DateTime,
            Benutzer.Anmeldename, string.IsNullOrWhiteSpace(quelle) ? "im Programm" : quelle.Trim());
        // Overwrites the setting, so only the latest acknowledgement is kept.
        await EinstellungInternAsync(PruefpflichtEinstellung, JsonSerializer.Serialize(b), ct);
        // The log shows only the first 12 characters of the check value.
        await _protokoll.SchreibeAsync("Einstellungen", null, Protokollaktion.Geaendert,
            $"Hinweis „Prüfpflicht und Haftung“ bestätigt {b.Quelle} (Prüfwert {b.Pruefwert[..12]}…)", ct);
        return b;
    }
}
