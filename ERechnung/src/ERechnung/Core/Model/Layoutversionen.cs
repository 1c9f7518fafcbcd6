namespace ERechnung.Core.Model;

/// <summary>
/// Formularlayout (Mahn- oder Belegformular) — als JSON-Definition
/// konfigurierbar, mit Versionen (<see cref="Layoutversion"/>).
/// </summary>
public class Formularlayout : Entitaet
{
    /// <summary>Belegart für Belegformulare; null bei Mahnformularen.</summary>
    public Belegart? Belegart { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Mahnstufe bei Mahnformularen; null bei Belegformularen.</summary>
    public int? Mahnstufe { get; set; }
    public bool Standard { get; set; }
    public bool Aktiv { get; set; } = true;
    /// <summary>Aktuelle Definition als JSON.</summary>
    public string Definition { get; set; } = "";
    public int AktuelleVersion { get; set; }
    public bool NurMuster { get; set; }
}

/// <summary>Eine Version eines Formularlayouts.</summary>
public class Layoutversion : Entitaet
{
    public int FormularlayoutId { get; set; }
    public int Nummer { get; set; }
    /// <summary>Die Definition dieser Version.</summary>
    public string Definition { get; set; } = "";
    public DateTime ErstelltAm { get; set; }
    /// <summary>Wer die Version erstellt hat.</summary>
    public string ErstelltVon { get; set; } = "";
}
