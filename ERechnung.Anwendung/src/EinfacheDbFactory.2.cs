/*
 * Implements EF Core's IDbContextFactory by handing every new ERechnungDbContext the single
 * options object that was given to the constructor.
 */
using Microsoft.EntityFrameworkCore;

using ERechnung.Data;

namespace ERechnung.Anwendung;

/// <summary>
/// DbContext-Fabrik, die die fertigen Optionen hält.
/// </summary>
public sealed class EinfacheDbFactory : IDbContextFactory<ERechnungDbContext>
{
    private readonly DbContextOptions<ERechnungDbContext> _optionen;

    public EinfacheDbFactory(DbContextOptions<ERechnungDbContext> optionen) => _optionen = optionen;

    public ERechnungDbContext CreateDbContext() => new(_optionen);
}
