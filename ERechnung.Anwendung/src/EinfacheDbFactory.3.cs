using Microsoft.EntityFrameworkCore;
using ERechnung.Data;

namespace ERechnung.Anwendung;

/// <summary>
/// Einfache IDbContextFactory-Implementierung, die lediglich auf Basis
/// der übergebenen Optionen einen neuen DbContext erstellt.
/// </summary>
public sealed class EinfacheDbFactory : IDbContextFactory<ERechnungDbContext>
{
    private readonly DbContextOptions<ERechnungDbContext> _optionen;

    public EinfacheDbFactory(DbContextOptions<ERechnungDbContext> optionen)
    {
        _optionen = optionen;
    }

    public ERechnungDbContext CreateDbContext()
    {
        return new ERechnungDbContext(_optionen);
    }
}
