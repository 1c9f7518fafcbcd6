/*
 * Wraps one licence message as an input error, so EingabeFehlerException handlers catch it.
 */
namespace ERechnung.Anwendung;

/// <summary>
/// Eine Lizenzregel ist verletzt.
/// </summary>
public class LizenzFehlerException : EingabeFehlerException
{
    public LizenzFehlerException(string meldung) : base(new[] { meldung }) { }
}
