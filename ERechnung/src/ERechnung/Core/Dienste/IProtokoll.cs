using ERechnung.Core.Model;

namespace ERechnung.Core.Dienste;

/// <summary>§146 AO-Grundsatz: Jede Änderung wird mit Änderungsdatum protokolliert.</summary>
public interface IProtokoll
{
    Task SchreibeAsync(string entitaet, int? entitaetId, Protokollaktion aktion, string? details = null, CancellationToken ct = default);
}
