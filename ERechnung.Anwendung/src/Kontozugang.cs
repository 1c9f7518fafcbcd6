/*
 * Provides emergency account access without a login, by two routes. In the first, a recovery key
 * whose hash is kept in the Einstellungen table resets an administrator's password, and a fresh
 * key then replaces it. In the second, a manufacturer request code is generated and its data
 * remembered in the settings; a signed answer is later checked against that data to run one of
 * several actions. Every setting is read and written through LesenAsync and SetzenAsync, keyed by
 * the string constants, and each public method opens its own DbContext from the factory.
 * HerstellerAntwortAsync only works after HerstellerAnfrageAsync has stored a request. Successful
 * resets and manufacturer actions are logged afterwards through a separate context.
 */
using ERechnung.Core;
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Notzugang zum Konto: Schlüssel erzeugen/ändern, Administrator zurücksetzen.
/// Bewusst ohne Anmeldung — geschützt durch den Wiederherstellungsschlüssel bzw.
/// den signierten Antwortcode des Herstellers.
/// </summary>
public static class Kontozugang
{
    /// <summary>Einstellungsschlüssel für den gespeicherten Schlüsselhash.</summary>
    public const string SchluesselHash = "Sicherheit.Wiederherstellung";

    /// <summary>Einstellungsschlüssel für die Datenbank-ID (Hersteller-Zugang).</summary>
    public const string DatenbankId = "Sicherheit.DatenbankId";

    /// <summary>Einstellungsschlüssel für eine offene Hersteller-Anfrage.</summary>
    public const string OffeneAnfrage = "Sicherheit.Anfrage";

    /// <summary>Einstellungsschlüssel für den Beginn der Testphase (Hersteller-Aktion).</summary>
    public const string Testbeginn = "Lizenz.Testbeginn";

    /// <summary>
    /// Reads without change tracking and yields null when no row has this key; SingleOrDefaultAsync
    /// throws if the key occurs more than once.
    /// </summary>
    private static async Task<string?> LesenAsync(ERechnungDbContext db, string schluessel, CancellationToken ct) =>
        (await db.Einstellungen.AsNoTracking().SingleOrDefaultAsync(e => e.Schluessel == schluessel, ct))?.Wert;

    /// <summary>
    /// A null value deletes the row, otherwise the row is inserted or updated. The save at the end
    /// also persists any other pending changes in the same context.
    /// </summary>
    private static async Task SetzenAsync(ERechnungDbContext db, string schluessel, string? wert, CancellationToken ct)
    {
        Einstellung? eintrag = await db.Einstellungen.SingleOrDefaultAsync(x => x.Schluessel == schluessel, ct);
        if (wert == null)
        {
            if (eintrag != null) db.Einstellungen.Remove(eintrag);
        }
        else if (eintrag == null) db.Einstellungen.Add(new Einstellung { Schluessel = schluessel, Wert = wert });
        else eintrag.Wert = wert;
        await db.SaveChangesAsync(ct);
    }

    private static async Task ProtokollAsync(IDbContextFactory<ERechnungDbContext> f, int? benutzerId, string text, CancellationToken ct)
    {
        // The log entry is attributed to a Benutzer built in memory, not loaded from the database;
        // benutzerId may be null for actions that touch no user.
        await new LokalesProtokoll(f, new BenutzerKontext(new Benutzer { Anmeldename = "system", Anzeigename = "Kontozugang" }), TimeProvider.System).SchreibeAsync("Benutzer", benutzerId, Protokollaktion.Geaendert, text, ct);
    }

    /// <summary>Erzeugt einen neuen Schlüssel, merkt sich dessen Hash und gibt den Klartext aus.</summary>
    public static async Task<string> SchluesselErzeugenAsync(IDbContextFactory<ERechnungDbContext> f, CancellationToken ct = default)
    {
        // Only the hash is stored, so the plaintext is returned exactly once; storing a new hash
        // makes any earlier key stop working.
        string schluessel = Wiederherstellungsschluessel.Erzeugen();
        await using ERechnungDbContext db = await f.CreateDbContextAsync(ct);
        await SetzenAsync(db, SchluesselHash, Wiederherstellungsschluessel.Hash(schluessel), ct);
        return schluessel;
    }

    /// <summary>Gibt es einen hinterlegten Schlüssel?</summary>
    public static async Task<bool> HatSchluesselAsync(IDbContextFactory<ERechnungDbContext> f, CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await f.CreateDbContextAsync(ct);
        string? h = await LesenAsync(db, SchluesselHash, ct);
        // An empty stored value counts the same as no key.
        return h is not null && h.Length > 0;
    }

