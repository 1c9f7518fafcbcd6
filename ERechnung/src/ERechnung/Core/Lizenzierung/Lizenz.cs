using System.Text.Json.Serialization;

namespace ERechnung.Core.Lizenzierung;

/// <summary>
/// Inhalt eines Lizenzschlüssels: Nummer, Kunde, Ablauf, Arbeitsplätze, Zusatzmodule und – falls die Lizenz
/// an Firmen gebunden ist – die Firmennamen, für die sie gilt.
/// </summary>
public sealed record Lizenz(
    string Lizenznummer,
    string Kunde,
    DateOnly GueltigBis,
    int Arbeitsplaetze,
    [property: JsonConverter(typeof(ModullisteKonverter))] IReadOnlyList<string> Module,
    IReadOnlyList<string>? Firmen = null,
    string? Produkt = null)
{
    /// <summary>Produktkennung, wenn der Schlüssel keine trägt.</summary>
    private const string Standardprodukt = Core.Produkt.Kennung;

    /// <summary>Die bezahlten Zusatzmodule – ohne die älteren, die jetzt zur Basis gehören.</summary>
    public IEnumerable<string> Zusatzmodule => Module.Where(m => !Modulkatalog.JetztBasis.Contains(m));

    /// <summary>Die Module zum Lesen, etwa „Basis + Abo-Rechnungen“.</summary>
    public string Moduletext => string.Join(" + ", Zusatzmodule.Select(Modulkatalog.Name).Prepend("Basis"));

    /// <summary>Ob die Lizenz nur für bestimmte Firmen gilt.</summary>
    public bool IstFirmengebunden => Firmen is { Count: > 0 };

    /// <summary>Die Firmen, für die die Lizenz gilt.</summary>
    public string Firmentext => IstFirmengebunden ? string.Join(", ", Firmen!.Select(f => $"„{f}“")) : "alle Firmen";

    public string ProduktOderStandard => Produkt ?? Standardprodukt;

    /// <summary>Ob die Lizenz für die Firma gilt; Groß- und Kleinschreibung und Leerraum zählen nicht.</summary>
    public bool GiltFuer(string? firma)
        => !IstFirmengebunden || Firmen!.Any(f => Vergleichbar(f) == Vergleichbar(firma));

    /// <summary>Ob das Modul am Tag lizenziert ist.</summary>
    public bool HatModul(string modul, DateOnly heute) => heute <= GueltigBis && Module.Contains(modul);

    /// <summary>Ob der Schlüssel zum Produkt gehört.</summary>
    public bool GehoertZu(string produkt) => string.Equals(ProduktOderStandard, produkt, StringComparison.OrdinalIgnoreCase);

    private static string Vergleichbar(string? s)
        => string.Join(' ', (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
