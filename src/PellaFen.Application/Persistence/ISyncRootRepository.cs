/*
 * Declares persistence for sync roots: reads by Guid, by account and provider, or as the enabled
 * set, and writes by upsert.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Persistence;

public interface ISyncRootRepository
{
    Task<SyncRoot?> GetAsync(Guid id, CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncRoot>> ListEnabledAsync(CancellationToken cancellationToken);

    Task<SyncRoot?> GetByAccountProviderAsync(
        Guid accountId,
        string provider,
        CancellationToken cancellationToken);

    Task UpsertAsync(SyncRoot syncRoot, CancellationToken cancellationToken);
}
