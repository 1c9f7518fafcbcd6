/*
 * Computes statutory late-payment interest and decides which reminder level is due. Zinsen splits
 * the interest period wherever a stored base rate takes effect, unless a fixed rate is given. It
 * charges each section at its own rate and rounds the result through Belegrechner.Runden.
 * BasiszinsAm supplies the rate for each section, and FehlenderBasiszins reports when a date lies
 * beyond the last stored half-year rate. NaechsteStufe picks the next level from a list such as
 * StandardStufen, and Standard and Betreff supply the default level, text and subject.
 */
using ERechnung.Core.Berechnung;

namespace ERechnung.Core.Mahnwesen;

/// <summary>Eine Mahnstufe mit ihren Konditionen.</summary>
public sealed record Mahnstufe(int Stufe, string Bezeichnung, int TageNachFaelligkeit, decimal Gebuehr, string Text)
{
    /// <summary>
    /// By default a level charges interest and the 40-euro Verzugspauschale; the standard reminder
    /// level 0 switches both off through its initializer.
    /// </summary>
    public bool Zinsen { get; init; } = true;
    public decimal? Zinssatz { get; init; }
    public decimal Pauschale { get; init; } = Verzug.Verzugspauschale;
    public int? Frist { get; init; }
    public string? Betreff { get; init; }
    public string? Schlusstext { get; init; }
    public string? EmailText { get; init; }
}

/// <summary>Ein Zinsabschnitt über einen Zeitraum mit gleichbleibendem Satz.</summary>
public sealed record Zinsabschnitt(DateOnly Von, DateOnly Bis, int Tage, decimal Zinssatz, decimal Zinsen);

/// <summary>
/// Holds the rounded total and the rounded sections. The total is rounded from the unrounded sum,
/// so the rounded sections need not add up exactly to it.
/// </summary>
public sealed record Zinsberechnung(decimal Zinsen, IReadOnlyList<Zinsabschnitt> Abschnitte);

/// <summary>Verzugsregeln: gesetzlicher Zinssatz, Pauschale, Standard-Mahnstufen.</summary>
public static class Verzug
{
    /// <summary>Verzugspauschale nach § 288 Abs. 5 BGB in Euro.</summary>
    public const decimal Verzugspauschale = 40m;

    /// <summary>Aufschlag des gesetzlichen Zinssatzes: 9 Prozentpunkte für Unternehmer, 5 für Verbraucher.</summary>
    public static decimal Aufschlag(bool unternehmer) => unternehmer ? 9m : 5m;

    /// <summary>
    /// Zinsberechnung über den Zeitraum: ein fester Satz (z.B. 9 % Mahnsatz) oder je Zeitraum
    /// der gültige Basiszins plus Aufschlag.
    /// </summary>
    public static Zinsberechnung Zinsen(
        decimal betrag, DateOnly von, DateOnly bis, bool unternehmer,
        IReadOnlyList<Basiszins> saetze, decimal? festerSatz = null)
    {
        // A zero or negative amount, or a reversed period, gives zero interest and no sections.
        if (betrag <= 0m || bis < von)
            return new Zinsberechnung(0m, []);

        // Only rate changes strictly after von and up to bis start a new section. If two rates
        // share one date, the repeated date yields a section of zero days and zero interest.
        var grenzen = festerSatz is null ? saetze.Select(s => s.GueltigAb).Where(d => d > von && d <= bis).OrderBy(d => d).ToList() : [];
        var abschnitte = new List<DateOnly> { von };
        abschnitte.AddRange(grenzen);

        var ergebnis = new List<Zinsabschnitt>();
        // Example: 1000 from 2025-06-01 to 2025-07-31 for a business with the standard rates. The
        // 2025-07-01 boundary gives 30 days at 11.27 % (about 9.26) and 31 days at 10.27 % (about
        // 8.72), roughly 17.99 in all.
        for (var i = 0; i < abschnitte.Count; i++)
        {
            var start = abschnitte[i];
            // Each section ends the day before the next boundary, and the last one ends at bis.
            var ende = i + 1 < abschnitte.Count ? abschnitte[i + 1].AddDays(-1) : bis;
            // The count includes both ends, so von equal to bis counts as one day.
            var tage = ende.DayNumber - start.DayNumber + 1;
            // With no stored rate on or before start, BasiszinsAm gives 0, so only the surcharge
            // applies. The rate is never below zero.
            var satz = festerSatz ?? Math.Max(0m, BasiszinsAm(start, saetze) + Aufschlag(unternehmer));
            // Actual days over a 365-day year, also in leap years.
            var zinsen = betrag * satz / 100m * tage / 365m;
            ergebnis.Add(new Zinsabschnitt(start, ende, tage, satz, zinsen));
        }

        var gesamt = Belegrechner.Runden(ergebnis.Sum(a => a.Zinsen));
        // Each section is copied with its interest rounded. The rate and days stay unchanged.
        return new Zinsberechnung(gesamt, ergebnis.Select(a => a with { Zinsen = Belegrechner.Runden(a.Zinsen) }).ToList());
    }

    /// <summary>Der Basiszinssatz, der am gegebenen Tag gilt.</summary>
    public static decimal BasiszinsAm(DateOnly tag, IReadOnlyList<Basiszins> saetze)
        => saetze.Where(s => s.GueltigAb <= tag).OrderByDescending(s => s.GueltigAb).FirstOrDefault()?.Prozent ?? 0m;

