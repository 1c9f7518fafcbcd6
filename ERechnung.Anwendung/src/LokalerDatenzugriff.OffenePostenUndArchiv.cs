/*
 * Builds the open-items list with each invoice's payment state, reads the change log with filters,
 * checks the document archive and turns entity changes into log text and rows into CSV text. Each
 * public method checks a right before touching data and opens its own short-lived context,
 * disposed when the method ends. The archive check and the check before switching the archive
 * folder share ArchivwurzelAsync and ArchivDurchsehenAsync. AenderungenAsync uses Wert and Kuerzen
 * to build a readable field-by-field diff, while Kurzbeschreibung names a new entity.
 */
using System.Globalization;
using System.Text;
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Datenzugriff direkt gegen die eigene Datenbank.
/// </summary>

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Die festgeschriebenen Rechnungen mit ihrem Zahlungsstand — auch die bezahlten, die Ansicht filtert.
    /// Ein Einbehalt mindert den offenen Betrag nicht; anmahnbar ist, was ohne noch nicht fälligen Einbehalt offen ist.
    /// </summary>
    public async Task<List<OpZeile>> OffenePostenAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // Payments are loaded with each invoice, and the list is ordered by date, then by number.
        List<Beleg> rechnungen = await db.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.FestgeschriebenAm != null && b.Status != Belegstatus.Storniert && MahnbareArten.Contains(b.Art))
            // Die Korrektur einer stornierten Rechnung bleibt wie diese draußen.
            .Where(b => b.Art != Belegart.Rechnungskorrektur
                        || !db.Belege.Any(r => r.Id == b.BezugBelegId && r.Status == Belegstatus.Storniert))
            .OrderBy(b => b.Datum).ThenBy(b => b.Nummer)
            .ToListAsync(ct);
        return rechnungen.Select(b =>
        {
            // Cancelled payments are dropped first, so they count in none of the three sums below.
            List<Zahlung> gueltig = b.Zahlungen.Where(z => !z.Storniert).ToList();
            // Only payments flagged MindertOffen reduce the balance, and a discount counts with
            // its amount, so 980 paid with 20 discount clears 1000.
            decimal bezahlt = gueltig.Where(z => z.MindertOffen).Sum(z => z.Betrag + z.Skonto);
            decimal einbehalten = gueltig.Where(z => z.Art == Zahlungsart.Einbehalt).Sum(z => z.Betrag);
            // The part of the retention not yet due is the part whose due date lies after today.
            decimal nichtFaellig = gueltig.Where(z => z.Art == Zahlungsart.Einbehalt && z.FaelligAm > Heute).Sum(z => z.Betrag);
            // The balance is not clamped, so an overpayment yields a negative value.
            decimal offen = b.Zahlbetrag - bezahlt;
            DateOnly faellig = b.Faelligkeit ?? b.Datum;
            // Due date falls back to the document date. The reminder amount is the balance minus
            // retention not yet due, floored at 0: 1000 open with 50 not due gives 950. Overdue
            // days are also floored at 0, so due on the 10th and today the 25th gives 15.
            return new OpZeile(b.Id, b.Art, b.Nummer ?? "", b.Datum, b.KundeId, b.EmpfaengerFirma ?? b.EmpfaengerName,
                b.KundeKundennummer, b.Zahlbetrag, b.SummeNetto, bezahlt, einbehalten, offen,
                Math.Max(0m, offen - nichtFaellig), faellig, Math.Max(0, Heute.DayNumber - faellig.DayNumber),
                b.Mahnstufe, b.LetzteMahnungAm, b.Status);
        }).ToList();
    }

    public async
    Task<List<Protokolleintrag>>
    ProtokollAsync
    (Protokollfilter filter, CancellationToken ct = default)
    {
        // Reading the log needs the edit right, not just the read right.
        Pruefe(Recht.BelegeBearbeiten);
        await using ERechnungDbContext
        db = await _factory.CreateDbContextAsync(ct);
        IQueryable<Protokolleintrag>
        abfrage = db.Protokoll.AsNoTracking();
        if (filter.Von is { } von) { abfrage = abfrage.Where(p => p.Zeitpunkt >= von.ToDateTime(TimeOnly.MinValue)); }
        // Bis is compared against midnight of the next day, so the whole end day is included.
        if (filter.Bis is { } bis) { abfrage = abfrage.Where(p => p.Zeitpunkt < bis.AddDays(1).ToDateTime(TimeOnly.MinValue)); }
        if (!string.IsNullOrWhiteSpace(filter.Suchtext))
        {
            // The trimmed search text is wrapped in % so it matches anywhere in user, entity or
            // details.
            string
            suche = "%" + filter.Suchtext.Trim() + "%";
            abfrage = abfrage.Where(p => EF.Functions.Like(p.Benutzer, suche)
                                         || EF.Functions.Like(p.Entitaet, suche)
                                         || p.Details != null && EF.Functions.Like(p.Details, suche));
        }
        // Newest entries come first by Id, and the limit is clamped to 1–100000, so a Max of 0
        // still returns one row.
        return await abfrage.OrderByDescending(p => p.Id).Take(Math.Clamp(filter.Max, 1, 100000)).ToListAsync(ct);
    }

    public async Task<Archivpruefung> ArchivPruefenAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using ERechnungDbContext
        db = await _factory.CreateDbContextAsync(ct);
        string
        wurzel = await ArchivwurzelAsync(db, ct);
        Archivpruefung
        ergebnis = await ArchivDurchsehenAsync(db, ct, wurzel);
        // The log text gives the number of documents checked and either the all-clear or the
        // problem count.
        await _protokoll.SchreibeAsync("Archiv", null, Protokollaktion.Geprueft,
            $"Archivprüfung: {ergebnis.Geprueft} Belege, {(ergebnis.InOrdnung ? "alles in Ordnung" : $"{ergebnis.Probleme.Count} Problem(e)")}",
            ct);
        return ergebnis;
    }

    /// <summary>Prüft vor dem Umstellen des Archivordners, ob der neue Ordner alle festgeschriebenen Belege
    /// unverändert enthält; sonst wird die Umstellung mit einer Meldung abgelehnt.</summary>
    private async
    Task
    ArchivordnerPruefenAsync
    (string neu, CancellationToken ct)
    {
        await using ERechnungDbContext
        db = await _factory.CreateDbContextAsync(ct);
        // Without committed documents there is nothing to compare, so any folder is accepted.
        if (!await db.Belege.AnyAsync(b => b.FestgeschriebenAm != null, ct)) { return; }
        string
        bisher = await ArchivwurzelAsync(db, ct);
        // An empty or blank input means the default archive root.
        string
        ziel = string.IsNullOrWhiteSpace(neu) ? StandardArchivwurzel(db) : neu.Trim();
        // Both paths are made absolute, stripped of trailing separators and compared
        // case-insensitively, so "D:\Archiv\" and "d:\archiv" count as the same folder and need no
        // check.
        if (string.Equals(Path.GetFullPath(bisher).TrimEnd('\\', '/'), Path.GetFullPath(ziel).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
        { return; }
        Archivpruefung
        pruefung = await ArchivDurchsehenAsync(db, ct, ziel);
        if (pruefung.InOrdnung) { return; }
        // The message is followed by at most five of the reported problems.
        throw new EingabeFehlerException(
        [
            $"Im neuen Archivordner „{ziel}“ fehlen Belege oder sind verändert ({pruefung.Probleme.Count} von {pruefung.Geprueft}). "
          + $"Bitte zuerst den gesamten bisherigen Archivordner „{bisher}“ mit allen Unterordnern dorthin kopieren und dann erneut umstellen.",
            .. pruefung.Probleme.Take(5),
        ]);
    }

    /// <summary>
    /// Vergleicht alle Felder einer Entität mit ihrem gespeicherten Stand in der Datenbank.
    /// Liest über einen eigenen Kontext, damit der bereits geladene Stand im Änderungsverfolger
    /// unangetastet bleibt. Gibt null zurück, wenn die Entität neu ist.
    /// </summary>
    private async
    Task
    <string?
    >
    AenderungenAsync
    (ERechnungDbContext db, Entitaet neu, CancellationToken ct)
    {
        await using ERechnungDbContext
        altDb = await _factory.CreateDbContextAsync(ct);
        // A row that cannot be found under this Id means the entity is new.
        object? alt = await altDb.FindAsync(neu.GetType(), [neu.Id], ct);
        if (alt is null) { return null; }   // neu angelegt
        Microsoft.EntityFrameworkCore.Metadata.IEntityType?
        typ = db.Model.FindEntityType(neu.GetType());
        if (typ is null) { return null; }
        List<string>
        unterschiede = [];
        foreach (Microsoft.EntityFrameworkCore.Metadata.IProperty feld in typ.GetProperties())
        {
            System.Reflection.PropertyInfo?
            prop = feld.PropertyInfo;
            // Id, Version and properties without a CLR property are skipped.
            if (prop is null || feld.Name is "Version" or "Id") { continue; }
            object?
            vorher = prop.GetValue(alt), nachher = prop.GetValue(neu);
            // Byte arrays are compared by content, since Equals on arrays compares references.
            bool
            gleich = vorher is byte[] a && nachher is byte[] b ? a.AsSpan().SequenceEqual(b) : Equals(vorher, nachher);
            if (!gleich)
            {
                // Fields whose names contain Passwort or Geheim report only that they changed,
                // never their values.
                unterschiede.Add(feld.Name.Contains("Passwort", StringComparison.OrdinalIgnoreCase)
                                 || feld.Name.Contains("Geheim", StringComparison.OrdinalIgnoreCase)
                    ? $"{feld.Name}: (geändert)"
                    : $"{feld.Name}: {Wert(vorher)} → {Wert(nachher)}");
            }
        }
        // The diff is joined with "; " and cut to 4000 characters.
        return unterschiede.Count == 0 ? "keine Feldänderung" : Kuerzen(string.Join("; ", unterschiede), 4000);
    }

    /// <summary>
    /// Customers show number plus company name or trimmed first and last name; types not listed
    /// show their type name.
    /// </summary>
    private static string Kurzbeschreibung(Entitaet e) => e switch
    {
        Kunde k => k.Kundennummer + " " + (k.Firmenname ?? (k.Vorname + " " + k.Nachname).Trim()), Artikel a => (a.Artikelnummer + " " + a.Bezeichnung).Trim(),
        Steuersatz s => s.Bezeichnung + " " + s.Prozent.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %",
        Nummernkreis n => $"{n.Belegart}: {n.Muster}", Bankkonto b => b.Bezeichnung + " " + b.Iban, _ => e.GetType().Name,
    };

    /// <summary>
    /// Strings are quoted and cut to 120 characters, byte arrays show only their length, and
    /// formattable values use the invariant culture.
    /// </summary>
    private static string Wert(object? o) => o switch
    {
        null => "(leer)", string { Length: 0 }    => "(leer)", string s           => "„" + Kuerzen(s, 120) + "“", byte[] b => $"(Datei, {b.Length} Bytes)",
        IFormattable f                            => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture), _ => o.ToString() ?? "",
    };

    /// <summary>
    /// A 130-character string with max 120 becomes its first 120 characters followed by " …".
    /// </summary>
    private static string Kuerzen(string s, int max) => s.Length <= max ? s : s[..max] + " …";

    private static string Csv<T>(IEnumerable<T> zeilen, Spalte<T>[] spalten)
    {
        // Dezimaltrennzeichen immer Komma (de-DE), unabhängig von der Windows-Umgebungssprache des Erstellers.
        CultureInfo
        de = CultureInfo.GetCultureInfo("de-DE");

        StringBuilder s = new();
        // The header row holds the column names; rows are separated by semicolons and end in CRLF.
        s.Append(string.Join(';', spalten.Select(x => x.Name))).Append("\r\n");
        foreach (T z in zeilen)
        {
            s.Append(string.Join(';', spalten.Select(sp =>
            {
                object? w = sp.Wert(z);
                // Dates become dd.MM.yyyy and decimals keep at least two places with a comma, so
                // 1234.5 gives "1234,50". Strings are quoted with inner quotes doubled and line
                // breaks turned into spaces.
                return w switch
                {
                    null   => "", DateOnly d    => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), decimal m => m.ToString("0.00######", de),
                    string t                    => "\"" + t.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    _                           => "\"" + w.ToString()?.Replace("\"", "\"\"") + "\"",
                };
            }))).Append("\r\n");
        }

        return s.ToString();
    }
}
