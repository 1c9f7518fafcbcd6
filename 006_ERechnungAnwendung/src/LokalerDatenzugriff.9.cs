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
    public async
    Task
    ZahlungErfassenAsync(int belegId, Zahlung zahlung, CancellationToken ct = default)
    {
        Pruefe(Recht.VerkaufBearbeiten);
        if (zahlung.Betrag == 0 && zahlung.Skonto == 0) { throw new EingabeFehlerException("Bitte einen Betrag angeben."); }
        if (zahlung.Skonto < 0) { throw new EingabeFehlerException("Der Skontoabzug darf nicht negativ sein."); }
        bool einbehalt = zahlung.Art == Zahlungsart.Einbehalt;
        bool keineZahlung = zahlung.Art != Zahlungsart.Zahlung;
        if (keineZahlung && zahlung.Betrag <= 0)
        { throw new EingabeFehlerException("Einbehalt und Ausbuchung brauchen einen positiven Betrag."); }
        if (einbehalt && zahlung.FaelligAm is null)
        { throw new EingabeFehlerException("Bitte angeben, ab wann der einbehaltene Betrag fällig ist (z. B. Ende der Gewährleistung)."); }
        await using ERechnungDbContext
        db = await _factory.CreateDbContextAsync(ct);
        Beleg
        b = await db.Belege.SingleAsync(x => x.Id == belegId, ct);
        if (!b.IstFestgeschrieben || !b.IstRechnungsbeleg) { throw new InvalidOperationException("Zahlungen können nur für festgeschriebene Rechnungen erfasst werden."); }
        if (keineZahlung && !b.IstMuster) { await ModulPruefenAsync("mahnwesen-op", ct); }
        if (b.Status == Belegstatus.Storniert) { throw new InvalidOperationException("Die Rechnung ist storniert."); }
        decimal
        zahlbetrag = b.Zahlbetrag;
        IReadOnlyDictionary<int, decimal>
        bezahlt = await BezahltAsync(db, [belegId], ct);
        decimal
        offen = zahlbetrag - bezahlt.GetValueOrDefault(belegId);
        if (keineZahlung && zahlung.Betrag > offen + 0.005m)
        { throw new EingabeFehlerException("Der Betrag ist höher als der offene Betrag (" + Euro(offen) + ")."); }
        db.Zahlungen.Add(new Zahlung
        { BelegId = belegId, Datum = zahlung.Datum, Betrag = zahlung.Betrag, Skonto = keineZahlung ? 0m : zahlung.Skonto,
            Bemerkung = zahlung.Bemerkung,
            Art = zahlung.Art, FaelligAm = einbehalt ? zahlung.FaelligAm : null, });
        await db.SaveChangesAsync(ct);
        (Belegstatus vorher, Belegstatus neu) = await StatusNeuAsync(db, b, ct);
        string art = zahlung.Art switch
        {
            Zahlungsart.Einbehalt => "Einbehalt", Zahlungsart.Ausbuchung => "Ausbuchung", _ => "Zahlung",
        };
        await _protokoll.SchreibeAsync("Beleg", belegId, Protokollaktion.Geaendert,
            $"{art} {Euro(zahlung.Betrag)}{(zahlung.Skonto != 0 ? " + Skonto " + Euro(zahlung.Skonto) : "")} am {zahlung.Datum:dd.MM.yyyy}"
          + $"{(zahlung.FaelligAm is { } f ? $", fällig ab {f:dd.MM.yyyy}" : "")}; Status {vorher} → {neu}", ct);
    }

    public async
    Task
    ZahlungStornierenAsync(int zahlungId, string grund, CancellationToken ct = default)
    {
        Pruefe(Recht.VerkaufBearbeiten);
        if (string.IsNullOrWhiteSpace(grund)) { throw new EingabeFehlerException("Bitte einen Grund für das Storno angeben."); }
        await using ERechnungDbContext
        db = await _factory.CreateDbContextAsync(ct);
        Zahlung
        z = await db.Zahlungen.SingleAsync(x => x.Id == zahlungId, ct);
        if (z.Storniert) { throw new InvalidOperationException("Diese Zahlung ist bereits storniert."); }
        if (z.StornoVonId is not null) { throw new InvalidOperationException("Eine Stornobuchung kann nicht storniert werden."); }
        z.Storniert = true;
        db.Zahlungen.Add(new Zahlung
        { BelegId = z.BelegId, Datum = DateOnly.FromDateTime(_zeit.GetLocalNow().DateTime), Betrag = -z.Betrag,
            Skonto = -z.Skonto, Art = z.Art, FaelligAm = z.FaelligAm, StornoVonId = z.Id, Storniert = true,
            Bemerkung = $"Storno der Buchung vom {z.Datum:dd.MM.yyyy}: {grund.Trim()}", });
        await db.SaveChangesAsync(ct);
        Beleg
        b = await db.Belege.SingleAsync(x => x.Id == z.BelegId, ct);
        (Belegstatus vorher, Belegstatus neu) = await StatusNeuAsync(db, b, ct);
        await _protokoll.SchreibeAsync("Beleg", b.Id, Protokollaktion.Geaendert,
            $"Storno {Euro(z.Betrag)} vom {z.Datum:dd.MM.yyyy} ({grund.Trim()}); Status {vorher} → {neu}", ct);
    }

    private static async Task<(Belegstatus vorher, Belegstatus neu)> StatusNeuAsync
    (ERechnungDbContext db, Beleg b, CancellationToken ct)
    {
        Belegstatus
        vorher = b.Status;
        if (b.Zahlbetrag <= 0 || b.Status == Belegstatus.Storniert) { return (vorher, vorher); }
        decimal
        bezahlt = (await BezahltAsync(db, [b.Id], ct)).GetValueOrDefault(b.Id);
        b.Status = b.Zahlbetrag - bezahlt <= 0.005m ? Belegstatus.Bezahlt
            : bezahlt > 0.005m ? Belegstatus.TeilweiseBezahlt
            : await db.Versandprotokolle.AnyAsync(v => v.BelegId == b.Id && v.Erfolgreich, ct) ? Belegstatus.Versandt
            : Belegstatus.Festgeschrieben;
        await db.SaveChangesAsync(ct);
        return (vorher, b.Status);
    }

    public async Task<List<OpZeile>> OffenePostenAsync(CancellationToken ct = default)
    {
        using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        DateOnly
        heute = DateOnly.FromDateTime(_zeit.GetLocalNow().DateTime);
        List<Beleg>
        rechnungen = await db.Belege.Where(b => b.ZahlungseingangAm == null && b.Status != Belegstatus.Storniert
                                                                            && b.Status != Belegstatus.Entwurf)
            .Where(IstRechnung()).ToListAsync(ct);
        IReadOnlyDictionary<int, decimal>
        bezahlt = await BezahltAsync(db, rechnungen.Select(r => r.Id), ct);
        List<(string Name, decimal Prozent)>
        saetze = await db.Steuersaetze.AsNoTracking().Select(s => new ValueTuple<string, decimal>(s.Bezeichnung, s.Prozent)).ToListAsync(ct);
        return rechnungen
               .Select(r => new OpZeile(r.Id, r.Rechnungsnummer, (r.Datum ?? heute), r.Kundenname, r.Faellig,
            r.Brutto, r.Zahlbetrag, bezahlt.GetValueOrDefault(r.Id), Steuer.Gruppen(r.Positionen, saetze)))
               .Where(o => o.Offen > 0.0001m)
               .OrderBy(o => o.DatumBeleg)
               .ToList();
    }

    public async
    Task<List<Protokolleintrag>>
    ProtokollAsync
    (Protokollfilter filter, CancellationToken ct = default)
    {
        Pruefe(Recht.VerkaufBearbeiten);
        await using ERechnungDbContext
        db = await _factory.CreateDbContextAsync(ct);
        IQueryable<Protokolleintrag>
        abfrage = db.Protokoll.AsNoTracking();
        if (filter.Von is { } von) { abfrage = abfrage.Where(p => p.Zeitpunkt >= von.ToDateTime(TimeOnly.MinValue)); }
        if (filter.Bis is { } bis) { abfrage = abfrage.Where(p => p.Zeitpunkt < bis.AddDays(1).ToDateTime(TimeOnly.MinValue)); }
        if (!string.IsNullOrWhiteSpace(filter.Suchtext))
        {
            string
            suche = "%" + filter.Suchtext.Trim() + "%";
            abfrage = abfrage.Where(p => EF.Functions.Like(p.Benutzer, suche)
                                         || EF.Functions.Like(p.Entitaet, suche)
                                         || p.Details != null && EF.Functions.Like(p.Details, suche));
        }
        return await abfrage.OrderByDescending(p => p.Id).Take(Math.Clamp(filter.Max, 1, 100000)).ToListAsync(ct);
    }

    public async Task<Archivpruefung> ArchivPruefenAsync(CancellationToken ct = default)
    {
        Pruefe(Recht.VerkaufAnsehen);
        await using ERechnungDbContext
        db = await _factory.CreateDbContextAsync(ct);
        string
        wurzel = await Festschreibung.ArchivwurzelAsync(db, ct);
        Archivpruefung
        ergebnis = await ArchivPruefenAsync(db, wurzel, ct);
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
        if (!await db.Belege.AnyAsync(b => b.FestgeschriebenAm != null, ct)) { return; }
        string
        bisher = await Festschreibung.ArchivwurzelAsync(db, ct);
        string
        ziel = string.IsNullOrWhiteSpace(neu) ? Festschreibung.StandardArchivwurzel(db) : neu.Trim();
        if (string.Equals(Path.GetFullPath(bisher).TrimEnd('\\', '/'), Path.GetFullPath(ziel).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
        { return; }
        Archivpruefung
        pruefung = await ArchivPruefenAsync(db, ziel, ct);
        if (pruefung.InOrdnung) { return; }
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
            if (prop is null || feld.Name is "Version" or "Id") { continue; }
            object?
            vorher = prop.GetValue(alt), nachher = prop.GetValue(neu);
            bool
            gleich = vorher is byte[] a && nachher is byte[] b ? a.AsSpan().SequenceEqual(b) : Equals(vorher, nachher);
            if (!gleich)
            {
                unterschiede.Add(feld.Name.Contains("Passwort", StringComparison.OrdinalIgnoreCase)
                                 || feld.Name.Contains("Geheim", StringComparison.OrdinalIgnoreCase)
                    ? $"{feld.Name}: (geändert)"
                    : $"{feld.Name}: {Wert(vorher)} → {Wert(nachher)}");
            }
        }
        return unterschiede.Count == 0 ? "keine Feldänderung" : Kuerzen(string.Join("; ", unterschiede), 4000);
    }

    private static string Kurzbeschreibung(Entitaet e) => e switch
    {
        Kunde k => k.Kundennummer + " " + (k.Firmenname ?? (k.Vorname + " " + k.Nachname).Trim()), Artikel a => (a.Artikelnummer + " " + a.Bezeichnung).Trim(),
        Steuersatz s => s.Bezeichnung + " " + s.Prozent.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %",
        Nummernkreis n => $"{n.Belegart}: {n.Muster}", Bankkonto b => b.Bezeichnung + " " + b.Iban, _ => e.GetType().Name,
    };

    private static string Wert(object? o) => o switch
    {
        null => "(leer)", string { Length: 0 }    => "(leer)", string s           => "„" + Kuerzen(s, 120) + "“", byte[] b => $"(Datei, {b.Length} Bytes)",
        IFormattable f                            => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture), _ => o.ToString() ?? "",
    };

    private static string Kuerzen(string s, int max) => s.Length <= max ? s : s[..max] + " …";

    private static string Csv<T>(IEnumerable<T> zeilen, Spalte<T>[] spalten)
    {
        // Dezimaltrennzeichen immer Komma (de-DE), unabhängig von der Windows-Umgebungssprache des Erstellers.
        CultureInfo
        de = CultureInfo.GetCultureInfo("de-DE");

        StringBuilder s = new();
        s.Append(string.Join(';', spalten.Select(x => x.Name))).Append("\r\n");
        foreach (T z in zeilen)
        {
            s.Append(string.Join(';', spalten.Select(sp =>
            {
                object? w = sp.Wert(z);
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
