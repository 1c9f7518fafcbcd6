/*
 * Text block kinds use explicit values 1–4 and 9; no member is zero, so the default value matches
 * none.
 */
namespace ERechnung.Core.Model;

/// <summary>Verwendung eines Textbausteins.</summary>
public enum Textbausteinart
{
    Kopftext = 1,
    Fusstext = 2,
    Zahlungstext = 3,
    Pflichtangaben = 4,
    Frei = 9,
}
