using System.Globalization;
using ERechnung.Core.Model;

namespace ERechnung.Core.Belege;

/// <summary>
/// Anzeige des Leistungszeitraums auf dem Beleg (§14 Abs. 4 Nr. 6 UStG).
///
/// Ein Leistungszeitraum wird gemeinsam mit der Art gehalten, damit sich der Text
/// immer aus bekannten Werten ergibt.
/// </summary>
public static class Leistungszeitraum
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Monatsname, wie er auf dem Beleg erscheint.</summary>
    public static string Monatsname(int monat) => De.DateTimeFormat.GetMonthName(monat);

    /// <summary>Der Monatszeitraum von Monat/Jahr bis Monat/Jahr, als DateOnly-Bereich.</summary>
    public static (DateOnly Von, DateOnly Bis) Monate(int jahrVon, int monatVon, int jahrBis, int monatBis)
    {
        var von = new DateOnly(jahrVon, monatVon, 1);
        var bis = new DateOnly(jahrBis, monatBis, 1).AddMonths(1).AddDays(-1);
        return bis < von ? throw new ArgumentException("Der letzte Monat liegt vor dem ersten.") : (von, bis);
    }

    /// <summary>Anzahl der Kalenderwochen eines Jahres (52 oder 53).</summary>
    public static int WochenImJahr(int jahr) => ISOWeek.GetWeeksInYear(jahr);

    /// <summary>
    /// Der Wochenzeitraum als DateOnly-Bereich. Jede Woche beginnt am Montag und endet
    /// am Sonntag; der Zeitraum reicht also bis zum Sonntag der letzten Woche.
    /// </summary>
    public static (DateOnly Von, DateOnly Bis) Kalenderwochen(int jahrVon, int kwVon, int jahrBis, int kwBis)
    {
        if (kwVon < 1 || kwVon > WochenImJahr(jahrVon))
            throw new ArgumentException($"Das Jahr {jahrVon} hat nur {WochenImJahr(jahrVon)} Kalenderwochen.");
        if (kwBis < 1 || kwBis > WochenImJahr(jahrBis))
            throw new ArgumentException($"Das Jahr {jahrBis} hat nur {WochenImJahr(jahrBis)} Kalenderwochen.");

        var von = DateOnly.FromDateTime(ISOWeek.ToDateTime(jahrVon, kwVon, DayOfWeek.Monday));
        var bis = DateOnly.FromDateTime(ISOWeek.ToDateTime(jahrBis, kwBis, DayOfWeek.Sunday));
        return bis < von ? throw new ArgumentException("Die letzte Kalenderwoche liegt vor der ersten.") : (von, bis);
    }

    /// <summary>Die ISO-Kalenderwoche (Jahr, Woche) eines Tages.</summary>
    public static (int Jahr, int Woche) Woche(DateOnly d)
    {
        var t = d.ToDateTime(TimeOnly.MinValue);
        return (ISOWeek.GetYear(t), ISOWeek.GetWeekOfYear(t));
    }

    /// <summary>
    /// Der Text für Rechnung und Textbaustein, gebildet aus Art, Beginn und Ende.
    /// </summary>
    public static string? Text(Beleg b) => Text(b.Leistungsangabe, b.LeistungsdatumVon, b.LeistungsdatumBis);

    public static string? Text(Leistungsangabe art, DateOnly? von, DateOnly? bis)
    {
        if (von is null && bis is null) return null;

        var a = von ?? bis!.Value;
        var b = bis ?? a;

        switch (art)
        {
            case Leistungsangabe.Monat:
                if (a.Year == b.Year && a.Month == b.Month) return $"{Monatsname(a.Month)} {a.Year}";
                return a.Year == b.Year
                    ? $"{Monatsname(a.Month)} – {Monatsname(b.Month)} {b.Year}"
                    : $"{Monatsname(a.Month)} {a.Year} – {Monatsname(b.Month)} {b.Year}";

            case Leistungsangabe.Kalenderwoche:
                var (jahrVon, kwVon) = Woche(a);
                var (jahrBis, kwBis) = Woche(b);
                if (jahrVon == jahrBis && kwVon == kwBis) return $"KW {kwVon}/{jahrVon}";

                // Jahresübergreifend trägt jede Woche ihr eigenes Jahr.
                return jahrVon == jahrBis ? $"KW {kwVon} – {kwBis}/{jahrVon}" : $"KW {kwVon}/{jahrVon} – KW {kwBis}/{jahrBis}";

            default:
                return a == b ? a.ToString("dd.MM.yyyy", De) : a.ToString("dd.MM.yyyy", De) + " – " + b.ToString("dd.MM.yyyy", De);
        }
    }

    /// <summary>
    /// Die Bezeichnung in der Rechnung — bewusst nicht immer "Leistungszeitraum".
    /// Ein einzelner Tag ist der Zeitpunkt der Leistung (§14 Abs. 4 Nr. 6 UStG).
    /// </summary>
    public static string Bezeichnung(Beleg b)
    {
        if (b.Leistungsangabe is Leistungsangabe.Monat or Leistungsangabe.Kalenderwoche)
            return "Leistungszeitraum";

        return b.LeistungsdatumVon is { } von && b.LeistungsdatumBis is { } bis && von != bis
            ? "Leistungszeitraum"
            : "Leistungsdatum";
    }

    /// <summary>
    /// Der folgende Zeitraum gleicher Länge, wenn ein Folgebeleg aus einem früheren entsteht.
    /// </summary>
    public static (Leistungsangabe Art, DateOnly Von, DateOnly Bis)? Folgezeitraum(Beleg letzter)
    {
        if (letzter.LeistungsdatumVon is not { } von || letzter.LeistungsdatumBis is not { } bis)
            return null;

        switch (letzter.Leistungsangabe)
        {
            case Leistungsangabe.Monat:
                var monate = (bis.Year - von.Year) * 12 + bis.Month - von.Month + 1;
                var vonMonat = new DateOnly(bis.Year, bis.Month, 1).AddMonths(1);
                return (Leistungsangabe.Monat, vonMonat, vonMonat.AddMonths(monate).AddDays(-1));

            case Leistungsangabe.Kalenderwoche:
                var wochen = Math.Max(1, (bis.DayNumber - von.DayNumber + 1) / 7);
                var vonWoche = bis.AddDays(1);
                return (Leistungsangabe.Kalenderwoche, vonWoche, vonWoche.AddDays(7 * wochen - 1));

            default:
                return null;
        }
    }
}
