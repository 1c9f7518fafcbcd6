using ERechnung.Core.Model;

namespace ERechnung.Core.Dienste;

/// <summary>Lückenlose Nummernvergabe je Belegart und Geschäftsjahr.</summary>
public interface INummernvergabe
{
    Task<string> NaechsteNummerAsync(Belegart art, DateOnly belegdatum, bool muster = false, CancellationToken ct = default);
}
