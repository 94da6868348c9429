/*
 * Drains queued sync jobs that push local changes to a cloud provider: upload, content update,
 * rename, move and remote delete. Jobs that create, update or delete placeholders are handed to
 * the remote-to-local processor. ProcessBatchAsync claims one due job at a time and runs it
 * through ExecuteAsync, which loads the item, checks access, finds the sync root and dispatches to
 * one operation method. It then records the outcome: success, a deferred retry, cancellation or
 * failure. Item records move through Uploading, Conflict, Error and InSync states in the item
 * repository, and those states, saved between provider and platform calls, let a retried job
 * resume where it stopped.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;
using Microsoft.Extensions.Logging;
using System.Net;

namespace PellaFen.Sync;

public sealed class LocalToCloudJobProcessor : ILocalToCloudJobProcessor
{
    /// <summary>
    /// Compared with AttemptCount + 1 after a transient failure, so a job already stored with seven
    /// attempts is marked failed on its next transient error instead of being retried.
    /// </summary>
    public const int MaximumAttempts = 8;
    private readonly ISyncJobRepository _jobRepository;
    private readonly ISyncItemRepository _itemRepository;
    private readonly ISyncRootRepository _syncRootRepository;
    private readonly ISyncConflictRepository _conflictRepository;
    private readonly ICloudProviderFactory _providerFactory;
    private readonly ICloudFilesPlatform _cloudFilesPlatform;
    private readonly IFileStabilityChecker _stabilityChecker;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<LocalToCloudJobProcessor> _logger;
    /// <summary>
    /// Receives the placeholder operations that share this job queue, so one batch loop serves both
    /// directions.
    /// </summary>
    private readonly IRemoteToLocalJobProcessor _remoteToLocalProcessor;
    private readonly IAccessAuthorizationService _authorizationService;
    /// <summary>
    /// Tracks the item and operation of the job being run for the length of ProcessBatchAsync's try
    /// block.
    /// </summary>
    private readonly IActiveTransferRegistry _activeTransferRegistry;

    public LocalToCloudJobProcessor(
        ISyncJobRepository jobRepository,
        ISyncItemRepository itemRepository,
        ISyncRootRepository syncRootRepository,
        ISyncConflictRepository conflictRepository,
        ICloudProviderFactory providerFactory,
        ICloudFilesPlatform cloudFilesPlatform,
        IFileStabilityChecker stabilityChecker,
        TimeProvider timeProvider,
        ILogger<LocalToCloudJobProcessor> logger,
        IRemoteToLocalJobProcessor remoteToLocalProcessor,
        IAccessAuthorizationService authorizationService,
        IActiveTransferRegistry? activeTransferRegistry = null)
    {
        _jobRepository = jobRepository;
        _itemRepository = itemRepository;
        _syncRootRepository = syncRootRepository;
        _conflictRepository = conflictRepository;
        _providerFactory = providerFactory;
        _cloudFilesPlatform = cloudFilesPlatform;
        _stabilityChecker = stabilityChecker;
        _timeProvider = timeProvider;
        _logger = logger;
        _remoteToLocalProcessor = remoteToLocalProcessor;
        _authorizationService = authorizationService;
        // Without an injected registry, each processor gets its own instance, so transfers begun
        // here are tracked only within this processor.
        _activeTransferRegistry = activeTransferRegistry ?? new ActiveTransferRegistry();
    }

    /// <summary>
    /// Returns how many jobs were claimed, which is fewer than maximumCount only when the queue ran
    /// dry; each claimed job ends succeeded, retried, cancelled or failed before the next is
    /// claimed.
    /// </summary>
    public async Task<int> ProcessBatchAsync(int maximumCount, CancellationToken cancellationToken)
    {
        for (var processed = 0; processed < maximumCount; processed++)
        {
            var job = await ClaimNextAsync(cancellationToken).ConfigureAwait(false);
            if (job is null)
            {
                return processed;
            }

            // Jobs without an item get no transfer entry, and the finally block tolerates the
            // null.
            var transfer = job.ItemId is { } itemId
                ? _activeTransferRegistry.TryBegin(itemId, job.Operation)
                : null;
            try
            {
                await ExecuteAsync(job, cancellationToken).ConfigureAwait(false);
                // Success is recorded before finalization, so a failure inside
                // FinalizeMetadataOperationAsync falls into the generic catch after the job is
                // already marked succeeded.
                await _jobRepository.MarkSucceededAsync(job.Id, _timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                // A rename or move leaves the item in sync once no other cloud mutation is active.
                if (job.Operation is SyncJobOperation.RenameRemote or SyncJobOperation.MoveRemote)
                {
                    // ItemId is known here: ExecuteAsync throws for rename and move jobs that lack
                    // one.
                    await FinalizeMetadataOperationAsync(job.ItemId!.Value, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (SyncConflictDetectedException exception)
            {
                _logger.LogWarning(
                    "Remote conflict detected for local-to-cloud job {JobId}: {SafeError}",
                    job.Id,
                    SafeError(exception));
                // Conflicts are retried on a fixed five-minute delay with the attempt count
                // raised, instead of the exponential RetryDelay.
                await _jobRepository.ScheduleRetryAsync(
                        job.Id,
                        job.AttemptCount + 1,
                        _timeProvider.GetUtcNow().AddMinutes(5),
                        SafeError(exception),
                        _timeProvider.GetUtcNow(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (RemoteSyncConflictException exception)
            {
                _logger.LogWarning(
                    "Remote filesystem conflict detected for local-to-cloud job {JobId}: {SafeError}",
                    job.Id,
                    SafeError(exception));
                await _jobRepository.ScheduleRetryAsync(
                        job.Id,
                        job.AttemptCount + 1,
                        _timeProvider.GetUtcNow().AddMinutes(5),
                        SafeError(exception),
                        _timeProvider.GetUtcNow(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (
                cancellationToken.IsCancellationRequested)
            {
                // Shutdown keeps the attempt count unchanged and makes the job due at once, and
                // CancellationToken.None lets this write finish although the service token is
                // already cancelled; the exception is rethrown to end the batch.
                await _jobRepository.ScheduleRetryAsync(
                        job.Id,
                        job.AttemptCount,
                        _timeProvider.GetUtcNow(),
                        "Cancelled during service cancellation.",
                        _timeProvider.GetUtcNow(),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                throw;
            }
            catch (OperationCanceledException exception) when (
                exception.Message == "Transfer cancelled.")
            {
                // Matched by exact message text, so only this one cancellation is recorded as
                // cancelled; any other OperationCanceledException falls to the generic catch,
                // where IsTransient treats it as retryable.
                await _jobRepository.MarkCancelledAsync(job.Id, exception.Message, _timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                await MarkItemErrorAsync(job.ItemId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                var safeError = SafeError(exception);
                LogJobFailure(_logger, job.Id, safeError, exception);
                var attempts = job.AttemptCount + 1;
                // Non-transient errors fail at once; transient ones retry until the cap. Example:
                // AttemptCount 2 and an IOException give attempts 3, a retry in about 20 seconds.
                if (!IsTransient(exception) || attempts >= MaximumAttempts)
                {
                    await _jobRepository.MarkFailedAsync(job.Id, safeError, _timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                    // The item is marked Error only after the job is marked failed, and
                    // MarkItemErrorAsync keeps an existing Conflict state.
                    await MarkItemErrorAsync(job.ItemId, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _jobRepository.ScheduleRetryAsync(
                            job.Id,
                            attempts,
                            _timeProvider.GetUtcNow().Add(RetryDelay(attempts)),
                            safeError,
                            _timeProvider.GetUtcNow(),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // Runs on every path, including the rethrow after shutdown, so the transfer entry
                // never outlives its job.
                transfer?.Dispose();
            }
        }

        return maximumCount;
    }

    /// <summary>
    /// Claims the oldest due job; when another worker wins a claim, the next due job is tried.
    /// </summary>
    private async Task<SyncJob?> ClaimNextAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var now = _timeProvider.GetUtcNow();
            // Fetches at most 16 due jobs per round; the same timestamp is used for the query and
            // the claim.
            var due = await _jobRepository.GetRecoverableAsync(16, now, cancellationToken).ConfigureAwait(false);
            if (due.Count == 0)
            {
                return null;
            }

            foreach (var job in due)
            {
                // A false result means another worker claimed the job first; when all 16 are lost,
                // the outer loop fetches a fresh list.
                if (await _jobRepository.TryMarkRunningAsync(job.Id, now, cancellationToken).ConfigureAwait(false))
                {
                    // The returned copy reflects the Running status just written, without another
                    // read from the repository.
                    return job with { Status = SyncJobStatus.Running };
                }
            }
        }
    }

    private static bool IsCloudMutation(SyncJobOperation operation)
    {
        return operation is SyncJobOperation.Upload or
            SyncJobOperation.UpdateRemote or SyncJobOperation.RenameRemote or
            SyncJobOperation.MoveRemote or SyncJobOperation.DeleteRemote;
    }

    private async Task ExecuteAsync(SyncJob job, CancellationToken cancellationToken)
    {
        // Placeholder jobs skip the identity, access and payload checks below, which apply only to
        // cloud mutations.
        if (job.Operation is SyncJobOperation.CreatePlaceholder or
            SyncJobOperation.UpdatePlaceholder or SyncJobOperation.DeletePlaceholder)
        {
            await _remoteToLocalProcessor.ProcessAsync(job, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (job.ItemId is null || job.AccountId is null)
        {
            // InvalidDataException is not transient, so a job without identity fails on its first
            // attempt.
            throw new InvalidDataException("Local-to-cloud job has no item or account identity.");
        }

        var item = await _itemRepository.GetAsync(job.ItemId.Value, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The local sync item no longer exists.");
        // Access is checked before the root, payload or provider are touched, so a denied job
        // makes no cloud call.
        await _authorizationService
            .EnsureItemAuthorizedAsync(item, ToAccessOperation(job.Operation), cancellationToken)
            .ConfigureAwait(false);
        var root = await _syncRootRepository
            .GetByAccountProviderAsync(item.AccountId, item.Provider, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("The cloud sync root no longer exists.");
        var payload = DeserializePayload(job.PayloadJson);

        var provider = _providerFactory.Create(item.Provider);
        // Authentication happens once per job, before any provider call made by the operation
        // methods.
        await provider.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        switch (job.Operation)
        {
            case SyncJobOperation.Upload:
                await UploadAsync(item, root, payload, provider, cancellationToken).ConfigureAwait(false);
                break;
            case SyncJobOperation.UpdateRemote:
                await UpdateAsync(item, root, payload, provider, cancellationToken).ConfigureAwait(false);
                break;
            case SyncJobOperation.RenameRemote:
                await RenameAsync(item, payload, provider, cancellationToken).ConfigureAwait(false);
                break;
            case SyncJobOperation.MoveRemote:
                await MoveAsync(item, root, payload, provider, cancellationToken).ConfigureAwait(false);
                break;
            case SyncJobOperation.DeleteRemote:
                await DeleteAsync(item, provider, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new NotSupportedException($"Sync operation '{job.Operation}' is not a local-to-cloud operation.");
        }
    }

    private async Task UploadAsync(
        SyncItem item,
        SyncRoot root,
        LocalSyncJobPayload payload,
        ICloudProvider provider,
        CancellationToken cancellationToken)
    {
        // ResolvePath rejects rooted or escaping paths before any file is checked or read.
        var fullPath = ResolvePath(root.LocalPath, payload.RelativePath);
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
        {
            // FileNotFoundException derives from IOException, so a vanished file is retried with
            // backoff until the attempt cap.
            throw new FileNotFoundException("The local upload item no longer exists.", fullPath);
        }

        CloudItem remote;
        // A RemoteId with this prefix means the item has no cloud copy yet; any other value means
        // an earlier run created it.
        if (item.RemoteId.StartsWith("local:", StringComparison.Ordinal))
        {
            // Throws IOException while the parent folder is still local-only, so children are
            // retried until the parent upload saves its cloud id.
            var parentId = await ResolveParentIdAsync(
                    item.AccountId,
                    root,
                    payload.ParentRelativePath,
                    cancellationToken)
                .ConfigureAwait(false);
            if (item.ItemType == CloudItemType.Folder)
            {
                remote = await provider.CreateFolderAsync(item.Name, parentId, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // A file is checked for stability before the upload, so content that is still
                // being written is not sent.
                await EnsureStableAsync(fullPath, cancellationToken).ConfigureAwait(false);
                remote = await provider.UploadAsync(fullPath, parentId, null, cancellationToken).ConfigureAwait(false);
            }

            // The cloud identity is saved while the item is still marked Uploading. If the
            // placeholder conversion below fails, a retry takes the reload branch rather than
            // creating the item again.
            item = ApplyRemoteMetadata(item, remote) with
            {
                PlaceholderState = PlaceholderState.Uploading,
                InSyncState = InSyncState.NotInSync,
                UpdatedUtc = _timeProvider.GetUtcNow()
            };
            await _itemRepository.UpsertAsync(item, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Reload branch: reached on a retry after the cloud item was created and saved, so the
            // item is not created twice.
            remote = await provider.GetItemAsync(item.RemoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("Uploaded cloud item could not be reloaded.");
        }

        if (item.ItemType == CloudItemType.File)
        {
            // Checked again before conversion because the file may have changed since the earlier
            // check or since a previous attempt.
            await EnsureStableAsync(fullPath, cancellationToken).ConfigureAwait(false);
        }

        var placeholder = ToPlaceholder(item, remote);
        await _cloudFilesPlatform
            .ConvertLocalItemToPlaceholderAsync(
                root.LocalPath,
                placeholder,
                markInSync: true,
                cancellationToken)
            .ConfigureAwait(false);
        // Conversion marks the local item in sync; the following update pushes the cloud metadata
        // from the placeholder built here.
        await _cloudFilesPlatform.UpdatePlaceholderAfterUploadAsync(root.LocalPath, placeholder, cancellationToken)
            .ConfigureAwait(false);
        // Files end available locally because their content is on disk; folders end cloud-only.
        item = ApplyRemoteMetadata(item, remote) with
        {
            LocalModifiedUtc = null,
            PlaceholderState = item.ItemType == CloudItemType.File
                ? PlaceholderState.AvailableLocally
                : PlaceholderState.CloudOnly,
            InSyncState = InSyncState.InSync,
            UpdatedUtc = _timeProvider.GetUtcNow()
        };
        await _itemRepository.UpsertAsync(item, cancellationToken).ConfigureAwait(false);
    }

    private async Task UpdateAsync(
        SyncItem item,
        SyncRoot root,
        LocalSyncJobPayload payload,
        ICloudProvider provider,
        CancellationToken cancellationToken)
    {
        var fullPath = ResolvePath(root.LocalPath, payload.RelativePath);
        // Runs first so that a changed or deleted cloud copy stops the job before any local checks
        // or writes.
        await EnsureNoRemoteConflictAsync(item, provider, cancellationToken).ConfigureAwait(false);
        await EnsureStableAsync(fullPath, cancellationToken).ConfigureAwait(false);

        var uploading = item with
        {
            PlaceholderState = PlaceholderState.Uploading,
            UpdatedUtc = _timeProvider.GetUtcNow()
        };
        // Uploading is saved before the provider call so that an interrupted update is
        // visible as in progress.
        await _itemRepository.UpsertAsync(uploading, cancellationToken).ConfigureAwait(false);
        // UpdateAsync receives the item from before the Uploading save; the record saved next is
        // built from that item and the returned remote metadata.
        var remote = await provider.UpdateAsync(item.RemoteId, fullPath, null, cancellationToken)
            .ConfigureAwait(false);
        var uploaded = ApplyRemoteMetadata(item, remote) with
        {
            PlaceholderState = PlaceholderState.Uploading,
            InSyncState = InSyncState.NotInSync,
            UpdatedUtc = _timeProvider.GetUtcNow()
        };
        // Cloud metadata is saved before the placeholder update, so a failure there leaves the new
        // ETag and version on record and a retry compares against them.
        await _itemRepository.UpsertAsync(uploaded, cancellationToken).ConfigureAwait(false);
        var placeholder = ToPlaceholder(uploaded, remote);
        await _cloudFilesPlatform.UpdatePlaceholderAfterUploadAsync(
                root.LocalPath,
                placeholder,
                cancellationToken)
            .ConfigureAwait(false);
        // The final save clears LocalModifiedUtc and marks the item in sync, which happens only
        // after both the provider and the platform calls succeeded.
        await _itemRepository.UpsertAsync(
                uploaded with
                {
                    LocalModifiedUtc = null,
                    PlaceholderState = PlaceholderState.AvailableLocally,
                    InSyncState = InSyncState.InSync,
                    UpdatedUtc = _timeProvider.GetUtcNow()
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task RenameAsync(
        SyncItem item,
        LocalSyncJobPayload payload,
        ICloudProvider provider,
        CancellationToken cancellationToken)
    {
        await EnsureNoRemoteConflictAsync(item, provider, cancellationToken).ConfigureAwait(false);
        // With no target name, the last segment of the relative path is used. Example:
        // "Docs/report.txt" gives "report.txt".
        var name = string.IsNullOrWhiteSpace(payload.TargetName)
            ? Path.GetFileName(payload.RelativePath)
            : payload.TargetName;
        await provider.RenameAsync(item.RemoteId, name, cancellationToken).ConfigureAwait(false);
        // The rename result is not used; reloading takes the item's metadata after the rename from
        // the provider.
        var remote = await provider.GetItemAsync(item.RemoteId, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("Renamed cloud item could not be reloaded.");
        // The item is saved without an InSync state; FinalizeMetadataOperationAsync sets that
        // after the job succeeds.
        await _itemRepository.UpsertAsync(
                ApplyRemoteMetadata(item, remote) with { UpdatedUtc = _timeProvider.GetUtcNow() },
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task MoveAsync(
        SyncItem item,
        SyncRoot root,
        LocalSyncJobPayload payload,
        ICloudProvider provider,
        CancellationToken cancellationToken)
    {
        await EnsureNoRemoteConflictAsync(item, provider, cancellationToken).ConfigureAwait(false);
        // An empty parent path resolves to the remote root, so moving an item to the top of the
        // sync root needs no parent record.
        var parentId = await ResolveParentIdAsync(item.AccountId, root, payload.ParentRelativePath, cancellationToken)
            .ConfigureAwait(false);
        await provider.MoveAsync(item.RemoteId, parentId, cancellationToken).ConfigureAwait(false);
        var remote = await provider.GetItemAsync(item.RemoteId, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("Moved cloud item could not be reloaded.");
        await _itemRepository.UpsertAsync(
                ApplyRemoteMetadata(item, remote) with { UpdatedUtc = _timeProvider.GetUtcNow() },
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task DeleteAsync(SyncItem item, ICloudProvider provider, CancellationToken cancellationToken)
    {
        // A missing remote item is not a conflict here, since the goal of the delete is already
        // met.
        var remote = await provider.GetItemAsync(item.RemoteId, cancellationToken).ConfigureAwait(false);
        // RecordConflictAsync throws, so a changed cloud copy is never deleted.
        if (remote is not null && !RemoteMatches(item, remote))
        {
            await RecordConflictAsync(item, SyncConflictType.LocalAndRemoteModified, cancellationToken)
                .ConfigureAwait(false);
        }

        if (remote is not null)
        {
            await provider.DeleteAsync(item.RemoteId, cancellationToken).ConfigureAwait(false);
        }

        if (item.ItemType == CloudItemType.Folder)
        {
            // Folder records are removed by path prefix so that descendant items do not remain
            // after their parent is gone.
            await _itemRepository.DeleteSubtreeAsync(item.AccountId, item.RelativePath, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await _itemRepository.DeleteAsync(item.Id, cancellationToken).ConfigureAwait(false);
    }

    private async Task EnsureNoRemoteConflictAsync(
        SyncItem item,
        ICloudProvider provider,
        CancellationToken cancellationToken)
    {
        var remote = await provider.GetItemAsync(item.RemoteId, cancellationToken).ConfigureAwait(false);
        if (remote is null)
        {
            // RecordConflictAsync always throws, so a null remote never reaches RemoteMatches
            // below.
            await RecordConflictAsync(item, SyncConflictType.RemoteDeletedLocalModified, cancellationToken).ConfigureAwait(false);
        }
        if (!RemoteMatches(item, remote!))
        {
            await RecordConflictAsync(item, SyncConflictType.LocalAndRemoteModified, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RecordConflictAsync(SyncItem item, SyncConflictType type, CancellationToken cancellationToken)
    {
        // One timestamp is shared by the conflict record and the item update.
        var now = _timeProvider.GetUtcNow();
        // An item is listed once however often its deferred job meets the conflict again.
        if (!(await _conflictRepository.ListUnresolvedAsync(item.AccountId, cancellationToken).ConfigureAwait(false)).Any(conflict => conflict.ItemId == item.Id))
            await _conflictRepository.AddAsync(
                new SyncConflict(Guid.NewGuid(), item.Id, type, ConflictResolution.Unresolved,
                                 item.RelativePath, item.RemoteId, now, null),
                cancellationToken)
            .ConfigureAwait(false);
        // The item is saved as Conflict even when a conflict already exists, so repeated
        // encounters keep the state set.
        await _itemRepository.UpsertAsync(
                item with { PlaceholderState = PlaceholderState.Conflict, InSyncState = InSyncState.NotInSync, UpdatedUtc = now },
                cancellationToken)
            .ConfigureAwait(false);
        // Always throws; ProcessBatchAsync catches this type and defers the job by five minutes.
        throw new SyncConflictDetectedException("Local and cloud changes conflict; the remote item was not overwritten.");
    }

    private async Task FinalizeMetadataOperationAsync(Guid itemId, CancellationToken cancellationToken)
    {
        // Finalization waits while any upload, update, rename or move for the item is still queued
        // or running, so it does not mark the item in sync before pending cloud work is done.
        foreach (var operation in new[] { SyncJobOperation.Upload, SyncJobOperation.UpdateRemote, SyncJobOperation.RenameRemote, SyncJobOperation.MoveRemote })
        {
            if (await _jobRepository.HasActiveOperationAsync(itemId, operation, cancellationToken).ConfigureAwait(false))
            {
                return;
            }
        }

        var item = await _itemRepository.GetAsync(itemId, cancellationToken).ConfigureAwait(false);
        // A missing item, root or placeholder ends finalization quietly, since the job itself has
        // already succeeded.
        if (item is null)
        {
            return;
        }

        var root = await _syncRootRepository
            .GetByAccountProviderAsync(item.AccountId, item.Provider, cancellationToken)
            .ConfigureAwait(false);
        if (root is null)
        {
            return;
        }

        var state = await _cloudFilesPlatform.GetPlaceholderStateAsync(
                root.LocalPath,
                item.RelativePath,
                cancellationToken)
            .ConfigureAwait(false);
        if (state is null)
        {
            return;
        }

        // The current time stands in when the cloud gave no modified time.
        var modified = item.RemoteModifiedUtc ?? _timeProvider.GetUtcNow();
        await _cloudFilesPlatform.UpdatePlaceholderAfterUploadAsync(
                root.LocalPath,
                new CloudFilesPlaceholder(
                    item.RelativePath,
                    CloudFileIdentity.Create(item.Provider, item.RemoteId),
                    item.ItemType,
                    item.LogicalSize,
                    item.CreatedUtc,
                    modified),
                cancellationToken)
            .ConfigureAwait(false);
        await _itemRepository.UpsertAsync(
                item with
                {
                    PlaceholderState = item.ItemType == CloudItemType.Folder || state.OnDiskDataSize == 0
                        ? PlaceholderState.CloudOnly
                        : PlaceholderState.AvailableLocally,
                    InSyncState = InSyncState.InSync,
                    LocalModifiedUtc = null,
                    UpdatedUtc = _timeProvider.GetUtcNow()
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<string> ResolveParentIdAsync(
        Guid accountId,
        SyncRoot root,
        string? parentRelativePath,
        CancellationToken cancellationToken)
    {
        // Null, empty or whitespace parent paths all mean the sync root itself.
        if (string.IsNullOrWhiteSpace(parentRelativePath))
        {
            return root.RemoteRootId;
        }

        var parent = await _itemRepository.GetByRelativePathAsync(accountId, parentRelativePath, cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            // IOException makes both missing-parent cases transient, so ordering between parent
            // and child jobs resolves through retries.
            throw new IOException("The local parent folder is not synchronized yet.");
        }
        if (parent.RemoteId.StartsWith("local:", StringComparison.Ordinal))
        {
            throw new IOException("The local parent folder upload is still pending.");
        }

        return parent.RemoteId;
    }

    private async Task EnsureStableAsync(string fullPath, CancellationToken cancellationToken)
    {
        // The stability checker's false result becomes an IOException, so an open or changing file
        // is retried with backoff.
        if (!await _stabilityChecker.IsStableAsync(fullPath, cancellationToken).ConfigureAwait(false))
        {
            throw new IOException("The local file is still open, locked, or changing.");
        }
    }

    private async Task MarkItemErrorAsync(Guid? itemId, CancellationToken cancellationToken)
    {
        if (itemId is null) return;
        var item = await _itemRepository.GetAsync(itemId.Value, cancellationToken).ConfigureAwait(false);
        // A Conflict state is kept, so a later failure does not hide a conflict waiting to be
        // resolved.
        if (item is not null && item.PlaceholderState != PlaceholderState.Conflict)
        {
            await _itemRepository.UpsertAsync(
                    item with { PlaceholderState = PlaceholderState.Error, UpdatedUtc = _timeProvider.GetUtcNow() },
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies every cloud-owned field onto the item; the caller's with-expression then sets the
    /// sync-state fields.
    /// </summary>
    private static SyncItem ApplyRemoteMetadata(SyncItem item, CloudItem remote)
    {
        return item with
        {
            RemoteId = remote.RemoteId,
            RemoteParentId = remote.RemoteParentId,
            Name = remote.Name,
            ItemType = remote.ItemType,
            LogicalSize = remote.LogicalSize,
            RemoteETag = remote.ETag,
            RemoteVersion = remote.Version,
            RemoteModifiedUtc = remote.ModifiedUtc
        };
    }

    /// <summary>
    /// The created time falls back to the item's. The modified time falls back to the local
    /// modified time, then to the item's last update.
    /// </summary>
    private static CloudFilesPlaceholder ToPlaceholder(SyncItem item, CloudItem remote)
    {
        return new CloudFilesPlaceholder(
            item.RelativePath,
            CloudFileIdentity.Create(item.Provider, remote.RemoteId),
            remote.ItemType,
            remote.LogicalSize,
            remote.CreatedUtc ?? item.CreatedUtc,
            remote.ModifiedUtc ?? item.LocalModifiedUtc ?? item.UpdatedUtc);
    }

    /// <summary>
    /// Any difference in id, size, ETag, version or modified time counts as a conflict; null ETags
    /// or versions are equal only to null.
    /// </summary>
    private static bool RemoteMatches(SyncItem item, CloudItem remote)
    {
        return remote.RemoteId == item.RemoteId &&
               remote.LogicalSize == item.LogicalSize &&
               string.Equals(remote.ETag, item.RemoteETag, StringComparison.Ordinal) &&
               string.Equals(remote.Version, item.RemoteVersion, StringComparison.Ordinal) &&
               remote.ModifiedUtc == item.RemoteModifiedUtc;
    }

    private static LocalSyncJobPayload DeserializePayload(string? payloadJson)
    {
        // A missing payload throws InvalidDataException, which is not transient, so the job fails
        // without a retry.
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            throw new InvalidDataException("Local-to-cloud job payload is missing.");
        }

        // The JSON literal null deserializes to null and is reported as invalid.
        return System.Text.Json.JsonSerializer.Deserialize<LocalSyncJobPayload>(payloadJson)
            ?? throw new InvalidDataException("Local-to-cloud job payload is invalid.");
    }

    private static AccessOperation ToAccessOperation(SyncJobOperation operation)
    {
        // Placeholder operations never reach here, because ExecuteAsync delegates them before this
        // mapping is used.
        return operation switch
        {
            SyncJobOperation.Upload or SyncJobOperation.UpdateRemote => AccessOperation.Write,
            SyncJobOperation.DeleteRemote => AccessOperation.Delete,
            SyncJobOperation.RenameRemote => AccessOperation.Rename,
            SyncJobOperation.MoveRemote => AccessOperation.Move,
            _ => throw new NotSupportedException($"Sync operation '{operation}' has no access-control mapping.")
        };
    }

    private static string ResolvePath(string root, string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("Local sync job path must be relative.");
        }

        var resolvedRoot = Path.GetFullPath(root);
        // GetFullPath collapses ".." segments, so an escape through them shows up in the prefix
        // test below.
        var full = Path.GetFullPath(Path.Combine(resolvedRoot, relativePath));
        // A trailing separator is required so that a sibling sharing the root's name prefix fails
        // the test. Example: root "C:\Sync" gives "C:\Sync\", which "C:\SyncOther\a" does not
        // start with, while "C:\Sync\..\Other\a" resolves to "C:\Other\a" and is rejected.
        var normalizedRoot = Path.EndsInDirectorySeparator(resolvedRoot)
            ? resolvedRoot
            : resolvedRoot + Path.DirectorySeparatorChar;
        if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Local sync job path escapes the sync root.");
        }

        return full;
    }

    private static bool IsTransient(Exception exception)
    {
        // An HttpRequestException with a null status code, meaning no response arrived, counts as
        // transient, as do timeouts, throttling and 5xx gateway errors.
        if (exception is IOException or TimeoutException or OperationCanceledException ||
            exception is System.Net.Http.HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } ||
            exception.GetType().FullName == "Google.GoogleApiException" &&
            exception.GetType().GetProperty("HttpStatusCode")?.GetValue(exception) is HttpStatusCode status &&
            status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
        {
            return true;
        }

        // Wrapped exceptions are searched recursively, so an IOException inside another exception
        // still earns a retry.
        return exception.InnerException is not null && IsTransient(exception.InnerException);
    }

    private static TimeSpan RetryDelay(int attemptCount)
    {
        // The delay doubles from five seconds and is capped at 900. Example: attempt 1 gives 5 s,
        // attempt 4 gives 40 s, attempt 7 gives 320 s; the exponent cap of 8 would give 1280 s,
        // which the 900 s limit cuts down.
        var seconds = Math.Min(5 * Math.Pow(2, Math.Min(attemptCount - 1, 8)), 900);
        // Adds 250 to 1249 milliseconds of jitter, so jobs that failed together do not all retry
        // at the same instant.
        return TimeSpan.FromMilliseconds(seconds * 1000 + Random.Shared.Next(250, 1_250));
    }

    private static string SafeError(Exception exception)
    {
        // Line breaks become spaces and the result is cut to 500 characters, keeping stored and
        // logged errors to one bounded line.
        var message = exception.Message.ReplaceLineEndings(" ").Trim();
        return message.Length <= 500 ? message : message[..500];
    }

    /// <summary>
    /// Private so that only conflicts raised in this class reach the five-minute retry path in
    /// ProcessBatchAsync.
    /// </summary>
    private sealed class SyncConflictDetectedException : Exception
    {
        public SyncConflictDetectedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Defined once as a static delegate with event id 7101, so the message template is parsed a
    /// single time and failures share one event id.
    /// </summary>
    private static readonly Action<ILogger, Guid, string, Exception> LogJobFailure =
        LoggerMessage.Define<Guid, string>(
            LogLevel.Warning,
            new EventId(7101, nameof(LogJobFailure)),
            "Local-to-cloud job {JobId} failed: {SafeError}");
}
