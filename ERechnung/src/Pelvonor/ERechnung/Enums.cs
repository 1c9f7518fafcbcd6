/*
 * Declares the shared enums; CheckLevel's ascending values rank severity, and Validator.Worst
 * depends on that when it takes Max.
 */
namespace Pelvonor.ERechnung;

public enum Align
{
    Left = 0,
    Right = 1,
    Center = 2,
}

public enum CheckLevel
{
    Ok = 0,
    Info = 1,
    Warnung = 2,
    Fehler = 3,
}

public enum Emph
{
    Normal = 0,
    Bold = 1,
    Muted = 2,
    Accent = 3,
}

public enum InvoiceSyntax
{
    Ubl = 0,
    Cii = 1,
}
