#pragma warning disable CS9113 // Parameter is unread.
namespace ERechnung.Anwendung;

using ERechnung.Core.Model;

/// <summary>
/// Ergebnis der Abfrage beim Dienst.
/// </summary>
/// <param name="Belege">Die gelieferten Belege.</param>
/// <param name="Meldungen">Hinweise, die der Dienst mitgegeben hat.</param>
public sealed record Aboergebnis(IReadOnlyList<Beleg> Belege, IReadOnlyList<string> Meldungen);
