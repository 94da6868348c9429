using PellaFen.Domain;

namespace PellaFen.Sync;

/// <summary>
/// The queue as the sync engine sees it: only pending jobs enter, and recovery hands back the jobs
/// that are due.
/// </summary>
public interface ISyncJobStore
{
    Task EnqueueAsync(SyncJob job, CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncJob>> RecoverAsync(int maximumCount, CancellationToken cancellationToken);
}

/// <summary>
/// Projects an account's cloud tree into its local sync root; the only code that creates the root.
/// </summary>
public interface ICloudToPlaceholderService
{
    Task<CloudProjectionResult> ProjectAsync(CloudProjectionRequest request, CancellationToken cancellationToken);
}

public interface ICloudDehydrationService
{
    Task<CloudDehydrationResult> FreeUpSpaceAsync(Guid accountId, CancellationToken cancellationToken);
}

public interface ICloudPinningService
{
    Task<CloudPinningResult> AlwaysKeepOnDeviceAsync(Guid accountId, CancellationToken cancellationToken);

    Task<CloudPinningResult> FreeUpSpaceAsync(Guid accountId, CancellationToken cancellationToken);
}

public interface IFileStabilityChecker
{
    /// <summary>
    /// True once the file's size and write time stop changing between samples.
    /// </summary>
    Task<bool> IsStableAsync(string fullPath, CancellationToken cancellationToken);
}

public interface ILocalReconciliationService
{
    Task<LocalReconciliationResult> ReconcileAsync(Guid accountId, CancellationToken cancellationToken);
}

public interface ILocalToCloudJobProcessor
{
    /// <summary>
    /// Claims and runs up to maximumCount due jobs; returns how many were claimed.
    /// </summary>
    Task<int> ProcessBatchAsync(int maximumCount, CancellationToken cancellationToken);
}

public interface IRemoteChangeSyncService
{
    Task<RemoteSyncPollResult> PollAsync(Guid accountId, CancellationToken cancellationToken);
}

public interface IRemoteToLocalJobProcessor
{
    Task ProcessAsync(SyncJob job, CancellationToken cancellationToken);
}

public interface IConflictResolutionService
{
    Task<IReadOnlyList<SyncConflict>> ListAsync(Guid accountId, CancellationToken cancellationToken);

    Task<ConflictResolutionResult> ResolveAsync(
        Guid accountId,
        Guid conflictId,
        ConflictResolution resolution,
        CancellationToken cancellationToken);
}

public interface IPermissionReconciliationService
{
    Task<PermissionReconciliationResult> ReconcileAsync(Guid accountId, CancellationToken cancellationToken);

    Task<IReadOnlyList<AccessRevocationWarning>> ListWarningsAsync(Guid accountId, CancellationToken cancellationToken);
}

public interface IProductDashboardService
{
    Task<ProductDashboardSnapshot> GetSnapshotAsync(Guid accountId, CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncJob>> ListRecentActivityAsync(Guid accountId, int maximumCount, CancellationToken cancellationToken);
}

/// <summary>
/// Live transfers per item, so that a change of access can cancel them and keep new ones out.
/// </summary>
public interface IActiveTransferRegistry
{
    /// <summary>
    /// Registers a transfer linked to the caller's token; a blocked item refuses it with
    /// OperationCanceledException("Transfer cancelled.").
    /// </summary>
    ActiveTransferLease Begin(Guid itemId, ActiveTransferKind kind, CancellationToken cancellationToken);

    /// <summary>
    /// Registers a cloud mutation for a job's operation; null when the operation changes nothing
    /// in the cloud.
    /// </summary>
    ActiveTransferLease? TryBegin(Guid itemId, SyncJobOperation operation);

    void Cancel(IReadOnlyCollection<Guid> itemIds, ActiveTransferKind kind);

    void BlockAndCancel(IReadOnlyCollection<Guid> itemIds);

    void Allow(IReadOnlyCollection<Guid> itemIds);
}
