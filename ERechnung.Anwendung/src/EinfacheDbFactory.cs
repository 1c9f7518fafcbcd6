/*
 * Implements EF Core's IDbContextFactory by building a new ERechnungDbContext from one stored
 * options object on every call.
 */
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung
{
    public sealed class EinfacheDbFactory : IDbContextFactory<ERechnungDbContext>
    {
        private readonly DbContextOptions<ERechnungDbContext> _optionen;

        public EinfacheDbFactory(DbContextOptions<ERechnungDbContext> optionen)
        {
            _optionen = optionen;
        }

        public ERechnungDbContext CreateDbContext()
        {
            // Each call yields a separate context that shares the same options, and the caller
            // must dispose it.
            return new ERechnungDbContext(_optionen);
        }
    }
}
