namespace ERechnung.Core.Model;

/// <summary>
/// Steuerkategorie je MwSt-Satz (UNTDID 5305).
/// </summary>
public enum Steuerkategorie
{
    /// <summary>Standardsatz.</summary>
    S,
    /// <summary>Nullsatz.</summary>
    Z,
    /// <summary>Steuerbefreit.</summary>
    E,
    /// <summary>Umkehr der Steuerschuldnerschaft (Reverse charge, § 13b UStG).</summary>
    AE,
    /// <summary>Innergemeinschaftliche Lieferung.</summary>
    K,
    /// <summary>Ausfuhrlieferung.</summary>
    G,
    /// <summary>Nicht steuerbar.</summary>
    O,
    L,
    M,
}