    /// <summary>Hinweis, wenn der Zeitraum jenseits des letzten hinterlegten Basiszinssatzes reicht.</summary>
    public static string? FehlenderBasiszins(DateOnly stichtag, IReadOnlyList<Basiszins> saetze)
    {
        // With no stored rates, the first expected date falls in year 1, so every realistic date
        // gets the hint.
        var letzter = saetze.Count == 0 ? DateOnly.MinValue : saetze.Max(s => s.GueltigAb);
        // Rates change on January 1 and July 1. A last rate from 2025-07-01 expects the next one
        // on 2026-01-01.
        var naechster = letzter.Month < 7 ? new DateOnly(letzter.Year, 7, 1) : new DateOnly(letzter.Year + 1, 1, 1);
        return stichtag < naechster ? null
            : $"Der Basiszinssatz ab {naechster:dd.MM.yyyy} ist nicht hinterlegt – bitte unter Einstellungen → Mahnwesen nachtragen (Deutsche Bundesbank).";
    }

    /// <summary>Nächste anwendbare Mahnstufe zum Stichtag – oder null, wenn keine mehr fällig ist.</summary>
    public static Mahnstufe? NaechsteStufe(
        int? aktuelleStufe, DateOnly faelligkeit, DateOnly? letzteMahnung,
        DateOnly stichtag, IReadOnlyList<Mahnstufe> stufen, int mindestabstandTage = 7)
    {
        // Without a current level, -1 lets level 0 come first. Gaps in numbering skip to the next
        // higher number.
        var naechste = stufen.OrderBy(s => s.Stufe).FirstOrDefault(s => s.Stufe > (aktuelleStufe ?? -1));
        if (naechste is null) return null;
        // Only this next level is checked. With a due date of March 1, level 1 (21 days) first
        // applies on March 22.
        if (stichtag.DayNumber - faelligkeit.DayNumber < naechste.TageNachFaelligkeit) return null;
        // A reminder is also withheld until the minimum gap since the last one has passed, 7 days
        // by default.
        if (letzteMahnung is { } letzt && stichtag.DayNumber - letzt.DayNumber < mindestabstandTage) return null;
        return naechste;
    }

    /// <summary>Standard-Mahntexte nach den üblichen Verzugsmahnungen.</summary>
    public static Mahnstufe? Standard(int stufe) => StandardStufen.FirstOrDefault(s => s.Stufe == stufe);

    /// <summary>Betreff-Vorgabe mit Platzhaltern {Stufe} und {Rechnung}.</summary>
    public static string Betreff(Mahnstufe stufe, string rechnung)
        => (string.IsNullOrWhiteSpace(stufe.Betreff) ? "{Stufe} zu {Rechnung}" : stufe.Betreff)
            .Replace("{Stufe}", stufe.Bezeichnung)
            .Replace("{Rechnung}", rechnung);

    /// <summary>
    /// The closing text for all four standard levels.
    /// </summary>
    public const string StandardSchluss = "Sollten Sie die Zahlung inzwischen geleistet haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.";

    /// <summary>
    /// Halbjährliche Basiszinssätze nach § 247 BGB · Quelle: Deutsche Bundesbank.
    /// Nachpflegen, sobald eine neue Erhebung (Januar/Juli) bekanntgegeben wird.
    /// </summary>
    public static IReadOnlyList<Basiszins> StandardBasiszinsen { get; } =
    [
        new(new DateOnly(2016, 7, 1), -0.88m),
        new(new DateOnly(2023, 1, 1), 1.62m),
        new(new DateOnly(2023, 7, 1), 3.12m),
        new(new DateOnly(2024, 1, 1), 3.62m),
        new(new DateOnly(2024, 7, 1), 3.37m),
        new(new DateOnly(2025, 1, 1), 2.27m),
        new(new DateOnly(2025, 7, 1), 1.27m),
    ];

    /// <summary>Mahnstufen mit Standardtexten.</summary>
    public static IReadOnlyList<Mahnstufe> StandardStufen { get; } =
    [
        new(0, "Zahlungserinnerung", 7, 0m, "sicherlich haben Sie in der Hektik des Alltags übersehen, dass die unten aufgeführte(n) Rechnung(en) noch offen ist bzw. sind. Wir bitten Sie, den offenen Betrag zu begleichen.")
        { Zinsen = false, Pauschale = 0m, Schlusstext = StandardSchluss },
        new(1, "1. Mahnung", 21, 5m, "leider konnten wir zu der/den unten aufgeführten Rechnung(en) trotz Zahlungserinnerung noch keinen Zahlungseingang feststellen. Bitte überweisen Sie den offenen Betrag umgehend.") { Schlusstext = StandardSchluss },
        new(2, "2. Mahnung", 35, 10m, "trotz unserer bisherigen Erinnerungen ist der unten aufgeführte Betrag weiterhin offen. Wir fordern Sie auf, die Gesamtforderung innerhalb der genannten Frist zu zahlen.") { Schlusstext = StandardSchluss },
        new(3, "Letzte Mahnung", 49, 15m, "dies ist unsere letzte Mahnung. Sollte der Gesamtbetrag nicht fristgerecht bei uns eingehen, werden wir die Forderung ohne weitere Ankündigung einem Inkassounternehmen bzw. dem gerichtlichen Mahnverfahren übergeben.") { Schlusstext = StandardSchluss },
    ];
}
