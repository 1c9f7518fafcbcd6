namespace ERechnung.Core.Model;

public class Benutzer : Entitaet
{
    /// <summary>Anmeldename; erscheint im Protokoll.</summary>
    public string Anmeldename { get; set; } = "";
    public string Anzeigename { get; set; } = "";
    public string PasswortHash { get; set; } = "";
    public Benutzerrolle Rolle { get; set; } = Benutzerrolle.Sachbearbeitung;
    public bool Aktiv { get; set; } = true;
    public string? Email { get; set; }
    public DateTime? LetzteAnmeldung { get; set; }

    /// <summary>Muss beim nächsten Anmelden geändert werden – Startpasswort, zurückgesetztes Passwort.</summary>
    public bool PasswortAendern { get; set; }
}