    private static async Task<Benutzer> AdministratorAsync(ERechnungDbContext db, string? anmeldename, CancellationToken ct)
    {
        // All administrators are loaded first so the name can be trimmed and compared
        // case-insensitively in memory. A given name matches even inactive accounts; without a
        // name the active administrator with the lowest Id is taken, e.g. Id 3 inactive and Id 5
        // active gives 5.
        var admins = await db.Benutzer.Where(b => b.Rolle == Benutzerrolle.Administrator).ToListAsync(ct);
        Benutzer? ziel = !string.IsNullOrWhiteSpace(anmeldename)
            ? admins.FirstOrDefault(b => string.Equals(b.Anmeldename, anmeldename.Trim(), StringComparison.OrdinalIgnoreCase))
            : admins.Where(b => b.Aktiv).OrderBy(b => b.Id).FirstOrDefault();
        if (ziel == null) throw new EingabeFehlerException($"Es gibt keinen Administrator „{anmeldename}“. Das Zurücksetzen ist nur für Administratoren möglich.");
        return ziel;
    }

    private static void PasswortPruefen(string neu)
    {
        if (neu.Length < 8) throw new EingabeFehlerException("Das neue Passwort muss mindestens 8 Zeichen lang sein.");
    }

    /// <summary>
    /// Setzt das Passwort eines Administrators mit dem Wiederherstellungsschlüssel zurück
    /// (auch wenn er inaktiv ist oder sich gesperrt hat). Erzeugt anschließend einen neuen
    /// Schlüssel und gibt ihn aus.
    /// </summary>
    public static async Task<string> MitSchluesselZuruecksetzenAsync(IDbContextFactory<ERechnungDbContext> f,
        string schluessel, string anmeldename, string neuesPasswort, CancellationToken ct = default)
    {
        // The length check runs before the key is examined, so a short password fails without
        // touching the database or waiting.
        PasswortPruefen(neuesPasswort);
        Benutzer admin;
        await using (ERechnungDbContext db = await f.CreateDbContextAsync(ct))
        {
            // hinterlegt is null when no key has ever been generated.
            string? hinterlegt = await LesenAsync(db, SchluesselHash, ct);
            if (!Wiederherstellungsschluessel.Pruefe(schluessel, hinterlegt))
            {
                await Task.Delay(1500, ct); // Brute-Force dämpfen
                throw new EingabeFehlerException("Der Wiederherstellungsschlüssel ist falsch.");
            }
            admin = await AdministratorAsync(db, anmeldename, ct);
            // Besides the new hash, the account is reactivated and the forced password change is
            // cleared, so the administrator can log in straight away.
            admin.PasswortHash = PasswortHasher.Hash(neuesPasswort);
            admin.Aktiv = true;
            admin.PasswortAendern = false;
            await db.SaveChangesAsync(ct);
        }
        // Logging and the new key use their own contexts after the reset is saved. Replacing the
        // key means each key resets a password only once.
        await ProtokollAsync(f, admin.Id, $"Passwort von „{admin.Anmeldename}“ mit dem Wiederherstellungsschlüssel zurückgesetzt", ct);
        return await SchluesselErzeugenAsync(f, ct);
    }

    // ----- Hersteller-Zugang (signierte Anfrage/Antwort, ohne Netzwerk) -----

    private static async Task<Guid> DatenbankIdAsync(ERechnungDbContext db, CancellationToken ct)
    {
        string? wert = await LesenAsync(db, DatenbankId, ct);
        // The ID is created on first use and persisted so later requests reuse it; an unparsable
        // stored value is replaced with a new one.
        if (Guid.TryParse(wert, out Guid id)) return id;
        id = Guid.NewGuid();
        await SetzenAsync(db, DatenbankId, id.ToString(), ct);
        return id;
    }

    /// <summary>Erzeugt einen Anfragecode (für den Hersteller) und merkt sich die offene Anfrage.</summary>
    public static async Task<string> HerstellerAnfrageAsync(IDbContextFactory<ERechnungDbContext> f, CancellationToken ct = default)
    {
        await using ERechnungDbContext db = await f.CreateDbContextAsync(ct);
        // The request is bound to the database ID and today's local date. Storing its data
        // overwrites any earlier open request, so an answer is only checked against the latest
        // one.
        var anfrage = Herstellerzugang.NeueAnfrage(await DatenbankIdAsync(db, ct), DateOnly.FromDateTime(DateTime.Today));
        await SetzenAsync(db, OffeneAnfrage, Convert.ToBase64String(anfrage.Daten), ct);
        return anfrage.Code;
    }

