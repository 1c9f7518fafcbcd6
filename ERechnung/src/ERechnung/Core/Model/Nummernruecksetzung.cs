namespace ERechnung.Core.Model;

/// <summary>Wann der Nummernkreis auf Eins zurückgesetzt wird.</summary>
public enum Nummernruecksetzung
{
    Nie,
    Jaehrlich,
    Monatlich,
}
