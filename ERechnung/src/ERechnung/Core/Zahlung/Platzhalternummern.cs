namespace ERechnung.Core.Zahlung;

/// <summary>
/// Platzhalter anstelle einer noch nicht vergebenen Belegnummer.
/// </summary>
public static class Platzhalternummern
{
    public const string Entwurf = "ENTWURF";
    public const string Pruefung = "PRUEFUNG";
}
