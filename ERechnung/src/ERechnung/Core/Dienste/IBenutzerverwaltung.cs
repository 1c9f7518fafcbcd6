using ERechnung.Core.Model;

namespace ERechnung.Core.Dienste;

/// <summary>Benutzeranmeldung für den Datenbank-Modus.</summary>
public interface IBenutzerverwaltung
{
    /// <summary>Prüft Anmeldename/Passwort; <c>null</c> bei falschen Zugangsdaten oder deaktiviertem Konto.</summary>
    Task<Benutzer?> AnmeldenAsync(string anmeldename, string passwort, CancellationToken ct = default);
    Task<Benutzer> AnlegenAsync(string anmeldename, string anzeigename, string passwort, Benutzerrolle rolle, CancellationToken ct = default);
    Task<IReadOnlyList<Benutzer>> AlleAsync(CancellationToken ct = default);
}
