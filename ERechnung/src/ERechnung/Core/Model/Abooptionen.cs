namespace ERechnung.Core.Model;

/// <summary>Abstand zwischen zwei Abrechnungen in Monaten.</summary>
public enum Abointervall
{
    Monatlich = 1,
    Vierteljaehrlich = 3,
    Halbjaehrlich = 6,
    Jaehrlich = 12,
}

/// <summary>
/// Wie der Auftrag endet.
/// </summary>
public enum Abolaufzeit
{
    /// <summary>Läuft, bis der Auftrag gesperrt wird.</summary>
    Unbefristet,
    /// <summary>Endet mit dem eingetragenen Ablaufdatum.</summary>
    BisDatum,
    /// <summary>Endet nach einer festgelegten Anzahl von Abrechnungen.</summary>
    AnzahlRechnungen,
}

/// <summary>
/// Was mit den erzeugten Entwürfen geschieht.
/// </summary>
public enum Abomodus
{
    /// <summary>Entwurf zur Freigabe.</summary>
    EntwurfZurFreigabe,
    /// <summary>Wird festgeschrieben und versendet.</summary>
    AutomatischVersenden,
}
