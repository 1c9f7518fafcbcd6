/*
 * Exception that carries the list of errors aborting an export, with its message listing each
 * error on its own line.
 */
namespace ERechnung.Export.Datev;

/// <summary>Fehler, die den Export abbrechen.</summary>
public sealed class DatevExportException : Exception
{
    /// <summary>
    /// Holds the same list instance that was passed to the constructor.
    /// </summary>
    public IReadOnlyList<string> Fehler { get; }

    public DatevExportException(IReadOnlyList<string> fehler)
        : base(string.Join(Environment.NewLine, fehler)) => Fehler = fehler;
}
