/*
 * Builds document numbers from a pattern and checks patterns before they are used. Formatiere
 * first fills in the date placeholders through DatumEinsetzen, then replaces each counter
 * placeholder with the running number, padded to as many digits as it has '#'. MitPlatzhalter does
 * the same but shows "…" for the counter. Zeitraum turns the reset mode and a date into the key a
 * counter belongs to, and ZeitraumText shows that key. The one-argument PruefeMuster checks shape,
 * length and DATEV characters, and the two-argument form adds checks for the reset mode.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ERechnung.Core.Model;

namespace ERechnung.Core.Nummern;

/// <summary>Aufbau von Rechnungsnummern mit Stammdaten-Platzhaltern.</summary>
public static partial class Nummernformat
{
    /// <summary>Höchstlänge laut DATEV-Vorgabe.</summary>
    public const int MaxLaenge = 36;

    /// <summary>
    /// Accepts 1 to 36 characters, taken only from letters, digits and $ % &amp; * + - /, which is
    /// the same limit as MaxLaenge.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9$%&*+\-/]{1,36}$")]
    private static partial Regex DatevInvoiceId();

    /// <summary>
    /// Matches one or more '#' between an opening brace or parenthesis and a closing brace or
    /// parenthesis. The two brackets need not match, so "(##}" is also a counter.
    /// </summary>
    [GeneratedRegex(@"[\{\(](#+)[\}\)]")]
    private static partial Regex Zaehler();

    /// <summary>
    /// Group 1 holds JJJJ, JJ or MM, and either kind of bracket is accepted, as with the counter.
    /// </summary>
    [GeneratedRegex(@"[\{\(](JJJJ|JJ|MM)[\}\)]")]
    private static partial Regex Datumsteil();

    /// <summary>
    /// Example: pattern "RE-(JJJJ)-(MM)-(#####)", date 3 Feb 2026 and number 42 gives
    /// "RE-2026-02-(#####)" here, and Formatiere then makes "RE-2026-02-00042". JJ gives "26", and
    /// the last arm can only be MM. A number longer than the padding keeps all its digits, e.g.
    /// 123456 in "(#####)" becomes "123456".
    /// </summary>
    private static string DatumEinsetzen(string muster, DateOnly datum)
        => Datumsteil().Replace(muster, m => m.Groups[1].Value switch
        {
            "JJJJ" => datum.Year.ToString("0000", CultureInfo.InvariantCulture),
            "JJ" => (datum.Year % 100).ToString("00", CultureInfo.InvariantCulture),
            _ => datum.Month.ToString("00", CultureInfo.InvariantCulture),
        });

    /// <remarks><c>{…}</c> (ältere Schreibweise) und <c>(…)</c>.</remarks>
    public static string Formatiere(string muster, long laufendeNummer, DateOnly datum)
        => Zaehler().Replace(DatumEinsetzen(muster, datum),
            m => laufendeNummer.ToString(new string('0', m.Groups[1].Value.Length), CultureInfo.InvariantCulture));

    /// <summary>Schreibt Platzhalter in <c>{…}</c> in die runde Schreibweise <c>(…)</c> um.</summary>
    public static string NeueSchreibweise(string muster)
        => Zaehler().Replace(Datumsteil().Replace(muster, m => $"({m.Groups[1].Value})"), m => $"({m.Groups[1].Value})");

    /// <summary>Erlaubter Zeichensatz laut DATEV (Leerzeichen, Unterstriche und Punkte sind nicht erlaubt).</summary>
    public static bool IstDatevKonform(string nummer) => DatevInvoiceId().IsMatch(nummer);

    /// <summary>Das Muster mit eingesetztem Datum, jeder Zähler als „…“.</summary>
    public static string MitPlatzhalter(string muster, DateOnly datum)
        => Zaehler().Replace(DatumEinsetzen(muster, datum), "…");
    /// <summary>Welcher Zeitraum gerade zählt: Jahr, Jahr und Monat oder 0.</summary>
    public static int Zeitraum(Nummernruecksetzung r, DateOnly datum) => r switch
    {
        Nummernruecksetzung.Jaehrlich => datum.Year,
        Nummernruecksetzung.Monatlich => datum.Year * 100 + datum.Month,
        _ => 0,
    };

    /// <summary>Anzeige des Zeitraums: <c>2026</c>, <c>02/2026</c> oder „durchgehend“ für 0.</summary>
    public static string ZeitraumText(int zeitraum)
        => zeitraum switch
        {
            0 => "durchgehend",
            <= 9999 => zeitraum.ToString(CultureInfo.InvariantCulture),
            _ => $"{zeitraum % 100:00}/{zeitraum / 100}",
        };

    /// <summary>
    /// Unlike the regexes, this only finds matching pairs, "(JJ)" or "{JJ}", so a mixed "(JJ}"
    /// counts as absent.
    /// </summary>
    private static bool Enthaelt(string muster, string teil) => muster.Contains($"({teil})") || muster.Contains($"{{{teil}}}");

    /// <summary>Gemeinsame Prüfung – Muster und Rücksetzung gemeinsam.</summary>
    public static IReadOnlyList<string> PruefeMuster(string muster, Nummernruecksetzung ruecksetzung)
    {
        // Starts from the one-argument checks, so an empty pattern returns only the empty-pattern
        // hint.
        var hinweise = PruefeMuster(muster).ToList();
        if (string.IsNullOrWhiteSpace(muster)) return hinweise;
        // "(JJ)" counts as a year just as "(JJJJ)" does.
        var jahr = Enthaelt(muster, "JJJJ") || Enthaelt(muster, "JJ");
        if (ruecksetzung == Nummernruecksetzung.Jaehrlich && !jahr)
            hinweise.Add("Bei jährlichem Neubeginn muss das Jahr (JJJJ) oder (JJ) in der Nummer stehen, sonst entstehen doppelte Nummern.");
        // Monthly counters are keyed Year*100+Month, e.g. 202602, which ZeitraumText shows as
        // "02/2026". So both year and month must be in the number; "(MM)" alone still gets the
        // hint.
        if (ruecksetzung == Nummernruecksetzung.Monatlich && (!jahr || !Enthaelt(muster, "MM")))
            hinweise.Add("Bei monatlichem Neubeginn müssen Jahr und Monat (JJJJ)(MM) in der Nummer stehen, sonst entstehen doppelte Nummern.");
        return hinweise;
    }

    /// <summary>Prüfung eingetippter Nummernkreis-Muster: verständliche Hinweise.</summary>
    public static IReadOnlyList<string> PruefeMuster(string muster)
    {
        var hinweise = new List<string>();
        if (string.IsNullOrWhiteSpace(muster)) { hinweise.Add("Das Muster darf nicht leer sein."); return hinweise; }
        // The pattern needs at least one '#' in brackets.
        if (!Zaehler().IsMatch(muster)) hinweise.Add("Das Muster braucht eine laufende Nummer, z. B. (####).");
        // Length and characters are judged on a filled-in sample rather than on the placeholders,
        // e.g. "RE-(JJJJ)-(#####)" becomes "RE-2099-00001", which is 13 characters.
        var formatiert = Formatiere(muster, 1, new DateOnly(2099, 12, 31));
        // A result over 36 characters also fails IstDatevKonform, whose regex allows at most 36,
        // so such a pattern gets two hints.
        if (formatiert.Length > MaxLaenge) hinweise.Add($"Die Nummer wird länger als {MaxLaenge} Zeichen (DATEV-Vorgabe).");
        // Any bracket text that is not a recognised placeholder stays in the sample, e.g. "(JJJ)",
        // so its brackets break the allowed character set and trigger this hint.
        if (!IstDatevKonform(formatiert))
            hinweise.Add("Erlaubt sind nur Buchstaben, Ziffern und - / + & % $ * (keine Leerzeichen, Unterstriche oder Punkte) sowie die Platzhalter (JJJJ), (JJ), (MM) und (####) – sonst lehnt DATEV den Export ab.");
        return hinweise;
    }
}
