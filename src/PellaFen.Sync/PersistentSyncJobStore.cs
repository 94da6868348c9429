/*
 * Wraps the sync job repository as a queue store, accepting only pending jobs on enqueue. Recovery
 * passes the maximum count and the current UTC time to the repository query.
 */
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

/// <summary>
/// Persists queue state so startup can recover jobs left running after a crash.
/// </summary>
public sealed class PersistentSyncJobStore : ISyncJobStore
{
    private readonly ISyncJobRepository _repository;
    /// <summary>
    /// Supplies the current time passed to GetRecoverableAsync.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public PersistentSyncJobStore(ISyncJobRepository repository, TimeProvider timeProvider)
    {
        _repository = repository;
        _timeProvider = timeProvider;
    }

    /// <inheritdoc />
    public Task EnqueueAsync(SyncJob job, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        // A job in any other status is rejected before it reaches the repository.
        if (job.Status != SyncJobStatus.Pending)
        {
            throw new ArgumentException("New queue jobs must be pending.", nameof(job));
        }

        return _repository.EnqueueAsync(job, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<SyncJob>> RecoverAsync(
        int maximumCount,
        CancellationToken cancellationToken) =>
        _repository.GetRecoverableAsync(
            maximumCount,
            _timeProvider.GetUtcNow(),
            cancellationToken);
}
