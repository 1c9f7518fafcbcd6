using Microsoft.Data.Sqlite;

namespace ERechnung.Tests.Data;

/// <summary>Ein Temp-Ordner je Test mit dem Pfad einer Arbeitsbereichsdatei; wird danach gelöscht.</summary>
public abstract class Datenordner : IDisposable
{
    protected readonly string Ordner = Directory.CreateTempSubdirectory("erechnung-data-").FullName;

    protected string Pfad => Path.Combine(Ordner, "daten.avokontor");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Ordner, recursive: true);
    }
}
