/*
 * Works out the license state from the stored "Lizenz." settings, the saved online check, the
 * company name and the newest data timestamps, then records the current time for later checks. A
 * clock set back is detected by comparing the local time with the latest moment seen anywhere.
 * With a license server configured, the check result decides whether an entered key counts, and a
 * pending or failed check downgrades a trial or licensed state. Newest data timestamps are
 * computed once per instance and cached in two fields.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Dienste;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;

namespace ERechnung.Anwendung;

/// <summary>
/// Datenzugriff direkt am Desktop-Rechner über die lokale Datenbank.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <inheritdoc />
    public async Task<Lizenzstand> LizenzstandAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var ctx = await _factory.CreateDbContextAsync(ct);
        var werte = await ctx.Einstellungen.AsNoTracking()
            .Where(e => e.Schluessel.StartsWith("Lizenz."))
            .ToDictionaryAsync(e => e.Schluessel, e => e.Wert, ct);
        var firmenname = await ctx.Firmen.AsNoTracking().Select(f => f.Name).FirstOrDefaultAsync(ct);

        var jetzt = _zeit.GetLocalNow().DateTime;
        // Spätester bekannter Zeitpunkt: zuletzt gemerkte Zeit, festgeschriebene Belege, Protokoll und
        // Serverzeit des Abgleichs. Liegt die lokale Uhr deutlich dahinter, gilt sie als zurückgestellt.
        if (!_datenzeitpunktErmittelt)
        {
            // MaxAsync over a nullable selector returns null on an empty table instead of
            // throwing; the same holds for the log query below.
            var letzterBeleg = await ctx.Belege.AsNoTracking().MaxAsync(b => (DateTime?)b.FestgeschriebenAm, ct);
            var letztesProtokoll = await ctx.Protokoll.AsNoTracking().Select(p => (DateTime?)p.Zeitpunkt).MaxAsync(ct);
            // Cached for the life of this instance, so documents finalized later do not move this
            // value.
            _spaetesterDatenzeitpunkt = new[] { letzterBeleg, letztesProtokoll }.Max();
            _datenzeitpunktErmittelt = true;
        }
        // NumberStyles.None rejects signs and whitespace, so a missing or malformed value gives
        // null.
        var gemerkt = werte.TryGetValue("Lizenz.ZuletztGesehenZeit", out var zz) &&
                      long.TryParse(zz, NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
            ? (DateTime?)new DateTime(ticks)
            : null;
        // Nur ein Abgleich dieser Installation zählt.
        var abgleich = Abgleich.Lesen(werte.GetValueOrDefault("Lizenz.Online.Antwort"), Lizenzpruefschluessel);
        if (abgleich is not null && abgleich.Installation != Installation)
            abgleich = null;
        // Enumerable.Max on nullable values skips nulls; the result is null only when all four are
        // null, and then uhrZurueck is false.
        var spaetester = new[]
        {
            gemerkt,
            Zeitmarke.Lesen(),
            _spaetesterDatenzeitpunkt,
            abgleich?.Serverzeit.ToLocalTime()
        }.Max();
        // The clock counts as set back only when it lies more than UhrToleranz before the latest
        // known moment.
        var uhrZurueck = spaetester is { } ob && jetzt < ob - UhrToleranz;

        var schluessel = Lizenzschluessel.Lesen(
            werte.GetValueOrDefault("Lizenz.Schluessel"), Lizenzpruefschluessel, "obvolin-kontor");
        // Kollidierender Schlüssel: gültig, aber zu einer anderen Lizenznummer als der am
        // Abgleichsserver vermerkte. Im Zweifel wird die harte Sperre angenommen – der Abgleich
        // macht sie verlässlich rückgängig.
        var trotzKollision = schluessel;
        var online = Onlinegrund.Keiner;
        int? ohneAbgleich = null;
        string? onlinehinweis = null;
        if (Lizenzserver is not null && schluessel is not null)
        {
            var istDieseLizenz = abgleich is not null && abgleich.Lizenznummer == schluessel.Lizenznummer;
            // A check for another license number, or with status Unbekannt or Freigegeben, means
            // the key is not yet active here.
            var endgueltig = !istDieseLizenz ||
                             abgleich!.Status is Abgleichstatus.Unbekannt or Abgleichstatus.Freigegeben;
            if (endgueltig)
            {
                // Passing null to Bestimmen makes the state fall back to the unlicensed rules.
                trotzKollision = null;
                onlinehinweis = istDieseLizenz && abgleich!.Status == Abgleichstatus.Freigegeben
                    ? $"Die Lizenz {schluessel.Lizenznummer} ist auf diesem Rechner freigegeben (Rechnerwechsel). Zum Zurückwechseln unter „Lizenz“ „Jetzt online abgleichen“ wählen."
                    : $"Die Lizenz {schluessel.Lizenznummer} ist eingespielt und wird beim nächsten Online-Abgleich aktiviert (Internetverbindung nötig). Bis dahin gilt der Stand ohne Lizenz.";
            }
            else if (abgleich is { Status: Abgleichstatus.Aktiviert })
            {
                // Whole days since the server time, never negative: 7.9 days gives 7 and is still
                // accepted, 8.2 gives 8 and sets AbgleichFehlt.
                ohneAbgleich = Math.Max(0, (int)Math.Floor((_zeit.GetUtcNow().UtcDateTime - abgleich.Serverzeit).TotalDays));
                if (ohneAbgleich > 7)
                    online = Onlinegrund.AbgleichFehlt;
            }
            else
                online = abgleich?.Status == Abgleichstatus.Gesperrt ? Onlinegrund.Gesperrt : Onlinegrund.AnderswoAktiviert;
        }
        // Both stored dates are read with the "O" pattern through DatumEinstellung; an unreadable
        // value reaches Bestimmen as null.
        var stand = Lizenzstand.Bestimmen(trotzKollision, DatumEinstellung("Lizenz.Testbeginn", werte),
            Heute, DatumEinstellung("Lizenz.ZuletztGesehen", werte), firmenname, abgleich?.Probeende, uhrZurueck);

        // Steht ein Online-Abgleich aus, gilt der volle Funktionsumfang nicht.
        if (online != Onlinegrund.Keiner &&
            stand.Zustand is Lizenzzustand.Testphase or Lizenzzustand.Lizenziert)
            stand = stand with { Zustand = Lizenzzustand.OnlineGesperrt };

        // Stored and computed hints are joined with a space; if both are empty, or no license
        // server is set, the hint is null.
        stand = stand with
        {
            Onlinegrund = online,
            TageOhneAbgleich = ohneAbgleich,
            Installationsnummer = Abgleich.Installationsnummer(Installation),
            Onlinehinweis = Lizenzserver is null
                ? null
                : string.Join(" ", new[] { werte.GetValueOrDefault("Lizenz.Online.Hinweis"), onlinehinweis }
                    .Where(h => !string.IsNullOrEmpty(h))) is { Length: > 0 } hinweise ? hinweise : null
        };

        // Den aktuellen Zeitpunkt merken (nur nach vorn) – Grundlage der Erkennung einer zurückgestellten Uhr.
        if (!stand.UhrZurueckgestellt)
        {
            // Written at most once per 10 minutes and only forward, limiting writes while the
            // stored value still rises.
            if (gemerkt is null || jetzt > gemerkt.Value.AddMinutes(10))
                await EinstellungInternAsync("Lizenz.ZuletztGesehenZeit", jetzt.Ticks.ToString(CultureInfo.InvariantCulture), ct);
            // Only moves the stored date forward, so a later check can compare against it.
            if (DatumEinstellung("Lizenz.ZuletztGesehen", werte) is not { } zuletztGesehen || zuletztGesehen < Heute)
                await EinstellungInternAsync("Lizenz.ZuletztGesehen", Heute.ToString("O", CultureInfo.InvariantCulture), ct);
            Zeitmarke.Merken(jetzt);
        }
        else if (!_uhrProtokolliert)
        {
            // The flag is set before the write, so the set-back clock is logged once per instance
            // even if writing fails.
            _uhrProtokolliert = true;
            await _protokoll.SchreibeAsync("Lizenz", null, Protokollaktion.Geaendert,
                $"Zurückgestellte Uhr erkannt: Rechnerzeit {jetzt:dd.MM.yyyy HH:mm}, zuletzt gesehen {spaetester:dd.MM.yyyy HH:mm} – keine neuen Belege bis zur Korrektur", ct);
        }

        return stand;
    }

    /// <summary>
    /// The "O" pattern for DateOnly is yyyy-MM-dd; a missing key or any other format yields null.
    /// </summary>
    private static DateOnly? DatumEinstellung(string schluessel, Dictionary<string, string> werte) =>
        DateOnly.TryParseExact(werte.GetValueOrDefault(schluessel), "O", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var wert) ? wert : null;
}
