/*
 * Exposes the login name and role of the user given to the constructor, reading both from that
 * object on each access.
 */
using ERechnung.Core.Dienste;
using ERechnung.Core.Model;

namespace ERechnung.Anwendung;

/// <summary>Der Benutzer hinter dem aktuellen Arbeitsgang.</summary>
public sealed class BenutzerKontext : IBenutzerKontext
{
    private Benutzer? _benutzer;

    public BenutzerKontext(Benutzer benutzer) { _benutzer = benutzer; }

    public string Anmeldename => _benutzer.Anmeldename;
    public Benutzerrolle Rolle => _benutzer.Rolle;
}
