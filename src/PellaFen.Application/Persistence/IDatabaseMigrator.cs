/*
 * Declares schema migration and a query for the current schema version as an integer.
 */
namespace PellaFen.Application.Persistence;

public interface IDatabaseMigrator
{
    Task MigrateAsync(CancellationToken cancellationToken);

    Task<int> GetCurrentVersionAsync(CancellationToken cancellationToken);
}
