namespace ERechnung.Core.Sicherheit;

/// <summary>Geschützte Handlung des Herstellers an diesem Programm.</summary>
public enum Herstelleraktion : byte
{
    AdminPasswortZuruecksetzen = 1,
    Werkseinstellungen = 2,
    TestphaseZuruecksetzen = 3,
}
