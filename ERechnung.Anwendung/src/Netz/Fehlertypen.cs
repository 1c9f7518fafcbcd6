/*
 * Holds string constants that name error categories: input, permission, check, session and
 * general.
 */
namespace ERechnung.Anwendung.Netz;

public static class Fehlertypen
{
    public const string Eingabe = "Eingabe";
    public const string Berechtigung = "Berechtigung";
    public const string Pruefung = "Pruefung";
    public const string Sitzung = "Sitzung";
    public const string Allgemein = "Allgemein";
}
