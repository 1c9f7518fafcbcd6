/*
 * Computes net annual licence prices from fixed constants. The first company's price depends on
 * the chosen modules, with a bundle price when both are chosen. Each further company costs a third
 * of that, rounded down, and each extra seat adds a flat amount; Brutto adds 19 % tax. Modules are
 * identified by the strings "mahnwesen-op" and "abo-rechnungen", and other ids add nothing.
 */
namespace ERechnung.Core.Lizenzierung;

/// <summary>Die Preisliste. Alle Preise sind netto; brutto wird mit 19&nbsp;% berechnet.</summary>
public static class Preisliste
{
    public const decimal Basis = 40m;
    public const decimal Mahnwesen = 16m;
    public const decimal Abo = 12m;
    /// <summary>Basis mit Mahnwesen und Abo-Rechnungen zusammen, zu einem Festpreis.</summary>
    public const decimal Komplett = 60m;
    public const decimal Arbeitsplatz = 12m;
    public const decimal Umsatzsteuersatz = 19m / 100m;

    /// <summary>Stand der Preisliste.</summary>
    public const string Stand = "06.12.2026";

    /// <summary>Der Preis eines Zusatzmoduls je vollständig freigeschaltete Firma.</summary>
    public static decimal? Modulpreis(string kennung) => kennung switch
    {
        "mahnwesen-op" => Mahnwesen,
        "abo-rechnungen" => Abo,
        _ => null
    };

    /// <summary>Der erste Firmenplatz: die Basis-Firma, deren Firmenplatz die Module tragen.</summary>
    public static decimal ErsteFirma(IEnumerable<string> module)
    {
        // Duplicate ids collapse, so naming a module twice charges it once.
        var m = module.ToHashSet();
        var mahnwesen = m.Contains("mahnwesen-op");
        var abo = m.Contains("abo-rechnungen");
        // Both modules together cost 60 instead of 40 + 16 + 12 = 68.
        if (mahnwesen && abo) return Komplett;
        return Basis + (mahnwesen ? Mahnwesen : 0m) + (abo ? Abo : 0m);
    }

    /// <summary>Jeder weitere Firmenplatz: ein Drittel von dem der ersten Firma.</summary>
    public static decimal WeitereFirma(IEnumerable<string> module) => Math.Floor(ErsteFirma(module) / 3);

    /// <summary>
    /// Der Jahrespreis: die erste Firma mit ihren Modulen, jede weitere Firma und jeder
    /// Arbeitsplatz über den ersten hinaus.
    /// </summary>
    public static decimal Jahrespreis(IEnumerable<string> module, int arbeitsplaetze, int firmen)
    {
        // The modules are materialised once because ErsteFirma reads them twice.
        var m = module.ToList();
        // Example: with mahnwesen-op, 3 seats and 2 companies, 56 + 1 × floor(56 / 3) = 18 + 2 ×
        // 12 gives 98; counts of 0 or below add nothing.
        return ErsteFirma(m) + Math.Max(0, firmen - 1) * WeitereFirma(m) + Math.Max(0, arbeitsplaetze - 1) * Arbeitsplatz;
    }

    /// <summary>Der Bruttobetrag mit 19&nbsp;% Umsatzsteuer.</summary>
    public static decimal Brutto(decimal netto) => Math.Round(netto * 1.19m, 2, MidpointRounding.AwayFromZero);
}
