namespace ERechnung.Core.Model;

/// <summary>Basistyp aller persistierten Entitäten mit optimistischem Sperren.</summary>
public abstract class Entitaet
{
    public int Id { get; set; }

    /// <summary>Versionszähler für optimistisches Sperren.</summary>
    public long Version { get; set; }
}
