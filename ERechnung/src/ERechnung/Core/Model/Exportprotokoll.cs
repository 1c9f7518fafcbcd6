namespace ERechnung.Core.Model;

public class Exportprotokoll : Entitaet
{
    public Exportziel Ziel { get; set; }
    public string Benutzer { get; set; } = "";
    public DateTime Zeitpunkt { get; set; }
    public DateOnly ZeitraumVon { get; set; }
    public DateOnly ZeitraumBis { get; set; }
    public string Dateiname { get; set; } = "";
    public string? Pruefsumme { get; set; }
    public int AnzahlBelege { get; set; }
    public decimal SummeBrutto { get; set; }

    /// <summary>Eindeutige Guid des Exports.</summary>
    public Guid ExportGuid { get; set; } = Guid.NewGuid();

    public List<ExportBeleg> Belege { get; set; } = new();
}

/// <summary>Welche Belege in einem Export enthalten waren.</summary>
public class ExportBeleg
{
    public int ExportprotokollId { get; set; }
    public int BelegId { get; set; }
}

public class Nummernkreis : Entitaet
{
    public Belegart Belegart { get; set; }

    /// <summary>Format mit Platzhaltern, z. B. RE-(JJJJ)-(MM)-(#####).</summary>
    public string Muster { get; set; } = "";

    public long NaechsteNummer { get; set; } = 1;

    /// <summary>Neustart des Zählers je Zeitraum – steht die Zeit nicht in der Nummer, entstehen doppelte.</summary>
    public Nummernruecksetzung Ruecksetzung { get; set; } = Nummernruecksetzung.Jaehrlich;
}

/// <summary>Laufender Zähler je Nummernkreis und Zeitraum.</summary>
public class Nummernzaehler : Entitaet
{
    public int NummernkreisId { get; set; }

    /// <summary>Jahr (4-stellig) oder Jahr und Monat (6-stellig) je nach Rücksetzung.</summary>
    public int Zeitraum { get; set; }
    public long NaechsteNummer { get; set; } = 1;
}

/// <summary>Anwendungseinstellungen als Schlüssel-Wert-Paare.</summary>
public class Einstellung
{
    public string Schluessel { get; set; } = "";
    public string? Wert { get; set; }
}
