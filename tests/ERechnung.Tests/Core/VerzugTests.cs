/*
 * Tests default interest and dunning levels. Verzug.Zinsen splits the period at every change of
 * the base rate and sums the unrounded interest of each section. NaechsteStufe finds the next
 * dunning level from the due date, the last reminder, the key date and the stage deadlines.
 */
using ERechnung.Core.Mahnwesen;

namespace ERechnung.Tests.Core;

public class VerzugTests
{
    private static DateOnly T(string iso) => DateOnly.Parse(iso, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void Zinsen_teilen_den_Zeitraum_am_Wechsel_des_Basiszinses()
    {
        // June and July 2025 fall under different base rates, so two sections result. 1000 × 11,27
        // % × 30/365 = 9,263 and 1000 × 10,27 % × 31/365 = 8,7225.
        var z = Verzug.Zinsen(1000m, T("2025-06-01"), T("2025-07-31"), unternehmer: true, Verzug.StandardBasiszinsen);

        Assert.Equal([(T("2025-06-01"), T("2025-06-30"), 30, 11.27m, 9.26m), (T("2025-07-01"), T("2025-07-31"), 31, 10.27m, 8.72m)],
            z.Abschnitte.Select(a => (a.Von, a.Bis, a.Tage, a.Zinssatz, a.Zinsen)));
        Assert.Equal(17.99m, z.Zinsen); // ungerundet summiert: 9,2630 + 8,7225
    }

    /// <summary>
    /// A fixed 9 % over all of 2025 gives 90,00. The consumer rate 7,27 % over 31 days gives 1000 ×
    /// 7,27 % × 31/365 = 6,1745, which rounds to 6,17. A zero amount, or an end date before the
    /// start, gives 0.
    /// </summary>
    [Theory]
    [InlineData(1000, "2025-01-01", "2025-12-31", false, 9.0, 90.00)]   // fester Satz, keine Abschnitte
    [InlineData(1000, "2025-01-01", "2025-01-31", false, null, 6.17)]   // Verbraucher: Basiszins 2,27 + 5
    [InlineData(0, "2025-01-01", "2025-12-31", true, null, 0)]
    [InlineData(1000, "2025-02-01", "2025-01-31", true, null, 0)]       // Ende vor Beginn
    public void Zinsen_nach_Satz_Personenkreis_und_Zeitraum(int betrag, string von, string bis, bool unternehmer, double? fest, double zinsen)
        => Assert.Equal((decimal)zinsen,
            Verzug.Zinsen(betrag, T(von), T(bis), unternehmer, Verzug.StandardBasiszinsen, (decimal?)fest).Zinsen);

    /// <summary>
    /// From due date 2026-01-01, day 6 is too early and day 7 yields stage 0. After stage 0 on
    /// 01-20, the 21-day deadline is met on 01-22, but only 2 days have passed since the last
    /// reminder. After stage 3 nothing follows.
    /// </summary>
    [Theory]
    [InlineData(null, null, "2026-01-07", null)]        // Erinnerung erst 7 Tage nach Fälligkeit
    [InlineData(null, null, "2026-01-08", 0)]
    [InlineData(0, "2026-01-20", "2026-01-22", null)]   // 21 Tage erreicht, aber Mindestabstand 7 Tage nicht
    [InlineData(3, "2026-02-19", "2026-06-01", null)]   // letzte Stufe erreicht
    public void NaechsteStufe_folgt_Fristen_und_Mindestabstand(int? aktuell, string? letzte, string stichtag, int? erwartet)
        => Assert.Equal(erwartet, Verzug.NaechsteStufe(aktuell, T("2026-01-01"), letzte is null ? null : T(letzte),
            T(stichtag), Verzug.StandardStufen)?.Stufe);
}
