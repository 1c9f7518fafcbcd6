namespace ERechnung.Core.Lizenzierung;

/// <summary>
/// Zustand der Lizenz dieses Programms.
/// </summary>
public enum Lizenzzustand
{
    OhneLizenz,
    Testphase,
    /// <summary>Vollversion, aktiviert.</summary>
    Lizenziert,
    Abgelaufen,
    AndereFirma,
    OnlineGesperrt,
}
