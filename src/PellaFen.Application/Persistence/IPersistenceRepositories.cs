/*
 * Declares the storage contracts the application layer uses for sync items, sync jobs, conflicts
 * and restricted folders, each scoped by an account Guid and mostly also by a provider string.
 * Every member is asynchronous and takes a CancellationToken. Members with bodies are default
 * interface implementations that return a task already faulted with NotSupportedException, so an
 * implementer must write only the bodiless members and may override the rest. Times such as
 * utcNow, updatedUtc and resolvedUtc arrive as arguments, so these contracts leave reading the
 * clock to the caller.
 */
namespace PellaFen.Application.Persistence;

using PellaFen.Domain;

/// <summary>
/// Items can be found by their Guid id, by account plus provider plus remote id, or by account plus
/// relative path. An implementer must supply lookup by remote id, listing by account and provider,
/// upsert and delete by id.
/// </summary>
public interface ISyncItemRepository
{
    Task<SyncItem?> GetByRemoteIdAsync(Guid accountId, string provider, string remoteId, CancellationToken cancellationToken);
    /// <summary>
    /// The default body does not throw at the call site: NotSupportedException surfaces only when
    /// the returned task is awaited or observed, so a caller must await it to see the failure.
    /// </summary>
    Task<SyncItem?> GetAsync(Guid id, CancellationToken cancellationToken)
        => Task.FromException<SyncItem?>(new NotSupportedException());
    Task<SyncItem?> GetByRelativePathAsync(Guid accountId, string relativePath, CancellationToken cancellationToken)
        => Task.FromException<SyncItem?>(new NotSupportedException());
    Task<IReadOnlyList<SyncItem>> ListByAccountProviderAsync(Guid accountId, string provider, CancellationToken cancellationToken);
    Task UpsertAsync(SyncItem item, CancellationToken cancellationToken);
    Task DeleteAsync(Guid itemId, CancellationToken cancellationToken);
    Task DeleteSubtreeAsync(Guid accountId, string relativePath, CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException());
    Task MoveSubtreeAsync(Guid accountId, string currentRelativePath, string newRelativePath, DateTimeOffset updatedUtc, CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException());
}

public interface ISyncJobRepository
{
    Task EnqueueAsync(SyncJob job, CancellationToken cancellationToken);
    Task<bool> EnqueueIfNotActiveAsync(SyncJob job, CancellationToken cancellationToken)
        => Task.FromException<bool>(new NotSupportedException());
    Task<bool> EnqueueRemoteChangeIfNotActiveAsync(SyncJob job, CancellationToken cancellationToken)
        => Task.FromException<bool>(new NotSupportedException());
    Task<bool> HasActiveUploadAsync(Guid itemId, CancellationToken cancellationToken);
    Task<bool> HasActiveOperationAsync(Guid itemId, SyncJobOperation operation, CancellationToken cancellationToken)
        => Task.FromException<bool>(new NotSupportedException());
    /// <summary>
    /// The caller passes both the batch limit and the current time, so the same repository can be
    /// queried with a fixed time.
    /// </summary>
    Task<IReadOnlyList<SyncJob>> GetRecoverableAsync(int maximumCount, DateTimeOffset utcNow, CancellationToken cancellationToken);
    Task<bool> TryMarkRunningAsync(Guid jobId, DateTimeOffset utcNow, CancellationToken cancellationToken);
    Task<int> RecoverInterruptedAsync(DateTimeOffset utcNow, CancellationToken cancellationToken)
        => Task.FromException<int>(new NotSupportedException());
    Task MarkSucceededAsync(Guid jobId, DateTimeOffset utcNow, CancellationToken cancellationToken);
    /// <summary>
    /// The caller computes the new attemptCount and nextAttemptUtc itself; this contract carries
    /// the values but sets no retry policy of its own.
    /// </summary>
    Task ScheduleRetryAsync(Guid jobId, int attemptCount, DateTimeOffset nextAttemptUtc, string safeError, DateTimeOffset utcNow, CancellationToken cancellationToken);
    Task MarkFailedAsync(Guid jobId, string safeError, DateTimeOffset utcNow, CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException());
    Task MarkCancelledAsync(Guid jobId, string safeReason, DateTimeOffset utcNow, CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException());
    Task<int> CancelActiveForItemsAsync(
        IReadOnlyCollection<Guid> itemIds,
        IReadOnlyCollection<SyncJobOperation> operations,
        string safeReason,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
        => Task.FromException<int>(new NotSupportedException());
    Task<IReadOnlyList<SyncJob>> ListRecentAsync(Guid accountId, int maximumCount, CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<SyncJob>>(new NotSupportedException());
    Task<SyncJobStatistics> GetStatisticsAsync(Guid accountId, CancellationToken cancellationToken)
        => Task.FromException<SyncJobStatistics>(new NotSupportedException());
}

/// <summary>
/// Only AddAsync must be implemented; listing unresolved conflicts and resolving one fault with
/// NotSupportedException unless overridden.
/// </summary>
public interface ISyncConflictRepository
{
    Task AddAsync(SyncConflict conflict, CancellationToken cancellationToken);
    Task<IReadOnlyList<SyncConflict>> ListUnresolvedAsync(Guid accountId, CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<SyncConflict>>(new NotSupportedException());
    Task ResolveAsync(Guid conflictId, ConflictResolution resolution, DateTimeOffset resolvedUtc, CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException());
}

/// <summary>
/// GetByRemoteIdAsync, FindNearestForPathAsync and UpsertAsync must be implemented; ListAsync and
/// DeleteAsync are optional defaults that fault when awaited.
/// </summary>
public interface IRestrictedFolderRepository
{
    Task<RestrictedFolder?> GetByRemoteIdAsync(Guid accountId, string provider, string remoteId, CancellationToken cancellationToken);
    Task<RestrictedFolder?> FindNearestForPathAsync(Guid accountId, string provider, string relativePath, CancellationToken cancellationToken);
    Task<IReadOnlyList<RestrictedFolder>> ListAsync(Guid accountId, string provider, CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<RestrictedFolder>>(new NotSupportedException());
    Task UpsertAsync(RestrictedFolder folder, CancellationToken cancellationToken);
    Task DeleteAsync(Guid folderId, CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException());
}
