namespace ERechnung.Anwendung;

/// <summary>Ob und wie der Absender eine Kopie jeder versendeten E-Mail erhält.</summary>
public enum Eigenkopieart
{
    Aus,
    Cc,
    Bcc,
}

/// <summary>
/// Die eigene Kopie der ausgehenden E-Mails.
/// </summary>
/// <param name="Art">Aus, als CC oder als BCC.</param>
/// <param name="Adresse">Die Adresse, an die die Kopie geht.</param>
public sealed record Eigenkopie(Eigenkopieart Art, string? Adresse)
{
    /// <summary>Eine Kopie geht nur mit gewählter Art und hinterlegter Adresse hinaus.</summary>
    public bool Aktiv => Art != Eigenkopieart.Aus && !string.IsNullOrWhiteSpace(Adresse);
}
