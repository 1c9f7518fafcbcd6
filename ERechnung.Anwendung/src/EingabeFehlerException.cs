/*
 * Carries input error messages as a list, joined with spaces into the exception message; a single
 * message may be passed on its own.
 */
namespace ERechnung.Anwendung;

/// <summary>Die Eingabe ist ungültig – die Einzelmeldungen stehen in der Ausnahme.</summary>
public class EingabeFehlerException : InvalidOperationException
{
    public IReadOnlyList<string> Fehler { get; }
    public EingabeFehlerException(IEnumerable<string> fehler) : base(string.Join(" ", fehler)) => Fehler = fehler.ToList();
    public EingabeFehlerException(string fehler) : this([fehler]) { }
}
