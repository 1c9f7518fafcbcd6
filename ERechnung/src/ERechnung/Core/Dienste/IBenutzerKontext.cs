using ERechnung.Core.Model;

namespace ERechnung.Core.Dienste;

/// <summary>
/// Der an diesem Rechner angemeldete Benutzer (Datenbank-Modus).
/// </summary>
public interface IBenutzerKontext
{
    string Anmeldename { get; }
    Benutzerrolle Rolle { get; }
}