    /// <summary>Führt eine vom Hersteller signierte Aktion aus (Adminzugang, Werksreset, Teststart).</summary>
    public static async Task<Herstelleraktion> HerstellerAntwortAsync(IDbContextFactory<ERechnungDbContext> f,
        string antwort, string? anmeldename, string? neuesPasswort, CancellationToken ct = default,
        string? oeffentlicherSchluessel = null)
    {
        int? betroffen = null;
        Herstelleraktion? aktion;
        await using (ERechnungDbContext db = await f.CreateDbContextAsync(ct))
        {
            // Without a stored request nothing else runs.
            string gespeichert = await LesenAsync(db, OffeneAnfrage, ct)
                ?? throw new EingabeFehlerException("Es gibt keine offene Anfrage. Bitte zuerst einen Anfragecode erzeugen und an den Hersteller senden.");
            var anfrage = new Herstellerzugang.Anfrage(Convert.FromBase64String(gespeichert));
            // A caller-supplied key string replaces the built-in one; a null result means the
            // answer did not verify for this request and date.
            aktion = Herstellerzugang.Pruefe(antwort, anfrage, DateOnly.FromDateTime(DateTime.Today), oeffentlicherSchluessel ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMIZNeVrS7jmO1AH3HI7HGI+VQu8HSArtVf4z/7y1lIveZXcnDVxhUQ11G3CiaMg/4XjzgxZacWxuiuP0EahIsg==");
            if (aktion == null) throw new EingabeFehlerException("Der Antwortcode ist ungültig oder abgelaufen (gültig bis zum Tag nach der Anfrage, nur für diese Anfrage).");

            // There is no default branch: any other action value only consumes the request and is
            // logged.
            switch (aktion.Value)
            {
                case Herstelleraktion.AdminPasswortZuruecksetzen:
                    // The password is required only for this action; a null anmeldename selects
                    // the first active administrator by Id.
                    if (neuesPasswort == null) throw new EingabeFehlerException("Bitte ein neues Passwort für den Administrator eingeben.");
                    PasswortPruefen(neuesPasswort);
                    Benutzer admin = await AdministratorAsync(db, anmeldename, ct);
                    admin.PasswortHash = PasswortHasher.Hash(neuesPasswort);
                    admin.Aktiv = true;
                    admin.PasswortAendern = false;
                    // Only this action records an affected user for the log entry.
                    betroffen = admin.Id;
                    break;

                case Herstelleraktion.Werkseinstellungen:
                    await WerkseinstellungenAsync(db, ct);
                    break;

                case Herstelleraktion.TestphaseZuruecksetzen:
                    // Removing the start date means a new test phase begins the next time it is
                    // set.
                    await SetzenAsync(db, Testbeginn, null, ct); // Testphase frisch ab der Eingabe
                    break;
            }
            // Consumes the request so the same answer cannot be reused. Its SaveChangesAsync also
            // persists the administrator changes above, which are saved nowhere else.
            await SetzenAsync(db, OffeneAnfrage, null, ct); // Anfrage ist verbraucht
        }
        // Runs after the context is disposed and only when no exception was thrown.
        await ProtokollAsync(f, betroffen, $"Hersteller-Support-Zugang: {aktion.Value}", ct);
        return aktion.Value;
    }

    private static async Task WerkseinstellungenAsync(ERechnungDbContext db, CancellationToken ct)
    {
        // Mahn-/Mail-Parameter auf die Vorgaben zurück.
        db.Einstellungen.RemoveRange(await db.Einstellungen.Where(e => e.Schluessel.StartsWith("Mahn.") || e.Schluessel.StartsWith("Mail.Vorlage.")).ToListAsync(ct));
        // Formulare: alle werden abgewählt, keines ist mehr Standard.
        foreach (Formularlayout l in await db.Formularlayouts.ToListAsync(ct)) { l.Aktiv = false; l.Standard = false; }

        // Once any document has been finalised, counters and number patterns stay as they are.
        bool belegeFestgeschrieben = await db.Belege.AnyAsync(b => b.FestgeschriebenAm != null, ct);
        if (!belegeFestgeschrieben)
        {
            // Nummernkreise nur vor der ersten Festschreibung zurücksetzen.
            db.Nummernzaehler.RemoveRange(await db.Nummernzaehler.ToListAsync(ct));
            // ToDictionary throws if the defaults contain a Belegart twice. Number ranges without
            // a default entry keep their settings, and matched ones restart at 1.
            var vorgabe = Vorbelegung.Nummernkreise().ToDictionary(n => n.Belegart);
            foreach (Nummernkreis n in await db.Nummernkreise.ToListAsync(ct))
                if (vorgabe.TryGetValue(n.Belegart, out Nummernkreis? v))
                { n.Muster = v.Muster; n.Ruecksetzung = v.Ruecksetzung; n.NaechsteNummer = 1; }
        }
        // Saves removals and layout changes together; the caller saves again when it clears the
        // open request.
        await db.SaveChangesAsync(ct);
    }
}
