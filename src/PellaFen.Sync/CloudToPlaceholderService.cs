/*
 * Projects a cloud account's remote folder tree onto the local disk as Cloud Files placeholders.
 * ProjectAsync checks the account, takes a fresh changes cursor, and stores, registers and
 * connects the sync root. It then walks the remote tree breadth-first from the remote root,
 * comparing each child with its stored record and skipping, moving or applying its placeholder.
 * Each written item is stored as a NotInSync record, then the platform calls run, then the record
 * is stored again as InSync. Only a walk in which no folder was hidden or failed removes records
 * that are missing from the tree, deepest paths first. CanReplacePlaceholder stops both updates
 * and removals from touching items that hold local data.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;
using Microsoft.Extensions.Logging;

namespace PellaFen.Sync;

/// <summary>
/// Keeps no mutable state between calls; all walk state lives in locals of ProjectAsync.
/// </summary>
public sealed class CloudToPlaceholderService : ICloudToPlaceholderService
{
    /// <summary>
    /// Passed with every sync root registration; a different value would register roots under a
    /// different provider identity.
    /// </summary>
    internal static readonly Guid ProviderGuid = new("7550F9B5-4AC8-48C7-91E8-9D5695985D80");
    /// <summary>
    /// Defined once through LoggerMessage.Define so each call skips parsing the template; event ids
    /// 4001 to 4003 tell the three warnings apart.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogUnsafeUpdate =
        LoggerMessage.Define<string>(LogLevel.Warning, new EventId(4001, nameof(LogUnsafeUpdate)), "Skipped cloud metadata update for {RemoteId}; local item is not safely replaceable.");
    private static readonly Action<ILogger, string, string, Exception?> LogProjectionFailure =
        LoggerMessage.Define<string, string>(LogLevel.Warning, new EventId(4002, nameof(LogProjectionFailure)), "Could not project cloud item {RemoteId} to {RelativePath}.");
    private static readonly Action<ILogger, string, Exception?> LogRemovalFailure =
        LoggerMessage.Define<string>(LogLevel.Warning, new EventId(4003, nameof(LogRemovalFailure)), "Could not remove stale placeholder {RelativePath}.");

    /// <summary>
    /// Stored per account and provider; anything that reads the stored cursor must use this same
    /// key.
    /// </summary>
    public const string ChangesCursorStateKey = "changes.cursor";

    /// <summary>
    /// Sent with the sync root registration together with the display name.
    /// </summary>
    internal const string ProviderVersion = "1.0.1";

    private readonly ICloudAccountRepository _accountRepository;
    private readonly ISyncRootRepository _syncRootRepository;
    private readonly ISyncItemRepository _itemRepository;
    private readonly IProviderStateRepository _providerStateRepository;
    private readonly ICloudProviderFactory _providerFactory;
    private readonly ICloudFilesPlatform _cloudFilesPlatform;
    private readonly IAccessAuthorizationService _authorizationService;
    private readonly INamespaceAuthorizationService _namespaceAuthorizationService;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<CloudToPlaceholderService> _logger;

    public CloudToPlaceholderService(
        ICloudAccountRepository accountRepository,
        ISyncRootRepository syncRootRepository,
        ISyncItemRepository itemRepository,
        IProviderStateRepository providerStateRepository,
        ICloudProviderFactory providerFactory,
        ICloudFilesPlatform cloudFilesPlatform,
        IAccessAuthorizationService authorizationService,
        INamespaceAuthorizationService namespaceAuthorizationService,
        TimeProvider timeProvider,
        ILogger<CloudToPlaceholderService> logger)
    {
        _accountRepository = accountRepository;
        _syncRootRepository = syncRootRepository;
        _itemRepository = itemRepository;
        _providerStateRepository = providerStateRepository;
        _providerFactory = providerFactory;
        _cloudFilesPlatform = cloudFilesPlatform;
        _authorizationService = authorizationService;
        _namespaceAuthorizationService = namespaceAuthorizationService;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Requires a non-blank LocalPath and RemoteRootId and an existing, active account, and throws
    /// otherwise. The result carries counts for listed, applied, unchanged, removed, preserved,
    /// failed and hidden items.
    /// </summary>
    public async Task<CloudProjectionResult> ProjectAsync(
        CloudProjectionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.LocalPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.RemoteRootId);
        // A relative LocalPath resolves against the process's current directory.
        var localPath = Path.GetFullPath(request.LocalPath);

        var account = await _accountRepository.GetAsync(request.AccountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        if (!account.IsActive)
        {
            throw new InvalidOperationException("Cloud account is not active.");
        }

        var provider = _providerFactory.Create(account.Provider);
        await provider.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        // A null cursor asks for changes with no prior cursor. Only NextCursor is used from the
        // result, and it is requested before the tree walk begins.
        var changes = await provider.GetChangesAsync(null, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(changes.NextCursor))
        {
            throw new InvalidDataException("Cloud provider did not return an incremental changes cursor.");
        }

        var timestamp = _timeProvider.GetUtcNow();
        var existingRoot = await _syncRootRepository.GetByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        // An existing root keeps its stored LocalPath and RemoteRootId, so the request's values
        // only matter the first time a root is created for this account and provider.
        var syncRoot = existingRoot is null
            ? new SyncRoot(Guid.NewGuid(), account.Id, account.Provider, localPath, request.RemoteRootId, true, timestamp, timestamp)
            : existingRoot with
            {
                IsEnabled = true,
                UpdatedUtc = timestamp,
            };

        // The root record is stored before the platform registration and connection, which both
        // use the root's LocalPath.
        await _syncRootRepository.UpsertAsync(syncRoot, cancellationToken).ConfigureAwait(false);
        await _cloudFilesPlatform.RegisterAsync(new CloudFilesSyncRootRegistration(syncRoot.LocalPath, "PellaFen", ProviderVersion, ProviderGuid), cancellationToken).ConfigureAwait(false);
        await _cloudFilesPlatform.ConnectAsync(syncRoot.LocalPath, cancellationToken).ConfigureAwait(false);

        // This snapshot is taken before the walk, so records written during the walk are not in
        // it; later it is compared with seenRemoteIds to find items that vanished remotely.
        var previouslyKnown = await _itemRepository.ListByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        var seenRemoteIds = new HashSet<string>(StringComparer.Ordinal);
        // Each entry pairs a folder's remote id with its path under the sync root. The root's path
        // is empty, so its children sit at the top level.
        var queue = new Queue<(string RemoteId, string RelativeParentPath)>();
        queue.Enqueue((syncRoot.RemoteRootId, string.Empty));
        // Guards against listing the same folder id twice if it shows up under more than one
        // parent.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        int metadataItems = 0;
        int applied = 0;
        int unchanged = 0;
        int failures = 0;
        int hidden = 0;
        bool complete = true;
        while (queue.TryDequeue(out var folder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!visited.Add(folder.RemoteId)) continue;
            var children = await provider.ListChildrenAsync(folder.RemoteId, cancellationToken).ConfigureAwait(false);
            // The mapped names are keyed by remote id and are used for both the sort and the local
            // path. Sorting by ItemType enum order, then by name ignoring case, gives a repeatable
            // processing order.
            var mappedNames = WindowsCloudNameMapper.MapChildren(children);
            foreach (var item in children.OrderBy(item => item.ItemType)
                                         .ThenBy(item => mappedNames[item.RemoteId], StringComparer.OrdinalIgnoreCase))
            {
                // Counts every listed child, including hidden folders and items that later fail.
                metadataItems++;
                // An id is marked as seen before any authorization check, so hidden or rejected
                // items are never treated as stale.
                seenRemoteIds.Add(item.RemoteId);
                // Path.Combine uses the platform separator, so on Windows a parent "Docs" and a
                // name "a.txt" give "Docs\a.txt".
                var relativePath = string.IsNullOrEmpty(folder.RelativeParentPath)
                    ? mappedNames[item.RemoteId]
                    : Path.Combine(folder.RelativeParentPath, mappedNames[item.RemoteId]);
                NamespaceAuthorizationResult? namespaceAuthorization = null;
                // Only folders go through namespace authorization. A denied folder gets no record
                // or placeholder, and its children are never listed. Marking the walk incomplete
                // keeps stale removal from deleting items that are merely out of view.
                if (item.ItemType == CloudItemType.Folder)
                {
                    namespaceAuthorization = await _namespaceAuthorizationService.AuthorizeFolderAsync(account.Id, item, cancellationToken).ConfigureAwait(false);
                    if (!namespaceAuthorization.Allowed)
                    {
                        hidden++;
                        complete = false;
                        continue;
                    }
                }
                var existing = await _itemRepository.GetByRemoteIdAsync(account.Id, account.Provider, item.RemoteId, cancellationToken).ConfigureAwait(false);
                // An item is unchanged only if its path, size, ETag, version and modified time all
                // match, and it is not a record whose placeholder apply failed. It skips every
                // write but still has its folder walked, since its children may have changed.
                if (existing is not null
                    && string.Equals(existing.RelativePath, relativePath, StringComparison.Ordinal)
                    && existing.LogicalSize == item.LogicalSize
                    && string.Equals(existing.RemoteETag, item.ETag, StringComparison.Ordinal)
                    && string.Equals(existing.RemoteVersion, item.Version, StringComparison.Ordinal)
                    && existing.RemoteModifiedUtc == item.ModifiedUtc
                    && !(existing.InSyncState == InSyncState.NotInSync && CanReplacePlaceholder(existing)))
                {
                    // A restricted folder is registered again even when nothing else changed.
                    if (namespaceAuthorization?.IsRestricted == true)
                    {
                        await _namespaceAuthorizationService.RegisterRestrictedFolderAsync(existing, namespaceAuthorization, cancellationToken).ConfigureAwait(false);
                    }
                    unchanged++;
                    if (item.ItemType == CloudItemType.Folder)
                    {
                        queue.Enqueue((item.RemoteId, relativePath));
                    }
                    continue;
                }

                // The stored record holds local data or an unknown state, so neither the record
                // nor the placeholder is touched. A skipped folder is not walked, and that makes
                // the walk incomplete.
                if (existing is not null && !CanReplacePlaceholder(existing))
                {
                    failures++;
                    if (item.ItemType == CloudItemType.Folder)
                    {
                        complete = false;
                    }
                    LogUnsafeUpdate(_logger, item.RemoteId, null);
                    continue;
                }

                // If CreatedUtc is null and ModifiedUtc is M, both placeholder times become M; if
                // both are null, both become the run's timestamp. The record itself keeps the raw,
                // possibly null, ModifiedUtc.
                var createdUtc = item.CreatedUtc ?? item.ModifiedUtc ?? timestamp;
                var modifiedUtc = item.ModifiedUtc ?? createdUtc;
                // The record is first stored as CloudOnly/NotInSync with the prior LocalModifiedUtc.
                // If the platform calls below fail, it stays in that state, and
                // CanReplacePlaceholder still accepts it on the next run as long as
                // LocalModifiedUtc is null.
                var domain = new SyncItem(
                    existing?.Id ?? Guid.NewGuid(),
                    account.Id,
                    account.Provider,
                    item.RemoteId,
                    item.RemoteParentId,
                    relativePath,
                    item.Name,
                    item.ItemType,
                    item.LogicalSize,
                    item.ETag,
                    item.Version,
                    item.ModifiedUtc,
                    existing?.LocalModifiedUtc,
                    PlaceholderState.CloudOnly,
                    existing?.PinState ?? PinState.Unspecified,
                    InSyncState.NotInSync,
                    existing?.CreatedUtc ?? timestamp,
                    timestamp);

                // Folders reuse their namespace result as an access result, while files are
                // checked for Read access. A denied item gets no record written and no
                // placeholder.
                var authorization = namespaceAuthorization is null
                    ? await _authorizationService.AuthorizeItemAsync(domain, AccessOperation.Read, cancellationToken).ConfigureAwait(false)
                    : new AccessAuthorizationResult(
                        namespaceAuthorization.Allowed, namespaceAuthorization.EffectiveRole,
                        namespaceAuthorization.SafeReason, namespaceAuthorization.VerifiedUtc);
                if (!authorization.Allowed)
                {
                    failures++;
                    if (item.ItemType == CloudItemType.Folder)
                    {
                        complete = false;
                    }
                    continue;
                }
                // Upserted before any platform call, so an apply that fails leaves a NotInSync
                // record behind instead of no record.
                await _itemRepository.UpsertAsync(domain, cancellationToken).ConfigureAwait(false);

                try
                {
                    if (namespaceAuthorization?.IsRestricted == true)
                    {
                        await _namespaceAuthorizationService.RegisterRestrictedFolderAsync(domain, namespaceAuthorization, cancellationToken).ConfigureAwait(false);
                    }
                    // A changed path moves the existing placeholder first, so the apply below
                    // finds it at the new path.
                    if (existing is not null && !string.Equals(existing.RelativePath, relativePath, StringComparison.Ordinal))
                    {
                        await _cloudFilesPlatform.MovePlaceholderAsync(syncRoot.LocalPath, existing.RelativePath, relativePath, cancellationToken).ConfigureAwait(false);
                    }
                    await _cloudFilesPlatform.ApplyPlaceholderAsync(
                        syncRoot.LocalPath,
                        new CloudFilesPlaceholder(
                            relativePath,
                            CloudFileIdentity.Create(account.Provider, item.RemoteId),
                            item.ItemType,
                            item.LogicalSize,
                            createdUtc,
                            modifiedUtc),
                        cancellationToken).ConfigureAwait(false);
                    // The item is marked InSync only after the placeholder was applied
                    // without an exception.
                    var committed = domain with
                    {
                        PlaceholderState = PlaceholderState.CloudOnly,
                        InSyncState = InSyncState.InSync,
                        UpdatedUtc = _timeProvider.GetUtcNow(),
                    };
                    // Only items that reach this point count as applied, and only their folders
                    // are queued for walking.
                    await _itemRepository.UpsertAsync(committed, cancellationToken).ConfigureAwait(false);
                    applied++;
                    if (item.ItemType == CloudItemType.Folder)
                    {
                        queue.Enqueue((item.RemoteId, relativePath));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only IOException and UnauthorizedAccessException are handled here. Any other
                    // exception ends ProjectAsync before the cursor is stored. A failed folder is
                    // not walked, and that makes the walk incomplete.
                    failures++;
                    if (item.ItemType == CloudItemType.Folder)
                    {
                        complete = false;
                    }
                    LogProjectionFailure(_logger, item.RemoteId, relativePath, ex);
                }
            }
        }

        int removed;
        int preserved;
        int removalFailures;
        if (complete)
        {
            (removed, preserved, removalFailures) = await RemoveStaleItemsAsync(syncRoot, previouslyKnown, seenRemoteIds, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Nothing is removed. Every unseen record is reported as preserved, even ones that
            // would have been removable.
            removed = 0;
            preserved = previouslyKnown.Count(item => !seenRemoteIds.Contains(item.RemoteId));
            removalFailures = 0;
        }

        // The cursor is stored even when the walk was incomplete. When an item was left alone, an
        // earlier cursor is kept, so the remote change path still brings that item up to date.
        if (failures == 0 || await _providerStateRepository.GetAsync(account.Id, account.Provider, ChangesCursorStateKey, cancellationToken).ConfigureAwait(false) is null)
        {
            // The check uses failures only, so hidden folders and failed stale removals never hold
            // back a new cursor.
            await _providerStateRepository.SetAsync(account.Id, account.Provider, ChangesCursorStateKey, changes.NextCursor, _timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        }

        // Placeholder failures and removal failures are reported as one total. Hidden folders are
        // counted separately and are not failures.
        return new CloudProjectionResult(syncRoot.Id, syncRoot.LocalPath, metadataItems, applied, unchanged, removed, preserved, failures + removalFailures, changes.NextCursor)
        {
            HiddenUnauthorizedItems = hidden,
        };
    }

    /// <summary>
    /// Deletes records whose remote ids were not seen, together with their placeholders. It sorts
    /// by separator count, highest first, so children go before parents: "A\B\c.txt" (2), then
    /// "A\B" (1), then "A" (0). Ties keep their list order.
    /// </summary>
    private async Task<(int Removed, int Preserved, int Failures)> RemoveStaleItemsAsync(
        SyncRoot syncRoot,
        IReadOnlyList<SyncItem> previouslyKnown,
        HashSet<string> seenRemoteIds,
        CancellationToken cancellationToken)
    {
        int removed = 0;
        int preserved = 0;
        int failed = 0;
        foreach (var stale in previouslyKnown
            .Where(item => !seenRemoteIds.Contains(item.RemoteId))
            .OrderByDescending(item => item.RelativePath.Count(character => character is '/' or '\\')))
        {
            // A stale item that holds local data is kept on disk and in the store, and is counted
            // as preserved.
            if (!CanReplacePlaceholder(stale))
            {
                preserved++;
                continue;
            }

            try
            {
                // The placeholder is removed before the record is deleted. If removal throws, the
                // record survives and the item is tried again on a later complete run.
                await _cloudFilesPlatform.RemovePlaceholderAsync(syncRoot.LocalPath, stale.RelativePath, cancellationToken).ConfigureAwait(false);
                await _itemRepository.DeleteAsync(stale.Id, cancellationToken).ConfigureAwait(false);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                LogRemovalFailure(_logger, stale.RelativePath, ex);
            }
        }

        return (removed, preserved, failed);
    }

    /// <summary>
    /// A record is replaceable only when the local copy holds nothing beyond cloud data. That means
    /// either an untouched placeholder that is not in sync and was never modified locally, or a
    /// placeholder that is in sync. A null item and any other state count as not replaceable.
    /// </summary>
    private static bool CanReplacePlaceholder(SyncItem? item) => item is not null && item.InSyncState switch
    {
        InSyncState.NotInSync => item.PlaceholderState == PlaceholderState.CloudOnly && item.LocalModifiedUtc is null,
        InSyncState.InSync => item.PlaceholderState == PlaceholderState.CloudOnly,
        _ => false,
    };
}
