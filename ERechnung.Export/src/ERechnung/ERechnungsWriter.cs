using ERechnung.Export.Pdf;

namespace ERechnung.Export.ERechnung;

/// <summary>Format der erzeugten E-Rechnung.</summary>
public enum ERechnungsformat
{
    /// <summary>
    /// Being zero, this is the format an unset or default value yields.
    /// </summary>
    ZugferdEn16931 = 0,
    ZugferdExtended = 1,
    XRechnungCii = 2,
}

/// <summary>Optionale externe Prüfung einer erzeugten Datei.</summary>
public interface IExternerValidator
{
    /// <summary>
    /// Checks a file already on disk, so it runs only after the file is written.
    /// </summary>
    Task<Validierungsergebnis> PruefeAsync(string dateipfad, CancellationToken ct = default);
}
