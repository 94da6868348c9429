/*
 * Compares the tracked sync items of one cloud account with a recursive scan of its local sync
 * root and turns the differences into remote jobs. ReconcileAsync loads the account, root and
 * items and calls ScanAsync for a map of local entries with their placeholder state. It then
 * matches each tracked item to an entry, first by remote id and then by path, and queues rename,
 * move and update jobs. Unmatched plain local entries become new items with "local:" remote ids
 * and upload jobs. Tracked items still unmatched become delete jobs, unless the scan had errors or
 * their count reaches MassDeleteThreshold.
 */
using System.IO.Enumeration;
using System.Text.Json;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;
using Microsoft.Extensions.Logging;

namespace PellaFen.Sync;

/// <summary>
/// Reconciles one enabled cloud account with its local sync root.
/// </summary>
public sealed class LocalReconciliationService : ILocalReconciliationService
{
    /// <summary>
    /// Minimum number of missing tracked items to pause remote deletion for safety.
    /// A complete local scan pauses deletion only for this mass-deletion case, so
    /// a smaller cloud change can still run normally.
    /// </summary>
    public const int MassDeleteThreshold = 50;

    /// <summary>
    /// Matched by IsIgnored against the bare file or folder name, case-insensitively, so
    /// "THUMBS.DB" is skipped too, whether it is a file or a directory.
    /// </summary>
    private static readonly HashSet<string> IgnoredNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini",
        "Thumbs.db"
    };

    /// <summary>
    /// Precompiled log delegate with event id 7001, written with the missing-item count and the
    /// root path when the mass-delete threshold is reached.
    /// </summary>
    private static readonly Action<ILogger, int, string, Exception?> LogMassDeletePaused =
        LoggerMessage.Define<int, string>(
            LogLevel.Warning,
            new EventId(7001, nameof(LogMassDeletePaused)),
            "Potential mass deletion detected: {Count} items beneath {LocalPath}; cloud deletion paused.");

    /// <summary>
    /// Event id 7002; written only when the scan had errors and the missing count stayed below the
    /// threshold, because the mass-delete branch is tested first.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogScanDeletionPaused =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(7002, nameof(LogScanDeletionPaused)),
            "Local scan beneath {LocalPath} was incomplete; cloud deletion paused.");

    private readonly ICloudAccountRepository accountRepository;
    private readonly ISyncRootRepository syncRootRepository;
    private readonly ISyncItemRepository itemRepository;
    private readonly ISyncJobRepository jobRepository;
    private readonly ICloudFilesPlatform cloudFilesPlatform;
    private readonly IFileStabilityChecker stabilityChecker;
    /// <summary>
    /// Every timestamp written by this service comes from here, except file write times, which are
    /// read from disk.
    /// </summary>
    private readonly TimeProvider timeProvider;
    private readonly ILogger<LocalReconciliationService> logger;

    public LocalReconciliationService(
        ICloudAccountRepository accountRepository,
        ISyncRootRepository syncRootRepository,
        ISyncItemRepository itemRepository,
        ISyncJobRepository jobRepository,
        ICloudFilesPlatform cloudFilesPlatform,
        IFileStabilityChecker stabilityChecker,
        TimeProvider timeProvider,
        ILogger<LocalReconciliationService> logger)
    {
        this.accountRepository = accountRepository;
        this.syncRootRepository = syncRootRepository;
        this.itemRepository = itemRepository;
        this.jobRepository = jobRepository;
        this.cloudFilesPlatform = cloudFilesPlatform;
        this.stabilityChecker = stabilityChecker;
        this.timeProvider = timeProvider;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<LocalReconciliationResult> ReconcileAsync(
        Guid accountId,
        CancellationToken cancellationToken)
    {
        // Both the lookup and the IsActive check throw before any scan or write happens, so a
        // rejected account leaves no partial state.
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        if (!account.IsActive)
            throw new InvalidOperationException("Cloud account is not active.");

        var root = await syncRootRepository
            .GetByAccountProviderAsync(account.Id, account.Provider, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud sync root was not found.");
        // The local folder must exist at call time; a root whose drive or folder is gone throws
        // here instead of reporting every item as missing.
        if (!root.IsEnabled || !Directory.Exists(root.LocalPath))
            throw new InvalidOperationException("Cloud sync root is unavailable or disabled.");

        // This snapshot drives the whole pass; later upserts do not change it, so the missing-item
        // query at the end filters on the states read here.
        var originalItems = await itemRepository
            .ListByAccountProviderAsync(account.Id, account.Provider, cancellationToken)
            .ConfigureAwait(false);
        // Folders whose placeholder is AccessRevoked or AccessRevokedWithUnsyncedChanges act as
        // fences. Everything at or beneath them is marked matched and skipped, so no rename, move,
        // update or delete is queued for that subtree.
        var revokedPrefixes = originalItems
            .Where(item => item.PlaceholderState is PlaceholderState.AccessRevoked or PlaceholderState.AccessRevokedWithUnsyncedChanges)
            .Where(item => item.ItemType == CloudItemType.Folder)
            .Select(item => item.RelativePath)
            .ToArray();
        // ToDictionary throws if two tracked items share a relative path that differs only by
        // case. The map is updated as items are re-pathed or created, so parent lookups later in
        // the pass see the new paths.
        var knownByPath = originalItems.ToDictionary(
            item => item.RelativePath,
            StringComparer.OrdinalIgnoreCase);

        // Entries are keyed case-insensitively by relative path; scanHadErrors also covers folders
        // the enumerator could not open.
        var (entries, ignored, scanHadErrors) = await ScanAsync(root, cancellationToken).ConfigureAwait(false);
        // Holds every remote id seen on a placeholder of this account's provider, including ids
        // that appear on several entries.
        var observedRemoteIds = entries.Values
            .Where(entry => entry.PlaceholderState is not null &&
                            string.Equals(
                                entry.PlaceholderState.Identity.Provider,
                                account.Provider,
                                StringComparison.Ordinal))
            .Select(entry => entry.PlaceholderState!.Identity.RemoteId)
            .ToHashSet(StringComparer.Ordinal);
        // Keeps only remote ids carried by exactly one local entry. If two placeholders show the
        // same id, for example after a copy, neither is used for id matching, and the item falls
        // back to path matching.
        var placeholdersByRemote = entries.Values
            .Where(entry => entry.PlaceholderState is not null &&
                            string.Equals(
                                entry.PlaceholderState.Identity.Provider,
                                account.Provider,
                                StringComparison.Ordinal))
            .GroupBy(entry => entry.PlaceholderState!.Identity.RemoteId, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);

        // Items left out of matchedItems become delete candidates. Entries left out of
        // matchedEntries become upload candidates if they are plain files or folders.
        var matchedItems = new HashSet<Guid>();
        var matchedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uploads = 0;
        var updates = 0;
        var renames = 0;
        var moves = 0;
        var deletes = 0;
        var unstable = 0;

        // Shallow items come first, so a renamed parent folder is re-keyed in knownByPath before
        // its children resolve their new parent id.
        foreach (var item in originalItems.OrderBy(value => PathDepth(value.RelativePath)))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An entry found by path counts only if it is not a placeholder or carries this item's
            // own remote id. An entry at "Docs\a.txt" that shows a different remote id is not
            // taken as this item.
            var entry = placeholdersByRemote.GetValueOrDefault(item.RemoteId);
            if (entry is null &&
                entries.TryGetValue(item.RelativePath, out var pathEntry) &&
                (pathEntry.PlaceholderState is null ||
                 string.Equals(
                     pathEntry.PlaceholderState.Identity.RemoteId,
                     item.RemoteId,
                     StringComparison.Ordinal)))
            {
                entry = pathEntry;
            }

            // Revoked items and anything beneath a revoked folder are marked matched, so they are
            // never deleted. Their entry is marked too, so it is not uploaded.
            if (IsRevoked(item) || IsUnderRevokedPath(item.RelativePath, revokedPrefixes))
            {
                matchedItems.Add(item.Id);
                if (entry is not null)
                    matchedEntries.Add(entry.RelativePath);
                continue;
            }

            // No usable entry. If the remote id was seen on duplicate placeholders, the item
            // counts as present rather than deleted; otherwise it stays unmatched and becomes a
            // delete candidate.
            if (entry is null)
            {
                if (observedRemoteIds.Contains(item.RemoteId))
                    matchedItems.Add(item.Id);
                continue;
            }

            matchedItems.Add(item.Id);
            matchedEntries.Add(entry.RelativePath);
            var current = item;
            // File names are compared ordinally, so a case-only rename such as "a.txt" to "A.txt"
            // still queues a rename.
            var renamed = !string.Equals(
                Path.GetFileName(item.RelativePath),
                Path.GetFileName(entry.RelativePath),
                StringComparison.Ordinal);
            // Both parent paths are empty at the root, so root-level items compare equal here.
            var oldParentPath = Path.GetDirectoryName(item.RelativePath) ?? string.Empty;
            var newParentPath = Path.GetDirectoryName(entry.RelativePath) ?? string.Empty;
            var newParentRemoteId = ResolveParentRemoteId(newParentPath, root, knownByPath, entries);
            // A move needs the parent path to differ case-insensitively and the resolved parent
            // remote id to differ. A folder path that changes only in case is therefore not a
            // move.
            var moved = !string.Equals(oldParentPath, newParentPath, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(item.RemoteParentId, newParentRemoteId, StringComparison.Ordinal);

            // The path is compared ordinally, so a case-only change in a parent folder still
            // rewrites the row. Its sync state is reset only if a rename or move was detected.
            if (!string.Equals(item.RelativePath, entry.RelativePath, StringComparison.Ordinal))
            {
                var changed = renamed || moved;
                current = item with
                {
                    RelativePath = entry.RelativePath,
                    Name = Path.GetFileName(entry.RelativePath),
                    PlaceholderState = changed ? PlaceholderState.NotInSync : item.PlaceholderState,
                    InSyncState = changed ? Domain.InSyncState.NotInSync : item.InSyncState,
                    LocalModifiedUtc = changed ? timeProvider.GetUtcNow() : item.LocalModifiedUtc,
                    UpdatedUtc = timeProvider.GetUtcNow()
                };
                await itemRepository.UpsertAsync(current, cancellationToken).ConfigureAwait(false);
                // The old key is removed before the new key is added, so deeper items in this loop
                // resolve their parent under the new path.
                knownByPath.Remove(item.RelativePath);
                knownByPath[current.RelativePath] = current;
            }

            // At the root the parent path is empty and is sent as null.
            var payload = new LocalSyncJobPayload(
                current.RelativePath,
                string.IsNullOrEmpty(newParentPath) ? null : newParentPath,
                current.Name);

            // An item can get both a rename and a move job. The counters rise only when the
            // repository reports that a job was enqueued.
            if (renamed && await QueueAsync(current, SyncJobOperation.RenameRemote, payload, cancellationToken)
                    .ConfigureAwait(false))
                renames++;
            if (moved && await QueueAsync(current, SyncJobOperation.MoveRemote, payload, cancellationToken)
                    .ConfigureAwait(false))
                moves++;

            // Content counts as changed when the entry is not a placeholder, is not InSync, or
            // reports modified data beyond zero bytes.
            var localContentDiffers = entry.PlaceholderState is null ||
                                      entry.PlaceholderState.InSyncState != Domain.InSyncState.InSync ||
                                      entry.PlaceholderState.ModifiedDataSize > 0;
            // Updates are only for files that already have a real remote id. "local:" rows are
            // still waiting for their upload, and rows marked Deleted are skipped.
            if (!current.RemoteId.StartsWith("local:", StringComparison.Ordinal) &&
                current.ItemType == CloudItemType.File &&
                current.PlaceholderState != PlaceholderState.Deleted &&
                localContentDiffers)
            {
                // An unstable file is counted and left for a later call. Any rename or move for it
                // has already been queued above.
                if (!await stabilityChecker.IsStableAsync(entry.FullPath, cancellationToken)
                        .ConfigureAwait(false))
                {
                    unstable++;
                    continue;
                }

                // A row that changed during the wait, for example by a conflict decision, is left
                // to a later pass rather than overwritten with the copy read at the start.
                if (await itemRepository.GetAsync(current.Id, cancellationToken).ConfigureAwait(false) != current)
                    continue;

                // Reads the file's last write time as UTC and marks the row NotInSync. The row is
                // saved before the job is queued, so the state persists even if no job is added.
                var localInfo = new FileInfo(entry.FullPath);
                current = current with
                {
                    LocalModifiedUtc = new DateTimeOffset(localInfo.LastWriteTimeUtc, TimeSpan.Zero),
                    PlaceholderState = PlaceholderState.NotInSync,
                    InSyncState = Domain.InSyncState.NotInSync,
                    UpdatedUtc = timeProvider.GetUtcNow()
                };
                await itemRepository.UpsertAsync(current, cancellationToken).ConfigureAwait(false);
                if (await QueueAsync(current, SyncJobOperation.UpdateRemote, payload, cancellationToken)
                        .ConfigureAwait(false))
                    updates++;
            }
        }

        // Only plain entries that nothing matched, outside revoked folders, are uploaded.
        // Placeholders that nothing matched are neither uploaded nor tracked. Shallow entries come
        // first, so a new folder is added to knownByPath before its children look it up.
        foreach (var entry in entries.Values
                     .Where(value => !matchedEntries.Contains(value.RelativePath) &&
                                     value.PlaceholderState is null &&
                                     !IsUnderRevokedPath(value.RelativePath, revokedPrefixes))
                     .OrderBy(value => PathDepth(value.RelativePath))
                     .ThenByDescending(value => value.ItemType))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only files are checked for stability; folders are uploaded directly.
            if (entry.ItemType == CloudItemType.File &&
                !await stabilityChecker.IsStableAsync(entry.FullPath, cancellationToken).ConfigureAwait(false))
            {
                unstable++;
                continue;
            }

            var parentPath = Path.GetDirectoryName(entry.RelativePath) ?? string.Empty;
            var parentRemoteId = ResolveParentRemoteId(parentPath, root, knownByPath, entries);
            // If a non-root parent has no known or placeholder remote id, the entry is skipped. A
            // new folder created earlier in this loop resolves to its "local:" id, so its children
            // are not skipped.
            if (!string.IsNullOrEmpty(parentPath) && parentRemoteId is null)
                continue;

            var now = timeProvider.GetUtcNow();
            var localId = Guid.NewGuid();
            // The "local:" prefix plus a 32-digit Guid marks the item as not yet uploaded. Size is
            // the file length, or 0 for folders, and the modified time is the disk write time for
            // files or now for folders.
            var item = new SyncItem(
                localId,
                account.Id,
                account.Provider,
                $"local:{localId:N}",
                parentRemoteId,
                entry.RelativePath,
                Path.GetFileName(entry.RelativePath),
                entry.ItemType,
                entry.ItemType == CloudItemType.File ? new FileInfo(entry.FullPath).Length : 0,
                null,
                null,
                null,
                entry.ItemType == CloudItemType.File
                    ? new DateTimeOffset(File.GetLastWriteTimeUtc(entry.FullPath), TimeSpan.Zero)
                    : now,
                PlaceholderState.NotInSync,
                PinState.Unspecified,
                Domain.InSyncState.NotInSync,
                now,
                now);
            await itemRepository.UpsertAsync(item, cancellationToken).ConfigureAwait(false);
            // The new item is keyed by its path so that deeper new entries can resolve it as their
            // parent.
            knownByPath[item.RelativePath] = item;
            matchedItems.Add(item.Id);
            if (await QueueAsync(
                    item,
                    SyncJobOperation.Upload,
                    new LocalSyncJobPayload(
                        item.RelativePath,
                        string.IsNullOrEmpty(parentPath) ? null : parentPath,
                        item.Name),
                    cancellationToken).ConfigureAwait(false))
                uploads++;
        }

        // Missing items are tracked, non-deleted, non-revoked, already-uploaded items that were
        // synced once and that no local entry matched.
        var missing = originalItems
            .Where(item => !matchedItems.Contains(item.Id) &&
                           item.InSyncState != Domain.InSyncState.Unknown &&
                           item.PlaceholderState != PlaceholderState.Deleted &&
                           !IsRevoked(item) &&
                           !IsUnderRevokedPath(item.RelativePath, revokedPrefixes) &&
                           !item.RemoteId.StartsWith("local:", StringComparison.Ordinal))
            .ToArray();
        // With a complete scan, 49 missing items still queue deletes but 50 pause them. The
        // missing count is reported either way.
        var deletionPaused = scanHadErrors || missing.Length >= MassDeleteThreshold;
        // If both the threshold and scan errors apply, only the mass-deletion warning is logged.
        if (missing.Length >= MassDeleteThreshold)
        {
            LogMassDeletePaused(logger, missing.Length, root.LocalPath, null);
        }
        else if (scanHadErrors)
        {
            LogScanDeletionPaused(logger, root.LocalPath, null);
        }
        else
        {
            // Only the topmost missing folder gets a delete job. If "A" and "A\b.txt" are both
            // missing, only "A" is queued.
            var missingFolders = missing
                .Where(item => item.ItemType == CloudItemType.Folder)
                .Select(item => item.RelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Deepest items are queued first, so children would be deleted before the folders
            // above them.
            foreach (var missingItem in missing
                         .Where(item => !HasMissingAncestor(item.RelativePath, missingFolders))
                         .OrderByDescending(item => PathDepth(item.RelativePath)))
            {
                // The row is marked NotInSync with the current time before its DeleteRemote job is
                // queued.
                var item = missingItem with
                {
                    LocalModifiedUtc = timeProvider.GetUtcNow(),
                    PlaceholderState = PlaceholderState.NotInSync,
                    InSyncState = Domain.InSyncState.NotInSync,
                    UpdatedUtc = timeProvider.GetUtcNow()
                };
                await itemRepository.UpsertAsync(item, cancellationToken).ConfigureAwait(false);
                if (await QueueAsync(
                        item,
                        SyncJobOperation.DeleteRemote,
                        new LocalSyncJobPayload(item.RelativePath, null, null),
                        cancellationToken).ConfigureAwait(false))
                    deletes++;
            }
        }

        // entries.Count counts only scanned entries that were not ignored or failed.
        return new LocalReconciliationResult(
            root.LocalPath,
            entries.Count,
            uploads,
            updates,
            renames,
            moves,
            deletes,
            unstable,
            ignored,
            missing.Length,
            deletionPaused);
    }

    private async Task<(Dictionary<string, LocalEntry> Entries, int Ignored, bool HadErrors)>
        ScanAsync(
            SyncRoot root,
            CancellationToken cancellationToken)
    {
        // Keys are relative paths compared case-insensitively, matching the lookups in
        // ReconcileAsync.
        var entries = new Dictionary<string, LocalEntry>(StringComparer.OrdinalIgnoreCase);
        var ignored = 0;
        var hadErrors = false;
        // A folder that cannot be opened while recursing is counted as ignored too; the
        // enumerator goes on past it.
        using var scan = new ScanEnumerator(root.LocalPath);
        // AttributesToSkip is 0, so hidden and system items are returned too. An ignored folder is
        // still recursed into, and its children are judged by their own names.
        while (scan.MoveNext())
        {
            var fullPath = scan.Current;
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(fullPath);
            FileAttributes attributes;
            try
            {
                // An item that vanishes or is locked between enumeration and this read is counted
                // as ignored and marks the scan as errored, which pauses remote deletion.
                attributes = File.GetAttributes(fullPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                ignored++;
                hadErrors = true;
                continue;
            }

            // Ignored names count toward Ignored but do not mark the scan as errored.
            if (IsIgnored(name, attributes.HasFlag(FileAttributes.Directory)))
            {
                ignored++;
                continue;
            }

            // The relative path uses the separators of the enumerated full path, which PathDepth
            // and IsUnderRevokedPath both accept.
            var relativePath = Path.GetRelativePath(root.LocalPath, fullPath);
            CloudFilesPlaceholderState? placeholderState;
            try
            {
                // ReconcileAsync treats a null result as a plain local file or folder that can be
                // uploaded.
                placeholderState = await cloudFilesPlatform
                    .GetPlaceholderStateAsync(root.LocalPath, relativePath, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                ignored++;
                hadErrors = true;
                continue;
            }
            entries[relativePath] = new LocalEntry(
                relativePath,
                fullPath,
                attributes.HasFlag(FileAttributes.Directory) ? CloudItemType.Folder : CloudItemType.File,
                placeholderState);
        }

        // Folders the enumerator could not open are added to the ignored count and also mark the
        // scan as errored.
        ignored += scan.Errors;
        return (entries, ignored, hadErrors || scan.Errors > 0);
    }

    /// <summary>
    /// Serializes the payload to JSON and returns the repository's result, which callers use to
    /// decide whether to count the job.
    /// </summary>
    private async Task<bool> QueueAsync(
        SyncItem item,
        SyncJobOperation operation,
        LocalSyncJobPayload payload,
        CancellationToken cancellationToken)
    {
        var job = SyncJob.Create(
            operation,
            item.Id,
            item.AccountId,
            JsonSerializer.Serialize(payload),
            timeProvider.GetUtcNow());
        return await jobRepository.EnqueueIfNotActiveAsync(job, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves in this order: the root remote id for an empty path, then a tracked item's RemoteId
    /// (which may be a "local:" id), then the identity of a scanned placeholder. Otherwise it
    /// returns null.
    /// </summary>
    private static string? ResolveParentRemoteId(
        string parentRelativePath,
        SyncRoot root,
        IReadOnlyDictionary<string, SyncItem> knownByPath,
        IReadOnlyDictionary<string, LocalEntry> entries)
    {
        if (string.IsNullOrEmpty(parentRelativePath))
            return root.RemoteRootId;
        if (knownByPath.TryGetValue(parentRelativePath, out var known))
            return known.RemoteId;
        if (entries.TryGetValue(parentRelativePath, out var entry))
            return entry.PlaceholderState?.Identity.RemoteId;

        return null;
    }

    /// <summary>
    /// Walks up the parents only, not the item itself. For "A\B\c.txt" it checks "A\B" and then
    /// "A".
    /// </summary>
    private static bool HasMissingAncestor(
        string relativePath,
        HashSet<string> missingFolders)
    {
        for (var parent = Path.GetDirectoryName(relativePath);
             !string.IsNullOrEmpty(parent);
             parent = Path.GetDirectoryName(parent))
        {
            if (missingFolders.Contains(parent))
                return true;
        }

        return false;
    }

    private static bool IsRevoked(SyncItem item)
    {
        return item.PlaceholderState is PlaceholderState.AccessRevoked or PlaceholderState.AccessRevokedWithUnsyncedChanges;
    }

    /// <summary>
    /// A prefix covers itself and paths beneath it plus a separator, so "Docs" covers "Docs\x" but
    /// not "Docs2\x". Trailing separators on the prefix are trimmed first.
    /// </summary>
    private static bool IsUnderRevokedPath(string relativePath, IReadOnlyList<string> prefixes)
    {
        return prefixes.Any(prefix =>
            string.Equals(relativePath, prefix, StringComparison.OrdinalIgnoreCase) ||
            relativePath.StartsWith(
                prefix.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Names in the set and names starting with "~$" are ignored for files and folders alike. The
    /// ".tmp" and ".temp" endings apply only to files.
    /// </summary>
    private static bool IsIgnored(string name, bool isDirectory)
    {
        if (IgnoredNames.Contains(name))
            return true;
        if (name.StartsWith("~$", StringComparison.Ordinal))
            return true;
        return !isDirectory &&
               (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(".temp", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts both separator kinds, so "A\B\c.txt" has depth 2 and a root-level name has depth 0.
    /// </summary>
    private static int PathDepth(string path)
    {
        return path.Count(character => character is '/' or '\\');
    }

    private sealed class ScanEnumerator(string rootPath)
        : FileSystemEnumerator<string>(rootPath, new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
    {
        public int Errors { get; private set; }

        // Returns the full path built from the root exactly as it was passed in, so
        // Path.GetRelativePath can strip it.
        protected override string TransformEntry(ref FileSystemEntry entry) => entry.ToSpecifiedFullPath();

        // Counts every error, whatever its code, and keeps enumerating; the count feeds the
        // ignored total and the errored flag.
        protected override bool ContinueOnError(int error)
        {
            Errors++;
            return true;
        }
    }

    /// <summary>
    /// One scanned item: its path relative to the root, its full path, whether it is a folder, and
    /// its placeholder state, which may be null.
    /// </summary>
    private sealed record LocalEntry(
        string RelativePath,
        string FullPath,
        CloudItemType ItemType,
        CloudFilesPlaceholderState? PlaceholderState);
}
