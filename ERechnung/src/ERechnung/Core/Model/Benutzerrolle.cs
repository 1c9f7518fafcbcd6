namespace ERechnung.Core.Model;

/// <summary>
/// Rolle eines Benutzers im Datenbank-Modus.
/// </summary>
public enum Benutzerrolle
{
    /// <summary>Nur Lesen.</summary>
    NurLesen = 0,
    /// <summary>Belege erfassen/festschreiben; Stammdaten nur lesen.</summary>
    Sachbearbeitung = 1,
    /// <summary>Darf Stammdaten anlegen und ändern.</summary>
    Buchhaltung = 2,
    /// <summary>Vollzugriff einschließlich Verwaltung/Benutzer/Einstellungen.</summary>
    Administrator = 3,
}
