#pragma warning disable CS9113 // Parameter is unread.
namespace ERechnung.Anwendung;

using ERechnung.Core.Model;

/// <summary>
/// Was ein Versand hervorgebracht hat.
/// </summary>
/// <param name="Protokoll">Das Protokoll für die Historie.</param>
/// <param name="Hinweise">Meldungen zu einzelnen Rechnungen.</param>
public sealed record Versandergebnis(Versandprotokoll Protokoll, IReadOnlyList<string> Hinweise);
