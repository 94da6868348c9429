/*
 * Resolves one unresolved sync conflict by the user's choice. The conflict is looked up among the
 * account's unresolved ones, its item and matching sync root are loaded, and the item's local path
 * is confined to that root. Keep Both first copies the local file to a free name beside it. The
 * item's active jobs are then cancelled, the item record is rewritten and jobs are queued for the
 * chosen side. The conflict is marked resolved only as the last step, so an exception earlier
 * leaves it listed, though a copy or cancellation already done stays.
 */
using System.Text.Json;
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

/// <summary>
/// LocalPath carries the item's path relative to the sync root, not a full path; PreservedCopyPath
/// is also root-relative and is null unless Keep Both made a copy.
/// </summary>
public sealed record ConflictResolutionResult(
    Guid ConflictId,
    ConflictResolution Resolution,
    string LocalPath,
    string? PreservedCopyPath);

/// <summary>
/// Applies the user's explicit conflict decision without silent overwrite.
/// </summary>
public sealed class ConflictResolutionService : IConflictResolutionService
{
    private readonly ISyncConflictRepository _conflictRepository;
    private readonly ISyncItemRepository _itemRepository;
    private readonly ISyncRootRepository _syncRootRepository;
    private readonly ISyncJobRepository _jobRepository;
    private readonly ICloudProviderFactory _providerFactory;
    private readonly TimeProvider _timeProvider;

