using ERechnung.Core.Lizenzierung;

namespace ERechnung.Anwendung;

/// <summary>Die Einstellungsschlüssel der Lizenzverwaltung.</summary>
public static class LizenzSchluessel
{
    /// <summary>Der eingespielte Lizenzschlüssel.</summary>
    public const string Schluessel = "Lizenz.Schluessel";

    /// <summary>Anfang der laufenden Testphase.</summary>
    public const string Testbeginn = "Lizenz.Testbeginn";

    public const string ZuletztGesehen = "Lizenz.ZuletztGesehen";

    public const string ZuletztGesehenZeit = "Lizenz.ZuletztGesehenZeit";

    public const string OnlineAntwort = "Lizenz.Online.Antwort";
    /// <summary>Zeitstempel des letzten Online-Versuchs, ob erfolgreich oder nicht.</summary>
    public const string OnlineVersuch = "Lizenz.Online.Versuch";
    /// <summary>Klartext des letzten Abgleichergebnisses für die UI.</summary>
    public const string OnlineHinweis = "Lizenz.Online.Hinweis";
}

/// <summary>Die Einstellungsschlüssel des Mahnwesens.</summary>
public static class MahnSchluessel
{
    public const string Stufen = "Mahn.Stufen";
    public const string Basiszinsen = "Mahn.Basiszinsen";
    public const string Zahlungsfrist = "Mahn.Zahlungsfrist";
    public const string Zinsen = "Mahn.Zinsen";
    public const string Pauschale = "Mahn.Pauschale";
}
