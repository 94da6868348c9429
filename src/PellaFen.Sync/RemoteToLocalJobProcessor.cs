/*
 * Applies one queued remote-change job to the local sync root. ProcessAsync reloads the stored
 * item, defers while a local mutation for it is still active, and fetches the item from the cloud
 * provider. It then weighs local evidence against the stored remote metadata and asks
 * SyncDecisionEngine what to do. Depending on the answer it records a conflict, marks the item for
 * upload, deletes it locally, only refreshes its stored state, or moves and updates its
 * placeholder through ApplyRemoteAsync. Conflicts and deferrals end the job by throwing, and every
 * successful path ends with an upsert or delete in the item repository.
 */
using System.Text.Json;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

public sealed class RemoteToLocalJobProcessor : IRemoteToLocalJobProcessor
{
    private readonly ISyncItemRepository _items;
    private readonly ISyncRootRepository _roots;
    private readonly ISyncJobRepository _jobs;
    private readonly ISyncConflictRepository _conflicts;
    private readonly ICloudProviderFactory _providers;
    /// <summary>
    /// Placeholder layer under a root's local path: it reads placeholder state and creates, moves,
    /// updates and removes placeholders.
    /// </summary>
    private readonly ICloudFilesPlatform _cloudFiles;
    private readonly IAccessAuthorizationService _authorization;
    /// <summary>
    /// Source of every UpdatedUtc and conflict timestamp written by this class.
    /// </summary>
    private readonly TimeProvider _time;

    public RemoteToLocalJobProcessor(ISyncItemRepository itemRepository, ISyncRootRepository syncRootRepository, ISyncJobRepository jobRepository, ISyncConflictRepository conflictRepository, ICloudProviderFactory providerFactory, ICloudFilesPlatform cloudFilesPlatform, IAccessAuthorizationService authorizationService, TimeProvider timeProvider)
    {
        _items = itemRepository;
        _roots = syncRootRepository;
        _jobs = jobRepository;
        _conflicts = conflictRepository;
        _providers = providerFactory;
        _cloudFiles = cloudFilesPlatform;
        _authorization = authorizationService;
        _time = timeProvider;
    }