    public ConflictResolutionService(
        ISyncConflictRepository conflictRepository,
        ISyncItemRepository itemRepository,
        ISyncRootRepository syncRootRepository,
        ISyncJobRepository jobRepository,
        ICloudProviderFactory providerFactory,
        TimeProvider timeProvider)
    {
        _conflictRepository = conflictRepository;
        _itemRepository = itemRepository;
        _syncRootRepository = syncRootRepository;
        _jobRepository = jobRepository;
        _providerFactory = providerFactory;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Returns the repository's unresolved list as is; ResolveAsync searches the same list, so only
    /// a conflict listed here can be resolved.
    /// </summary>
    public Task<IReadOnlyList<SyncConflict>> ListAsync(Guid accountId, CancellationToken cancellationToken) =>
        _conflictRepository.ListUnresolvedAsync(accountId, cancellationToken);

    public async Task<ConflictResolutionResult> ResolveAsync(
        Guid accountId,
        Guid conflictId,
        ConflictResolution resolution,
        CancellationToken cancellationToken)
    {
        if (resolution == ConflictResolution.Unresolved)
        {
            throw new ArgumentException("Choose Keep Local, Keep Cloud, or Keep Both.", nameof(resolution));
        }

        // A conflict already resolved is absent from the unresolved list, so a second call with
        // the same id fails here as not found; SingleOrDefault also throws if the list holds the
        // id twice.
        var conflict = (await _conflictRepository.ListUnresolvedAsync(accountId, cancellationToken).ConfigureAwait(false))
            .SingleOrDefault(value => value.Id == conflictId)
            ?? throw new InvalidOperationException("The unresolved conflict was not found.");
        var item = await _itemRepository.GetAsync(conflict.ItemId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The conflicted sync item was not found.");
        // The root is found from the item's own account and provider, not from the accountId
        // argument.
        var root = await _syncRootRepository
            .GetByAccountProviderAsync(item.AccountId, item.Provider, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("The cloud sync root was not found.");

        // Resolving the path first means an escaping path throws before any file is copied or job
        // cancelled.
        var fullPath = ResolvePath(root.LocalPath, item.RelativePath);
        string? preservedCopy = null;
        if (resolution == ConflictResolution.KeepBoth)
        {
            // Folders and a missing local file are refused before the copy and before job
            // cancellation, so a refused Keep Both changes nothing.
            if (item.ItemType != CloudItemType.File || !File.Exists(fullPath))
            {
                throw new IOException("Keep Both currently requires an available local file.");
            }

            // The copy is made before the cloud version is restored, so the local content survives
            // the cloud update queued below. overwrite: false makes a name taken in the meantime fail
            // rather than be replaced.
            preservedCopy = CreateConflictCopy(fullPath, _timeProvider.GetUtcNow());
            File.Copy(fullPath, preservedCopy, overwrite: false);
        }

        // The jobs deferred by the conflict are superseded by the decision, once Keep Both can no
        // longer refuse it.
        await _jobRepository.CancelActiveForItemsAsync(
            [item.Id],
            Enum.GetValues<SyncJobOperation>(),
            "Superseded by the conflict decision.",
            _timeProvider.GetUtcNow(),
            cancellationToken).ConfigureAwait(false);

        // Keep Cloud and Keep Both share the else branch: the item becomes an online-only
        // placeholder and a placeholder update that forces the cloud copy drops the local content.
        if (resolution == ConflictResolution.KeepLocal)
        {
            await QueueKeepLocalAsync(item, root, fullPath, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The record keeps its remote metadata and drops only the local timestamp while being
            // marked online-only and in sync.
            await _itemRepository.UpsertAsync(
                item with
                {
                    LocalModifiedUtc = null,
                    PlaceholderState = PlaceholderState.CloudOnly,
                    InSyncState = InSyncState.InSync,
                    UpdatedUtc = _timeProvider.GetUtcNow()
                },
                cancellationToken).ConfigureAwait(false);
            // The job is built from the original item, which the with-expression above left
            // unchanged, and its payload carries the item's RemoteId.
            await _jobRepository.EnqueueRemoteChangeIfNotActiveAsync(
                SyncJob.Create(
                    SyncJobOperation.UpdatePlaceholder,
                    item.Id,
                    item.AccountId,
                    JsonSerializer.Serialize(new RemoteSyncJobPayload(item.RemoteId, false, true)),
                    _timeProvider.GetUtcNow()),
                cancellationToken).ConfigureAwait(false);
        }

        await _conflictRepository.ResolveAsync(conflict.Id, resolution, _timeProvider.GetUtcNow(), cancellationToken)
            .ConfigureAwait(false);

        // The copy is reported relative to the root: root C:\Sync and copy C:\Sync\Docs\report
        // (Conflict - PC - yyyy-MM-dd).txt give Docs\report (Conflict - PC - yyyy-MM-dd).txt.
        return new ConflictResolutionResult(
            conflict.Id,
            resolution,
            item.RelativePath,
            preservedCopy is null ? null : Path.GetRelativePath(root.LocalPath, preservedCopy));
    }

    /// <summary>
    /// Makes the local side win. It checks the local path still exists, authenticates and fetches
    /// the cloud item by RemoteId; with no cloud item the record is re-created as a new local item
    /// with an upload job, otherwise it adopts the cloud's current metadata and queues content,
    /// rename and move jobs as needed.
    /// </summary>
    private async Task QueueKeepLocalAsync(
        SyncItem item,
        SyncRoot root,
        string fullPath,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
        {
            throw new FileNotFoundException("The local conflict copy no longer exists.", fullPath);
        }

        var provider = _providerFactory.Create(item.Provider);
        await provider.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        var remote = await provider.GetItemAsync(item.RemoteId, cancellationToken).ConfigureAwait(false);
        var now = _timeProvider.GetUtcNow();
        if (remote is null)
        {
            // With no cloud item left, the stored remote identity is dropped: RemoteId becomes
            // "local:" plus a 32-digit hex Guid, and ETag, version and remote time are cleared.
            var restored = item with
            {
                RemoteId = "local:" + Guid.NewGuid().ToString("N"),
                RemoteETag = null,
                RemoteVersion = null,
                RemoteModifiedUtc = null,
                LocalModifiedUtc = now,
                PlaceholderState = PlaceholderState.AvailableLocally,
                InSyncState = InSyncState.NotInSync,
                UpdatedUtc = now
            };
            await _itemRepository.UpsertAsync(restored, cancellationToken).ConfigureAwait(false);
            // A top-level item such as "a.txt" has an empty directory name and gets a null parent;
            // "Docs/a.txt" gets parent "Docs" and name "a.txt".
            var restoredParent = Path.GetDirectoryName(item.RelativePath) ?? string.Empty;
            var localPayload = new LocalSyncJobPayload(
                item.RelativePath,
                string.IsNullOrEmpty(restoredParent) ? null : restoredParent,
                Path.GetFileName(item.RelativePath));
            await _jobRepository.EnqueueIfNotActiveAsync(
                SyncJob.Create(
                    SyncJobOperation.Upload,
                    item.Id,
                    item.AccountId,
                    JsonSerializer.Serialize(localPayload),
                    now),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var targetName = Path.GetFileName(item.RelativePath);
        var targetParentPath = Path.GetDirectoryName(item.RelativePath) ?? string.Empty;
        // A top-level item uses the root's remote id; otherwise the stored item at the parent path
        // supplies its RemoteId, and a missing item or null RemoteId throws before the baseline is
        // written.
        var targetParentId = string.IsNullOrEmpty(targetParentPath)
            ? root.RemoteRootId
            : (await _itemRepository.GetByRelativePathAsync(item.AccountId, targetParentPath, cancellationToken)
                .ConfigureAwait(false))?.RemoteId
              ?? throw new IOException("The local conflict parent is not synchronized yet.");
        // The baseline records the cloud item's current parent, size, ETag, version and time while
        // flagging the local side as modified and not in sync.
        var baseline = item with
        {
            RemoteParentId = remote.RemoteParentId,
            LogicalSize = remote.LogicalSize,
            RemoteETag = remote.ETag,
            RemoteVersion = remote.Version,
            RemoteModifiedUtc = remote.ModifiedUtc,
            LocalModifiedUtc = now,
            PlaceholderState = PlaceholderState.AvailableLocally,
            InSyncState = InSyncState.NotInSync,
            UpdatedUtc = now
        };
        await _itemRepository.UpsertAsync(baseline, cancellationToken).ConfigureAwait(false);

        var remotePayload = new LocalSyncJobPayload(
            item.RelativePath,
            string.IsNullOrEmpty(targetParentPath) ? null : targetParentPath,
            targetName);
        // Only files carry content to upload, over the cloud copy. Rename and move are queued on
        // their own only when the cloud name or parent differs, compared case-sensitively.
        if (item.ItemType == CloudItemType.File)
        {
            await EnqueueAsync(
                SyncJobOperation.UpdateRemote,
                item,
                remotePayload,
                now,
                cancellationToken).ConfigureAwait(false);
        }

        // Ordinal comparison means a case-only difference such as "Report.txt" against
        // "report.txt" still queues a rename.
        if (!string.Equals(remote.Name, targetName, StringComparison.Ordinal))
        {
            await EnqueueAsync(SyncJobOperation.RenameRemote, item, remotePayload, now, cancellationToken).ConfigureAwait(false);
        }

        // Any difference between the fetched cloud parent and the id derived from the local path,
        // including a null on one side, queues a move.
        if (!string.Equals(remote.RemoteParentId, targetParentId, StringComparison.Ordinal))
        {
            await EnqueueAsync(SyncJobOperation.MoveRemote, item, remotePayload, now, cancellationToken).ConfigureAwait(false);
        }

        // A directory restore is complete immediately when the cloud item
        // already has the same name and parent.
        if (item.ItemType == CloudItemType.Folder
            && string.Equals(remote.Name, targetName, StringComparison.Ordinal)
            && string.Equals(remote.RemoteParentId, targetParentId, StringComparison.Ordinal))
        {
            // Overwrites the baseline just written; a folder that needs a rename or move keeps its
            // NotInSync baseline here.
            await _itemRepository.UpsertAsync(
                baseline with
                {
                    LocalModifiedUtc = null,
                    PlaceholderState = PlaceholderState.CloudOnly,
                    InSyncState = InSyncState.InSync
                },
                cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task EnqueueAsync(
        SyncJobOperation operation,
        SyncItem item,
        LocalSyncJobPayload payload,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        await _jobRepository.EnqueueIfNotActiveAsync(
            SyncJob.Create(
                operation,
                item.Id,
                item.AccountId,
                JsonSerializer.Serialize(payload),
                now),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a free name beside the file from its stem, the sanitized machine name and the date of
    /// now. For C:\Sync\report.docx on machine PC it tries "report (Conflict - PC -
    /// yyyy-MM-dd).docx", then "(1)" up to "(999)" before the extension, skipping names held by a
    /// file or a directory, and throws once all 1000 are taken.
    /// </summary>
    private static string CreateConflictCopy(string fullPath, DateTimeOffset now)
    {
        var parent = Path.GetDirectoryName(fullPath);
        var extension = Path.GetExtension(fullPath);
        var stem = Path.GetFileNameWithoutExtension(fullPath);
        var machine = WindowsCloudNameMapper.SanitizeComponent(Environment.MachineName, "machine");
        var baseName = $"{stem} (Conflict - {machine} - {now:yyyy-MM-dd})";

        for (var index = 0; index < 1000; index++)
        {
            var name = index == 0
                ? baseName + extension
                : $"{baseName} ({index}){extension}";
            // parent is not null here because ResolvePath only returns paths strictly inside the
            // root.
            var candidate = Path.Combine(parent!, name);
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("A unique conflict copy name could not be allocated.");
    }

    /// <summary>
    /// Requires the normalized result to lie strictly inside the root. With root C:\Sync,
    /// "..\Other\a.txt" becomes C:\Other\a.txt and throws; the appended separator keeps
    /// C:\SyncOld\a.txt from passing as inside C:\Sync; an empty relative path resolves to the root
    /// itself and throws too. The prefix check ignores case.
    /// </summary>
    private static string ResolvePath(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        var rootWithSeparator = Path.EndsInDirectorySeparator(fullRoot)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        if (Path.IsPathRooted(relativePath)
            || !fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Conflict path escapes the sync root.");
        }

        return fullPath;
    }
}
