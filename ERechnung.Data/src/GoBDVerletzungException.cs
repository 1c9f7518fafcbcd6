/*
 * Derives from InvalidOperationException, so handlers for that type also catch these violations.
 */
namespace ERechnung.Data;

/// <summary>
/// GoBD-Verletzung bei unzulässigen Modifikationen an festgeschriebenen Rechnungen
/// </summary>
public class GoBDVerletzungException : InvalidOperationException
{
    /// <summary>
    /// Passes the message unchanged to the base exception.
    /// </summary>
    public GoBDVerletzungException(string meldung) : base(meldung)
    {
    }
}
