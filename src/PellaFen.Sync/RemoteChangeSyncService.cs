/*
 * Reads a cloud account's change feed and turns each remote change into a placeholder sync job.
 * PollAsync checks that the account is active, finds its sync root, authenticates the provider and
 * resumes from the stored cursor. Each page is reduced to one change per remote id, and each
 * change goes through IngestAsync. The cursor is saved after every page, so a failure partway
 * through resumes from the last finished page. IngestAsync creates records for unseen items,
 * resolving their path from the parent's stored path and the provider's sibling listing, marks the
 * item NotInSync and enqueues a create, update or delete job.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Domain;
using System.Text.Json;

namespace PellaFen.Sync;

public sealed class RemoteChangeSyncService : IRemoteChangeSyncService
{
    private readonly ICloudAccountRepository accounts;
    private readonly ISyncRootRepository roots;
    private readonly ISyncItemRepository items;
    private readonly ISyncJobRepository jobs;
    private readonly IProviderStateRepository providerStates;
    private readonly ICloudProviderFactory providers;
    private readonly INamespaceAuthorizationService authorization;
    private readonly TimeProvider clock;

    public RemoteChangeSyncService(ICloudAccountRepository accountRepository, ISyncRootRepository syncRootRepository,
        ISyncItemRepository itemRepository, ISyncJobRepository jobRepository, IProviderStateRepository providerStateRepository,
        ICloudProviderFactory providerFactory, INamespaceAuthorizationService namespaceAuthorizationService, TimeProvider timeProvider)
    {
        accounts = accountRepository;
        roots = syncRootRepository;
        items = itemRepository;
        jobs = jobRepository;
        providerStates = providerStateRepository;
        providers = providerFactory;
        authorization = namespaceAuthorizationService;
        clock = timeProvider;
    }

    /// <summary>
    /// Returns how many deduplicated changes were observed, queued and ignored, plus the cursor it
    /// stopped on. A missing account, an inactive account or a missing sync root throws before the
    /// provider is contacted.
    /// </summary>
    public async Task<RemoteSyncPollResult> PollAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await accounts.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        if (!account.IsActive)
            throw new InvalidOperationException("Cloud account is not active.");
        var root = await roots.GetByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud sync root was not found.");
        var provider = providers.Create(account.Provider);
        await provider.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        var cursor = await providerStates.GetAsync(account.Id, account.Provider, CloudToPlaceholderService.ChangesCursorStateKey, cancellationToken).ConfigureAwait(false);
        // With no stored cursor, the first call only sets a baseline. The changes that call
        // returns are not ingested, and the result reports zero counts.
        if (string.IsNullOrWhiteSpace(cursor))
        {
            var bootstrap = await provider.GetChangesAsync(cursor: null, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bootstrap.NextCursor))
                throw new InvalidDataException("Cloud provider did not return a changes cursor.");
            await SaveCursorAsync(account, bootstrap.NextCursor, cancellationToken).ConfigureAwait(false);
            return new RemoteSyncPollResult(account.Id, 0, 0, 0, bootstrap.NextCursor);
        }
        var observed = 0;
        var queued = 0;
        var ignored = 0;
        // A feed that still reports HasMore after 100 pages throws. The cursors of pages already
        // processed stay saved, so the next poll continues from there.
        const int maxPages = 100;
        for (var pageNumber = 0; pageNumber < maxPages; pageNumber++)
        {
            var page = await provider.GetChangesAsync(cursor, cancellationToken).ConfigureAwait(false);
            // GroupBy keeps the order in which ids first appear, and Last picks the final change
            // for each id. For example, a page of A modified, B, A deleted becomes A deleted, B,
            // and observed grows by 2.
            var changes = page.Changes
                .GroupBy(change => change.RemoteId, StringComparer.Ordinal)
                .Select(group => group.Last())
                .ToArray();
            observed += changes.Length;
            foreach (var change in changes)
            {
                // An IOException from IngestAsync escapes before this page's cursor is saved. The
                // whole page is then read again on the next poll.
                if (await IngestAsync(account, root, provider, change, cancellationToken).ConfigureAwait(false)) queued++;
                else ignored++;
            }
            var nextCursor = string.IsNullOrWhiteSpace(page.NextCursor)
                ? throw new InvalidDataException("Cloud provider returned an empty changes cursor.")
                : page.NextCursor;
            // Without this check, a page that claims more results but returns the same cursor
            // would be fetched again and again until the page limit.
            if (page.HasMore && string.Equals(nextCursor, cursor, StringComparison.Ordinal))
                throw new InvalidDataException("Cloud provider did not advance a paged changes cursor.");
            // The cursor is saved before the HasMore check, so the last page's cursor is also
            // persisted.
            await SaveCursorAsync(account, nextCursor, cancellationToken).ConfigureAwait(false);
            cursor = nextCursor;
            if (!page.HasMore) return new RemoteSyncPollResult(account.Id, observed, queued, ignored, cursor);
        }
        throw new InvalidDataException("Cloud changes exceeded the per-cycle page safety limit.");
    }

    /// <summary>
    /// Returns true only when the job repository accepts the job. Any false result is counted as
    /// ignored by the caller.
    /// </summary>
    private async Task<bool> IngestAsync(CloudAccount account, SyncRoot root, ICloudProvider provider, CloudChange change,
        CancellationToken cancellationToken)
    {
        var item = await items.GetByRemoteIdAsync(account.Id, account.Provider, change.RemoteId, cancellationToken).ConfigureAwait(false);
        // Items in conflict are left as they are: no state change and no job.
        if (item?.PlaceholderState == PlaceholderState.Conflict) return false;
        // Throwing here stops the poll before the cursor moves, so this change comes back once the
        // local job is finished.
        if (item is not null && await HasActiveLocalMutationAsync(item.Id, cancellationToken).ConfigureAwait(false))
            throw new IOException("A local mutation is still active; remote cursor advancement was deferred.");
        if (item is null)
        {
            // An unseen item that was deleted, or that arrives without metadata, has nothing to
            // create.
            if (change.ChangeType == CloudChangeType.Deleted || change.Item is null) return false;
            var relativePath = await ResolveRemotePathAsync(account, root, provider, change.Item, cancellationToken).ConfigureAwait(false);
            // Null means the parent is neither the root nor a known folder. Because the cursor
            // still advances past this page, the change is skipped.
            if (relativePath is null) return false;
            var now = clock.GetUtcNow();
            var remote = change.Item;
            NamespaceAuthorizationResult? folderAuthorization = null;
            // Only folders pass through namespace authorization. A denied folder is never stored.
            if (remote.ItemType == CloudItemType.Folder)
            {
                folderAuthorization = await authorization.AuthorizeFolderAsync(account.Id, remote, cancellationToken).ConfigureAwait(false);
                if (!folderAuthorization.Allowed) return false;
            }
            item = new SyncItem(Guid.NewGuid(), account.Id, account.Provider, remote.RemoteId, remote.RemoteParentId,
                relativePath, remote.Name, remote.ItemType, remote.LogicalSize, remote.ETag, remote.Version,
                remote.ModifiedUtc, null, PlaceholderState.NotInSync, PinState.Unspecified, InSyncState.Unknown, now, now);
            await items.UpsertAsync(item, cancellationToken).ConfigureAwait(false);
            // Registration runs after the upsert so the stored item, with its new Id, exists.
            if (folderAuthorization?.IsRestricted == true)
                await authorization.RegisterRestrictedFolderAsync(item, folderAuthorization, cancellationToken).ConfigureAwait(false);
        }
        // The item counts as changed locally if it was edited locally or is not in sync. That flag
        // travels in the job payload.
        var localChanged = item.LocalModifiedUtc is not null || item.InSyncState == InSyncState.NotInSync;
        // New records start with InSyncState.Unknown, so they get CreatePlaceholder. Known items
        // get UpdatePlaceholder, and any deletion gets DeletePlaceholder.
        var operation = change.ChangeType == CloudChangeType.Deleted ? SyncJobOperation.DeletePlaceholder
            : item.InSyncState == InSyncState.Unknown ? SyncJobOperation.CreatePlaceholder : SyncJobOperation.UpdatePlaceholder;

        // The item is marked NotInSync even when the enqueue below reports false.
        var pending = item with { PlaceholderState = PlaceholderState.NotInSync, UpdatedUtc = clock.GetUtcNow() };
        await items.UpsertAsync(pending, cancellationToken).ConfigureAwait(false);
        return await jobs.EnqueueRemoteChangeIfNotActiveAsync(SyncJob.Create(operation, item.Id, account.Id,
            JsonSerializer.Serialize(new RemoteSyncJobPayload(item.RemoteId, localChanged, false)), clock.GetUtcNow()),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Job operations that count as an ongoing local mutation of an item. IngestAsync refuses to
    /// apply remote changes while any of them is active.
    /// </summary>
    internal static readonly SyncJobOperation[] LocalMutationOperations =
    [
        SyncJobOperation.Hydrate, SyncJobOperation.Dehydrate, SyncJobOperation.DeleteRemote,
        SyncJobOperation.RenameRemote, SyncJobOperation.Upload
    ];

    /// <summary>
    /// Runs one repository query per operation and stops at the first active one.
    /// </summary>
    private async Task<bool> HasActiveLocalMutationAsync(Guid itemId, CancellationToken cancellationToken)
    {
        foreach (var operation in LocalMutationOperations)
        {
            if (await jobs.HasActiveOperationAsync(itemId, operation, cancellationToken).ConfigureAwait(false)) return true;
        }
        return false;
    }

    private async Task<string?> ResolveRemotePathAsync(CloudAccount account, SyncRoot root, ICloudProvider provider, CloudItem remote,
        CancellationToken cancellationToken)
    {
        string? parentPath;
        // A child of the sync root gets an empty parent path, so its relative path is just its own
        // name component.
        if (string.Equals(remote.RemoteParentId, root.RemoteRootId, StringComparison.Ordinal))
        {
            parentPath = string.Empty;
        }
        else if (!string.IsNullOrWhiteSpace(remote.RemoteParentId))
        {
            var parent = await items.GetByRemoteIdAsync(account.Id, account.Provider, remote.RemoteParentId, cancellationToken).ConfigureAwait(false);
            // A parent that is unknown or not a folder yields null, and the item is not created.
            if (parent?.ItemType != CloudItemType.Folder) return null;
            parentPath = parent.RelativePath;
        }
        else return null;
        // Listing the siblings lets the name mapper take the other children into account. Its
        // result is keyed by remote id, and SanitizeComponent is the fallback when the item is
        // missing from the listing.
        var siblings = await provider.ListChildrenAsync(remote.RemoteParentId, cancellationToken).ConfigureAwait(false);
        var directoryNames = WindowsCloudNameMapper.MapChildren(siblings);
        var component = directoryNames.GetValueOrDefault(remote.RemoteId)
            ?? WindowsCloudNameMapper.SanitizeComponent(remote.Name, remote.RemoteId);
        // For example, parent path "Docs" and component "a.txt" combine to "Docs\a.txt" on
        // Windows.
        return string.IsNullOrEmpty(parentPath) ? component : Path.Combine(parentPath, component);
    }

    /// <summary>
    /// Writes under the same state key that PollAsync reads its cursor from, stamped with the
    /// current UTC time.
    /// </summary>
    private Task SaveCursorAsync(CloudAccount account, string cursor, CancellationToken cancellationToken) =>
        providerStates.SetAsync(account.Id, account.Provider, CloudToPlaceholderService.ChangesCursorStateKey, cursor, clock.GetUtcNow(), cancellationToken);
}
