/*
 * Computes the license status from the Lizenz.* settings, the first company name, the stored
 * server response and several time marks. The latest of these marks sets a floor, and a local
 * clock more than the tolerance below that floor counts as set back. When a license server is
 * configured, its response can withhold the entered license or block a state that would otherwise
 * allow work. The last-seen values advance only when the clock is accepted; otherwise a single log
 * entry is written per instance.
 */
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;

using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Runs after the permission check and may write settings and a log entry, so a call is not
    /// read-only.
    /// </summary>
    public async Task<Lizenzstand> LizenzstandAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Benutzer);
        await using ERechnungDbContext dbContext = await _factory.CreateDbContextAsync(ct);

        // Loads all Lizenz.* settings once; later lookups, including LeseTag, use this dictionary,
        // so values written further down are not re-read.
        var werte = await dbContext.Einstellungen.AsNoTracking()
            .Where(e => e.Schluessel.StartsWith("Lizenz."))
            .ToDictionaryAsync(e => e.Schluessel, e => e.Wert, ct);
        string? firma = await dbContext.Firmen.AsNoTracking().Select(f => f.Name)
            .FirstOrDefaultAsync(ct);
        var jetzt = _zeit.GetLocalNow().DateTime;

        // Spätester Datenzeitpunkt: jüngster festgeschriebener Beleg oder Protokolleintrag.
        if (!_datenzeitpunktErmittelt)
        {
            // Computed once per instance and cached in the fields; Max over the array skips null
            // entries and yields null only if both are null.
            DateTime? hoechsterBeleg = await dbContext.Belege.AsNoTracking()
                .MaxAsync(b => b.FestgeschriebenAm, ct);
            DateTime? hoechsterEintrag = await dbContext.Protokoll.AsNoTracking()
                .Select(p => p.Zeitpunkt).MaxAsync(ct);
            _spaetesterDatenzeitpunkt = new DateTime?[] { hoechsterBeleg, hoechsterEintrag }.Max();
            _datenzeitpunktErmittelt = true;
        }

        // A missing key, or text with a sign, whitespace or other characters rejected by
        // NumberStyles.None, leaves letzter null.
        DateTime? letzter = werte.TryGetValue("Lizenz.ZuletztGesehenZeit", out string? l)
                            && long.TryParse(l, System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out long ticks)
            ? new DateTime(ticks)
            : null;

        // Die Serverantwort gilt nur für diese Installation.
        Abgleichantwort? antwort = Abgleich.Lesen(
            werte.GetValueOrDefault("Lizenz.Online.Antwort"),
            Lizenzpruefschluessel);
        // A response from another installation is dropped, so it neither raises the time floor nor
        // enables the license.
        if (antwort is not null && antwort.Installation != Installation)
        {
            antwort = null;
        }

        // Example: last seen 12:00, server time 11:00 local and newest receipt 09:00 give 12:00,
        // so the clock counts as set back only if jetzt is before 12:00 minus UhrToleranz; with
        // every entry null, nothing is flagged.
        DateTime? serverVergleich = new[]
            {
                letzter, Zeitmarke.Lesen(), _spaetesterDatenzeitpunkt,
                antwort?.Serverzeit.ToLocalTime(),
            }
            .Max();
        bool uhrZurueckgestellt = serverVergleich.HasValue
                                  && jetzt < serverVergleich.Value - UhrToleranz;

        // pruefLizenz starts as the entered license and is cleared below if the server has not
        // activated it on this machine.
        Lizenz? lizenz = Lizenzschluessel.Lesen(
            werte.GetValueOrDefault("Lizenz.Schluessel"),
            Lizenzpruefschluessel, "ree-kontor");
        Lizenz? pruefLizenz = lizenz;
        Onlinegrund onlinegrund = Onlinegrund.Keiner;
        int? tageOhneAbgleich = null;
        string? freigabehinweis = null;

        // Mit konfiguriertem Server gilt die eingespielte Lizenz nur, wenn die
        // Serverantwort zu ihr passt und sie auf diesem Rechner aktiv ist.
        if (Lizenzserver is not null && lizenz is not null)
        {
            // A response is needed whose license number matches; without one, the license is
            // treated as not yet activated.
            bool passend = antwort is not null
                           && antwort.Lizenznummer == lizenz.Lizenznummer;
            if (!passend
                || antwort!.Status is Abgleichstatus.NichtAktiviert
                    or Abgleichstatus.Rechnerwechsel)
            {
                pruefLizenz = null;
                freigabehinweis = passend && antwort!.Status == Abgleichstatus.Rechnerwechsel
                    ? $"Die Lizenz {lizenz.Lizenznummer} ist auf diesem Rechner " +
                      "freigegeben (Rechnerwechsel). Zum Zurückwechseln unter " +
                      "„Lizenz“ „Jetzt online abgleichen“ wählen."
                    : $"Die Lizenz {lizenz.Lizenznummer} ist eingespielt und wird " +
                      "beim nächsten Online-Abgleich aktiviert (Internetverbindung " +
                      "nötig). Bis dahin gilt der Stand ohne Lizenz.";
            }
            else if (antwort.Status == Abgleichstatus.Aktiv)
            {
                // Liegt der letzte Abgleich mehr als sieben Tage zurück, ist er überfällig.
                tageOhneAbgleich = Math.Max(0,
                    (int)Math.Floor((_zeit.GetUtcNow().UtcDateTime - antwort.Serverzeit).TotalDays));
                // The days since the server time are floored and clamped at zero, so 7.9 days
                // gives 7 and is still in time, while 8.0 gives 8 and marks the check overdue.
                if (tageOhneAbgleich > 7)
                {
                    onlinegrund = Onlinegrund.AbgleichUeberfaellig;
                }
            }
            else
            {
                // Every status other than Gesperrt maps to Ungueltig.
                onlinegrund = antwort.Status == Abgleichstatus.Gesperrt
                    ? Onlinegrund.KeinErlaubtenBetrieb
                    : Onlinegrund.Ungueltig;
            }
        }

        // Receives the license, which may have been cleared, and the last-seen day as it was
        // stored before this call.
        Lizenzstand lizenzstand = Lizenzstand.Bestimmen(
            pruefLizenz,
            LeseTag("Lizenz.Testbeginn"),
            Heute,
            LeseTag("Lizenz.ZuletztGesehen"),
            firma,
            antwort?.Probeende,
            uhrZurueckgestellt);

        // An online reason only blocks the two states that allow work; other states stay as
        // Bestimmen returned them.
        if (onlinegrund != Onlinegrund.Keiner
            && (lizenzstand.Zustand == Lizenzzustand.Freigeschaltet
                || lizenzstand.Zustand == Lizenzzustand.Probebetrieb))
        {
            lizenzstand = lizenzstand with { Zustand = Lizenzzustand.KeinBetriebBisKorrektur };
        }

        // The stored note and the release note are joined with a space, and empty ones are
        // skipped; an empty result gives null, and without a server no note is shown.
        lizenzstand = lizenzstand with
        {
            Onlinegrund = onlinegrund,
            TageOhneAbgleich = tageOhneAbgleich,
            Installationsnummer = Abgleich.Installationsnummer(Installation),
            Onlinehinweis = Lizenzserver is null
                ? null
                : string.Join(" ",
                    (new[] { werte.GetValueOrDefault("Lizenz.Online.Hinweis"), freigabehinweis })
                    .Where(h => !string.IsNullOrEmpty(h))) is { Length: > 0 } aktuellerHinweis
                ? aktuellerHinweis
                : null,
        };

        if (!lizenzstand.UhrZurueckgestellt)
        {
            // The exact time is rewritten at most every ten minutes, so a value of 12:00 is next
            // written after 12:10, and a jetzt earlier than letzter never overwrites it.
            if (letzter is null || jetzt > letzter.Value.AddMinutes(10))
            {
                await EinstellungInternAsync("Lizenz.ZuletztGesehenZeit",
                    jetzt.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
            }

            DateOnly? zuletzt = LeseTag("Lizenz.ZuletztGesehen");
            // The day is written in the round-trip format "O", which LeseTag parses back.
            if (zuletzt is null || zuletzt < Heute)
            {
                await EinstellungInternAsync("Lizenz.ZuletztGesehen",
                    Heute.ToString("O", System.Globalization.CultureInfo.InvariantCulture), ct);
            }

            Zeitmarke.Merken(jetzt);
        }
        else if (!_uhrProtokolliert)
        {
            // The flag is set before the awaited write, so each instance attempts this entry only
            // once, even if the write fails.
            _uhrProtokolliert = true;
            await _protokoll.SchreibeAsync(
                "Lizenz", null, Protokollaktion.Uhrmeldung,
                $"Zurückgestellte Uhr erkannt: Rechnerzeit {jetzt:dd.MM.yyyy HH:mm}, " +
                $"zuletzt gesehen {serverVergleich:dd.MM.yyyy HH:mm} – keine neuen " +
                "Belege bis zur Korrektur",
                ct);
        }

        return lizenzstand;

        // Missing or malformed days yield null.
        DateOnly? LeseTag(string schluessel)
            => werte.TryGetValue(schluessel, out string? wert)
               && DateOnly.TryParseExact(wert, "O", out DateOnly tag)
                ? tag
                : null;
    }
}
