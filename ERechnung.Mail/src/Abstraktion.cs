namespace ERechnung.Mail;

/// <summary>
/// Eine fertig aufbereitete E-Mail mit reinen Mailadressen als Empfängern.
/// </summary>
public sealed record Nachricht(IReadOnlyList<string> An, IReadOnlyList<string> Cc, IReadOnlyList<string> Bcc,
    string Betreff, string Text, IReadOnlyList<Anhang> Anhaenge);

/// <summary>Fehler beim E-Mail-Versand. Die Meldung ist nutzerlesbar.</summary>
public class VersandFehlerException : Exception
{
    public VersandFehlerException(string meldung, Exception? inner = null) : base(meldung, inner) { }
}
