using ERechnung.Core.Model;

namespace ERechnung.Core.Sicherheit;

/// <summary>Aktion, die ein Benutzer ausführen können will.</summary>
public enum Recht
{
    Lesen,
    /// <summary>Entwurf anlegen, bearbeiten, löschen.</summary>
    BelegeBearbeiten,
    Stammdaten,
    Buchhaltung,
    Verwaltung,
}
