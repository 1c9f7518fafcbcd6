/*
 * Defines the error raised when a file is not a readable e-invoice format, and the record that
 * pairs a parsed invoice with its source name, optional path and the raw XML as both bytes and
 * text.
 */
namespace Pelvonor.ERechnung;

/// <summary>
/// Ausnahme, wenn die angegebene Datei kein (lesbares) E-Rechnungs-Format ist.
/// </summary>
public sealed class InvoiceFormatException : Exception
{
    public InvoiceFormatException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Eine gefundene Rechnungs-Quelle mit dem daraus gelesenen Modell. <see cref="EmbeddedXmlName"/> ist nur bei XML aus PDFs gesetzt.</summary>
public sealed class LoadedInvoice
{
    public required Invoice Invoice { get; init; }
    /// <summary>Anzeige-Name der Quelle.</summary>
    public required string SourceName { get; init; }
    public string? SourcePath { get; init; }
    public required byte[] XmlBytes { get; init; }
    /// <summary>Ursprünglicher Dateiname der XML; gesetzt bei XML aus PDFs, sonst <c>null</c>.</summary>
    public string? EmbeddedXmlName { get; init; }
    public required string XmlText { get; init; }
    /// <summary>
    /// Any non-null EmbeddedXmlName, even an empty one, marks the source as a PDF; the suggested
    /// file name then falls back to "factur-x.xml" for a blank name, and otherwise uses only the
    /// file-name part of SourceName.
    /// </summary>
    public bool FromPdf => EmbeddedXmlName is not null;
    /// <summary>Empfohlener Name beim Speichern: bei PDFs der dort verwendete Name (ersatzweise "factur-x.xml"), sonst der Dateiname der Quelle.</summary>
    public string SuggestedXmlFileName => FromPdf ? (string.IsNullOrWhiteSpace(EmbeddedXmlName) ? "factur-x.xml" : EmbeddedXmlName!) : Path.GetFileName(SourceName);
}
