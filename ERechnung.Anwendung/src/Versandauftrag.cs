#pragma warning disable CS9113 // Parameter is unread.
namespace ERechnung.Anwendung;

/// <summary>
/// Ein einzelner Versandauftrag.
///
/// Fasst Empfänger, Betreff und Text sowie die gewählten Anhänge zusammen.
/// </summary>
/// <param name="An">Empfänger der Nachricht.</param>
/// <param name="Cc">Kopie. Darf leer sein.</param>
/// <param name="Bcc">Blindkopie. Darf leer sein.</param>
/// <param name="Betreff">Betreffzeile.</param>
/// <param name="Text">Nachrichtentext.</param>
/// <param name="MitXml">Gibt an, ob die strukturierte Datei beiliegt.</param>
/// <param name="Zusatzanhaenge">Weitere Anhänge, zum Beispiel der Bericht.</param>
/// <param name="MitOriginalrechnungen">Hängt die von der Schnittstelle gelieferten Rechnungen an.</param>
public sealed record Versandauftrag(
    string An,
    string Cc,
    string Bcc,
    string Betreff,
    string Text,
    bool MitXml,
    IReadOnlyList<ERechnung.Mail.Anhang> Zusatzanhaenge,
    bool MitOriginalrechnungen = false);
