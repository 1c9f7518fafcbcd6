/*
 * Exposes the signed-in Benutzer's login name and role through IBenutzerKontext, reading both from
 * the wrapped object on every access.
 */
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>
/// Der angemeldete Benutzer, wie die Rechteprüfung ihn braucht – Anmeldename und Rolle.
/// </summary>
public sealed class BenutzerKontext(Benutzer benutzer) : IBenutzerKontext
{
    public string Anmeldename => benutzer.Anmeldename;
    public Benutzerrolle Rolle => benutzer.Rolle;
}