    public async Task ProcessAsync(SyncJob job, CancellationToken cancellationToken)
    {
        // A remote-change job must name its item; without ItemId the job is malformed rather than
        // stale.
        if (job.ItemId is null)
        {
            throw new InvalidDataException("Remote change job has no item identity.");
        }

        var item = await _items.GetAsync(job.ItemId.Value, cancellationToken).ConfigureAwait(false);
        // The item was removed after the job was queued, so there is nothing left to apply and the
        // job ends quietly.
        if (item is null)
        {
            return;
        }

        var payload = Deserialize(job.PayloadJson);
        // Checked before any provider call. An active local operation on the same item would race
        // with this apply, so the job throws IOException and does no work.
        foreach (var operation in RemoteChangeSyncService.LocalMutationOperations)
        {
            if (await _jobs.HasActiveOperationAsync(item.Id, operation, cancellationToken).ConfigureAwait(false))
            {
                throw new IOException("A local mutation is still active; remote apply was deferred.");
            }
        }

        var root = await _roots.GetByAccountProviderAsync(item.AccountId, item.Provider, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud sync root was not found.");
        // Read access is checked before the provider is created or contacted.
        await _authorization.EnsureItemAuthorizedAsync(item, AccessOperation.Read, cancellationToken).ConfigureAwait(false);
        var provider = _providers.Create(item.Provider);
        await provider.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        // A null result is treated as a remote deletion in the decision below and in the delete
        // branch.
        var remote = await provider.GetItemAsync(payload.RemoteId, cancellationToken).ConfigureAwait(false);

        var currentPath = Path.Combine(root.LocalPath, item.RelativePath);
        // Null when the path is absent or is an ordinary file or folder rather than a placeholder.
        var localState = await _cloudFiles.GetPlaceholderStateAsync(root.LocalPath, item.RelativePath, cancellationToken).ConfigureAwait(false);
        var existsLocally = File.Exists(currentPath) || Directory.Exists(currentPath);
        // True for an item that has never been synced: its state is Unknown and no local change
        // time was ever recorded.
        var baselineWasNever = item.InSyncState == InSyncState.Unknown && item.LocalModifiedUtc is null;
        // A never-synced item whose path is already taken by a non-placeholder file or folder
        // collides by name. RecordConflictAsync always throws, so the job stops here unless
        // ForceCloud is set.
        if (!payload.ForceCloud && baselineWasNever && existsLocally && localState is null)
        {
            await RecordConflictAsync(item, SyncConflictType.NameCollision, cancellationToken).ConfigureAwait(false);
        }

        // A never-synced item with nothing on disk has no local data to lose, so its absence does
        // not count as a local change.
        var createConflictProof = item.InSyncState == InSyncState.Unknown
            && item.LocalModifiedUtc is null
            && localState is null
            && !existsLocally;
        // ForceCloud makes localModified false. Otherwise any one piece of evidence is enough. For
        // example, a known item whose file was deleted locally matches the last clause, because
        // createConflictProof is false once the item has a baseline.
        var localModified = !payload.ForceCloud
            && (payload.LocalChangeObserved
                || item.LocalModifiedUtc is not null
                || (existsLocally && localState is null && !createConflictProof)
                || (localState is not null && (localState.InSyncState != InSyncState.InSync || localState.ModifiedDataSize > 0))
                || (!existsLocally && !createConflictProof));
        var decision = SyncDecisionEngine.Decide(new SyncObservation(
            existsLocally,
            remote is not null,
            localModified,
            remote is null || !RemoteMatches(item, remote)));
        if (decision == SyncDecision.CreateConflict)
        {
            // The conflict type depends on whether the remote still exists. The call throws, so
            // none of the branches below run.
            await RecordConflictAsync(
                item,
                remote is null ? SyncConflictType.RemoteDeletedLocalModified : SyncConflictType.LocalAndRemoteModified,
                cancellationToken).ConfigureAwait(false);
        }

        if (decision == SyncDecision.UploadLocal)
        {
            // Local changes win: the item is only marked NotInSync, and neither the local file nor
            // the cloud copy is touched here.
            await _items.UpsertAsync(item with { PlaceholderState = PlaceholderState.NotInSync, InSyncState = InSyncState.NotInSync, UpdatedUtc = _time.GetUtcNow() }, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (remote is null)
        {
            // The remote was deleted and the decision was not a conflict, so the local copy and
            // its records are removed.
            await DeleteLocalAsync(item, root, cancellationToken).ConfigureAwait(false);
            return;
        }

        var targetRelativePath = await ResolveRemotePathAsync(item, root, provider, remote, cancellationToken).ConfigureAwait(false);
        if (targetRelativePath is null)
        {
            // A null path means the new parent is blank or is not a known folder, so the item has
            // left the tracked tree and is deleted locally.
            await DeleteLocalAsync(item, root, cancellationToken).ConfigureAwait(false);
            return;
        }
        // If the decision is NoOp but the path changed, the method still reaches ApplyRemoteAsync
        // so the rename or move is carried out.
        if (decision == SyncDecision.NoOp && string.Equals(item.RelativePath, targetRelativePath, StringComparison.Ordinal))
        {
            await RestoreStableStateAsync(item, localState, cancellationToken).ConfigureAwait(false);
            return;
        }
        await ApplyRemoteAsync(item, root, provider, remote, targetRelativePath!, localState, existsLocally, payload.ForceCloud, cancellationToken).ConfigureAwait(false);
    }

    private async Task ApplyRemoteAsync(SyncItem item, SyncRoot root, ICloudProvider provider, CloudItem remote, string targetRelativePath, CloudFilesPlaceholderState? localState, bool existsLocally, bool forceCloud, CancellationToken cancellationToken)
    {
        // createdUtc falls back to the stored value and updatedUtc falls back to now when the
        // provider omits them.
        var now = _time.GetUtcNow();
        var createdUtc = remote.CreatedUtc ?? item.CreatedUtc;
        var updatedUtc = remote.ModifiedUtc ?? now;
        var oldRelativePath = item.RelativePath;
        // Moving first means the existence check below sees the placeholder at its new path. For a
        // folder, MoveSubtreeAsync also rewrites the stored paths of its descendants.
        if (existsLocally && !string.Equals(oldRelativePath, targetRelativePath, StringComparison.Ordinal))
        {
            await _cloudFiles.MovePlaceholderAsync(root.LocalPath, oldRelativePath, targetRelativePath, cancellationToken).ConfigureAwait(false);
            if (item.ItemType == CloudItemType.Folder)
            {
                await _items.MoveSubtreeAsync(item.AccountId, oldRelativePath, targetRelativePath, now, cancellationToken).ConfigureAwait(false);
            }
        }
        var placeholder = new CloudFilesPlaceholder(targetRelativePath, CloudFileIdentity.Create(item.Provider, remote.RemoteId), remote.ItemType, remote.LogicalSize, createdUtc, updatedUtc);
        var path = Path.Combine(root.LocalPath, targetRelativePath);
        // Nothing is on disk at the target, so a fresh placeholder is created.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            await _cloudFiles.ApplyPlaceholderAsync(root.LocalPath, placeholder, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Only files have content. Size or ETag decide the result, and Version is compared
            // only when both ETags are null. For example, an ETag that goes from "a" to "b" counts
            // as changed even when the size is the same.
            var contentChanged = item.ItemType == CloudItemType.File
                && (item.LogicalSize != remote.LogicalSize
                    || !string.Equals(item.RemoteETag, remote.ETag, StringComparison.Ordinal)
                    || (item.RemoteETag is null && remote.ETag is null && !string.Equals(item.RemoteVersion, remote.Version, StringComparison.Ordinal)));
            // Pinned files must stay fully local, so the new content is downloaded over the file
            // rather than dehydrating it. A pinned folder has no content and is only updated.
            if ((contentChanged || forceCloud) && remote.ItemType == CloudItemType.File && localState is { PinState: PinState.Pinned })
            {
                await using var stream = await provider.OpenReadAsync(remote.RemoteId, cancellationToken).ConfigureAwait(false);
                // The download lands in a temporary file first, so a failed or cancelled transfer
                // leaves the pinned copy as it was.
                await using var download = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1_048_576, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
                // Cancellation can stop the transfer only while it is writing to the temporary
                // file.
                await stream.CopyToAsync(download, 1_048_576, cancellationToken).ConfigureAwait(false);
                download.Position = 0;
                await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1_048_576, FileOptions.SequentialScan | FileOptions.Asynchronous);
                // CancellationToken.None keeps the overwrite of the pinned file from stopping
                // halfway once the download is complete. FileMode.Create truncates the old content
                // first.
                await download.CopyToAsync(output, 1_048_576, CancellationToken.None).ConfigureAwait(false);
                // The flush puts the bytes on disk before the placeholder metadata is updated,
                // while output is still open.
                await output.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                await _cloudFiles.UpdatePlaceholderAfterUploadAsync(root.LocalPath, placeholder, cancellationToken).ConfigureAwait(false);
            }
            else if (forceCloud && remote.ItemType == CloudItemType.File)
            {
                // ForceCloud on an unpinned file throws away local edits in favour of the cloud
                // metadata.
                await _cloudFiles.DiscardLocalChangesAndUpdatePlaceholderAsync(root.LocalPath, placeholder, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The file is dehydrated only when its content changed, so stale local bytes are
                // dropped. Unchanged files and folders keep their hydration.
                await _cloudFiles.UpdatePlaceholderFromCloudAsync(root.LocalPath, placeholder, dehydrate: contentChanged, cancellationToken).ConfigureAwait(false);
            }
        }
        var pinned = localState is { PinState: PinState.Pinned };
        // Uses the pre-update localState. A null state or zero on-disk data gives CloudOnly. A
        // file with 10 bytes on disk and the same size, ETag and Version gives AvailableLocally.
        // Changed content gives CloudOnly, which matches the dehydration above.
        var hydrated = !pinned
            && (localState?.OnDiskDataSize > 0 && (item.ItemType != CloudItemType.File || (item.LogicalSize == remote.LogicalSize
                && string.Equals(item.RemoteETag, remote.ETag, StringComparison.Ordinal)
                && (item.RemoteETag is not null || remote.ETag is not null || string.Equals(item.RemoteVersion, remote.Version, StringComparison.Ordinal)))));
        // The remote metadata becomes the new baseline. LocalModifiedUtc is cleared, and the
        // stored PinState is kept when no placeholder state was read.
        await _items.UpsertAsync(item with
        {
            RemoteParentId = remote.RemoteParentId,
            RelativePath = targetRelativePath,
            Name = remote.Name,
            ItemType = remote.ItemType,
            LogicalSize = remote.LogicalSize,
            RemoteETag = remote.ETag,
            RemoteVersion = remote.Version,
            RemoteModifiedUtc = remote.ModifiedUtc,
            LocalModifiedUtc = null,
            PlaceholderState = pinned ? PlaceholderState.Pinned : hydrated ? PlaceholderState.AvailableLocally : PlaceholderState.CloudOnly,
            PinState = localState?.PinState ?? item.PinState,
            InSyncState = InSyncState.InSync,
            UpdatedUtc = now,
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteLocalAsync(SyncItem item, SyncRoot root, CancellationToken cancellationToken)
    {
        // Appending the separator keeps a sibling such as "Docs2" from matching "Docs" as a
        // descendant.
        var prefix = item.RelativePath + Path.DirectorySeparatorChar;
        var descendants = (await _items.ListByAccountProviderAsync(item.AccountId, item.Provider, cancellationToken).ConfigureAwait(false))
            .Where(candidate => candidate.RelativePath.Equals(item.RelativePath, StringComparison.OrdinalIgnoreCase)
                || candidate.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => candidate.RelativePath.Count(character => character is '/' or '\\'))
            .ToArray();
        foreach (var descendant in descendants)
        {
            var path = Path.Combine(root.LocalPath, descendant.RelativePath);
            var existsLocally = File.Exists(path) || Directory.Exists(path);
            var state = existsLocally
                ? await _cloudFiles.GetPlaceholderStateAsync(root.LocalPath, descendant.RelativePath, cancellationToken).ConfigureAwait(false)
                : null;
            // This is the same kind of local-change evidence used in ProcessAsync.
            // RecordConflictAsync throws, so the first modified descendant stops the loop before
            // any records are deleted, and placeholders removed earlier in the loop stay removed.
            if (descendant.LocalModifiedUtc is not null
                || descendant.InSyncState != InSyncState.InSync
                || (existsLocally && state is null)
                || state?.InSyncState == InSyncState.NotInSync
                || state?.ModifiedDataSize > 0)
            {
                await RecordConflictAsync(descendant, SyncConflictType.RemoteDeletedLocalModified, cancellationToken).ConfigureAwait(false);
            }
            await _cloudFiles.RemovePlaceholderAsync(root.LocalPath, descendant.RelativePath, cancellationToken).ConfigureAwait(false);
        }
        // A folder drops its whole subtree of records; a file drops only its own record.
        if (item.ItemType == CloudItemType.Folder)
        {
            await _items.DeleteSubtreeAsync(item.AccountId, item.RelativePath, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _items.DeleteAsync(item.Id, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<string?> ResolveRemotePathAsync(SyncItem item, SyncRoot root, ICloudProvider provider, CloudItem remote, CancellationToken cancellationToken)
    {
        // A provider-assigned remote identity survives ordinary rename and parent
        // changes.
        string parentPath;
        // A parent equal to the root's remote id maps to the root itself, so the path has no
        // parent prefix.
        if (string.Equals(remote.RemoteParentId, root.RemoteRootId, StringComparison.Ordinal))
        {
            parentPath = string.Empty;
        }
        else if (!string.IsNullOrWhiteSpace(remote.RemoteParentId))
        {
            var parent = await _items.GetByRemoteIdAsync(item.AccountId, item.Provider, remote.RemoteParentId, cancellationToken).ConfigureAwait(false);
            // Returns null when the parent is unknown or is not a folder, and ProcessAsync treats
            // that as removal from the tree.
            if (parent is not { ItemType: CloudItemType.Folder })
            {
                return null;
            }
            parentPath = parent.RelativePath;
        }
        else
        {
            return null;
        }
        // The whole sibling listing is mapped so that this item's local name is chosen alongside
        // its siblings. SanitizeComponent on the item's own name is the fallback when the listing
        // lacks its remote id.
        var names = WindowsCloudNameMapper.MapChildren(await provider.ListChildrenAsync(remote.RemoteParentId, cancellationToken).ConfigureAwait(false)).GetValueOrDefault(remote.RemoteId)
            ?? WindowsCloudNameMapper.SanitizeComponent(remote.Name, remote.RemoteId);
        return string.IsNullOrEmpty(parentPath) ? names : Path.Combine(parentPath, names);
    }

    /// <summary>
    /// Records the item as InSync without touching disk. For example, a null state gives CloudOnly
    /// and keeps the stored PinState, while a pinned state gives Pinned whatever its on-disk size.
    /// </summary>
    private async Task RestoreStableStateAsync(SyncItem item, CloudFilesPlaceholderState? state, CancellationToken cancellationToken)
    {
        await _items.UpsertAsync(item with
        {
            PlaceholderState = state?.PinState == PinState.Pinned
                ? PlaceholderState.Pinned
                : state?.OnDiskDataSize > 0 ? PlaceholderState.AvailableLocally : PlaceholderState.CloudOnly,
            PinState = state?.PinState ?? item.PinState,
            InSyncState = InSyncState.InSync,
            UpdatedUtc = _time.GetUtcNow(),
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task RecordConflictAsync(SyncItem item, SyncConflictType type, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        // New conflicts are unresolved until the user decides; an item is listed once however
        // often its deferred job meets the conflict again.
        if (!(await _conflicts.ListUnresolvedAsync(item.AccountId, cancellationToken).ConfigureAwait(false)).Any(conflict => conflict.ItemId == item.Id))
            await _conflicts.AddAsync(new SyncConflict(Guid.NewGuid(), item.Id, type, ConflictResolution.Unresolved, item.RelativePath, item.RemoteId, now, null), cancellationToken).ConfigureAwait(false);
        // The item is marked Conflict and NotInSync even when an existing unresolved conflict
        // suppressed the add.
        await _items.UpsertAsync(item with { PlaceholderState = PlaceholderState.Conflict, InSyncState = InSyncState.NotInSync, UpdatedUtc = now }, cancellationToken).ConfigureAwait(false);
        // Always throws, so every caller stops at this point and the job fails with the conflict.
        throw new RemoteSyncConflictException("Local and cloud changes conflict; neither side was overwritten.");
    }

    /// <summary>
    /// Any difference in a stored remote field counts as a remote change. Strings compare with
    /// ordinal equality, and null equals null.
    /// </summary>
    private static bool RemoteMatches(SyncItem item, CloudItem remote) => item.RemoteParentId == remote.RemoteParentId
        && item.Name == remote.Name
        && item.ItemType == remote.ItemType
        && item.LogicalSize == remote.LogicalSize
        && item.RemoteETag == remote.ETag
        && item.RemoteVersion == remote.Version
        && item.RemoteModifiedUtc == remote.ModifiedUtc;

    private static RemoteSyncJobPayload Deserialize(string payloadJson)
    {
        // An empty or whitespace payload is rejected before parsing.
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            throw new InvalidDataException("Remote sync job payload is missing.");
        }
        // The JSON literal null deserializes to null and is rejected. Malformed JSON makes the
        // serializer throw JsonException.
        return JsonSerializer.Deserialize<RemoteSyncJobPayload>(payloadJson)
            ?? throw new InvalidDataException("Remote sync job payload is invalid.");
    }
}
