namespace ERechnung.Core.Model;

/// <summary>Übergabeziel der FiBU-Schnittstelle.</summary>
public enum Exportziel
{
    /// <summary>EXTF-Buchungsstapel zum manuellen Import.</summary>
    DatevExtf = 1,
    DatevXmlOnline = 2,
    Simba = 3,
    Csv = 4,
}

/// <summary>DATEV-Standard-Kontenrahmen.</summary>
public enum Kontenrahmen { SKR03 = 3, SKR04 = 4 }
