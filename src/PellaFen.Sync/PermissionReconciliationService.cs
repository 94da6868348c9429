/*
 * Re-checks every restricted folder recorded for an account against the provider and acts on the
 * provider's answer. ReconcileAsync runs one pass per account at a time, then walks the folders. A
 * folder with no matching sync item loses its record. An unverified answer counts as a failure. A
 * folder that is still allowed and restricted is registered again and its subtree re-admitted, and
 * a change of role is audited. Any other verified answer goes to RevokeAsync, which removes the
 * subtree deepest first but keeps items with unsynced local data, plus their enclosing folders,
 * marked AccessRevoked; ListWarningsAsync reports those kept items.
 */
using System.Collections.Concurrent;
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;
using Microsoft.Extensions.Logging;

namespace PellaFen.Sync;

/// <summary>
/// Reconciles restricted-folder access with the provider and revokes local placeholders when access is lost.
/// </summary>
public sealed class PermissionReconciliationService : IPermissionReconciliationService
{
    /// <summary>
    /// Recorded as the cancellation reason on every job that revocation cancels.
    /// </summary>
    private const string RevokedReason = "Restricted-folder access was revoked by the provider.";

    /// <summary>
    /// One semaphore per account id, created on first use with a count of 1, so only one
    /// reconciliation per account runs at once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _accountLocks = new();
    private readonly ICloudAccountRepository accountRepository;
    private readonly ISyncRootRepository syncRootRepository;
    private readonly ISyncItemRepository itemRepository;
    private readonly ISyncJobRepository jobRepository;
    private readonly IRestrictedFolderRepository restrictedFolderRepository;
    private readonly IFolderAccessRepository folderAccessRepository;
    private readonly IAccessAuditRepository auditRepository;
    private readonly ICloudFilesPlatform cloudFilesPlatform;
    private readonly INamespaceAuthorizationService namespaceAuthorizationService;
    private readonly IActiveTransferRegistry activeTransferRegistry;
    private readonly TimeProvider timeProvider;
    private readonly ILogger<PermissionReconciliationService> logger;
    /// <summary>
    /// Every job operation, so revocation cancels downloads as well as writes for the subtree.
    /// </summary>
    private static readonly SyncJobOperation[] AllOperations = Enum.GetValues<SyncJobOperation>();
    /// <summary>
    /// Only the operations that change remote data; a downgrade to Viewer cancels these and leaves
    /// reads running.
    /// </summary>
    private static readonly SyncJobOperation[] MutationOperations =
    [
        SyncJobOperation.Upload,
        SyncJobOperation.UpdateRemote,
        SyncJobOperation.RenameRemote,
        SyncJobOperation.MoveRemote,
        SyncJobOperation.DeleteRemote
    ];
    /// <summary>
    /// Logged as a warning because the item that failed to be removed is kept on disk and marked,
    /// not lost.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogCleanupFailure =
        LoggerMessage.Define<string>(LogLevel.Warning, new EventId(7401, nameof(LogCleanupFailure)),
            "Access-revocation cleanup could not remove {RelativePath}; local data was preserved.");

    public PermissionReconciliationService(ICloudAccountRepository accountRepository, ISyncRootRepository syncRootRepository, ISyncItemRepository itemRepository,
        ISyncJobRepository jobRepository, IRestrictedFolderRepository restrictedFolderRepository, IFolderAccessRepository folderAccessRepository,
        IAccessAuditRepository auditRepository, ICloudFilesPlatform cloudFilesPlatform, INamespaceAuthorizationService namespaceAuthorizationService,
        IActiveTransferRegistry activeTransferRegistry, TimeProvider timeProvider, ILogger<PermissionReconciliationService> logger)
    {
        this.accountRepository = accountRepository; this.syncRootRepository = syncRootRepository; this.itemRepository = itemRepository;
        this.jobRepository = jobRepository; this.restrictedFolderRepository = restrictedFolderRepository; this.folderAccessRepository = folderAccessRepository;
        this.auditRepository = auditRepository; this.cloudFilesPlatform = cloudFilesPlatform; this.namespaceAuthorizationService = namespaceAuthorizationService;
        this.activeTransferRegistry = activeTransferRegistry; this.timeProvider = timeProvider; this.logger = logger;
    }

    public async Task<PermissionReconciliationResult> ReconcileAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Serialize reconciliation per account so concurrent callers observe authorization state atomically.
        var gate = _accountLocks.GetOrAdd(accountId, _ => new(1, 1));
        // A cancelled wait throws before the try block, so Release runs only after the gate was
        // actually taken.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ReconcileCoreAsync(accountId, cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task<PermissionReconciliationResult> ReconcileCoreAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // A missing account or sync root throws before any folder is touched.
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Cloud account was not found.");
        var root = await syncRootRepository.GetByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Cloud sync root was not found.");
        var folders = await restrictedFolderRepository.ListAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        int checkedFolders = 0, revoked = 0, roleChanges = 0, removed = 0, preserved = 0, failures = 0;
        foreach (var restricted in folders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The stored item id is preferred; a folder without one is looked up by its remote id.
            var folderItem = restricted.ItemId is { } itemId ? await itemRepository.GetAsync(itemId, cancellationToken).ConfigureAwait(false)
                : await itemRepository.GetByRemoteIdAsync(account.Id, account.Provider, restricted.RemoteId, cancellationToken).ConfigureAwait(false);
            // The folder has no local sync item, so its cached access and its restricted record
            // are dropped; it is not counted in checkedFolders.
            if (folderItem is null)
            {
                await folderAccessRepository.InvalidateAsync(restricted.Id, cancellationToken).ConfigureAwait(false);
                await restrictedFolderRepository.DeleteAsync(restricted.Id, cancellationToken).ConfigureAwait(false);
                continue;
            }
            checkedFolders++;
            // The earlier permissions are read before they are invalidated, so the old role can be
            // compared with the provider's fresh answer.
            var oldPermissions = await folderAccessRepository.ListAsync(restricted.Id, cancellationToken).ConfigureAwait(false);
            var oldRole = EffectiveRole(account, oldPermissions);
            await folderAccessRepository.InvalidateAsync(restricted.Id, cancellationToken).ConfigureAwait(false);
            var authorization = await namespaceAuthorizationService.AuthorizeFolderAsync(account.Id, ToCloudItem(folderItem), cancellationToken).ConfigureAwait(false);
            // An unverified answer is never treated as a revocation; the folder is counted as a
            // failure and left as it is.
            if (!authorization.ProviderVerified) { failures++; continue; }
            // Only allowed-and-restricted keeps the folder; every other verified answer, including
            // allowed but no longer restricted, reaches RevokeAsync below.
            if (authorization.Allowed && authorization.IsRestricted)
            {
                await namespaceAuthorizationService.RegisterRestrictedFolderAsync(folderItem, authorization, cancellationToken).ConfigureAwait(false);
                var subtree = await GetSubtreeAsync(folderItem, cancellationToken).ConfigureAwait(false);
                // The subtree's ids, including the folder itself, are allowed again in the
                // transfer registry.
                activeTransferRegistry.Allow(subtree.Select(value => value.Id).ToArray());
                // A change between a role and no role (null) also counts as a role change.
                if (oldRole != authorization.EffectiveRole) { roleChanges++; await HandleRoleChangeAsync(account, restricted, subtree, oldRole, authorization.EffectiveRole, cancellationToken).ConfigureAwait(false); }
                continue;
            }
            var result = await RevokeAsync(account, root, restricted, folderItem, authorization.SafeReason, cancellationToken).ConfigureAwait(false);
            revoked++; removed += result.Removed; preserved += result.Preserved;
        }
        return new(account.Id, checkedFolders, revoked, roleChanges, removed, preserved, failures);
    }

    /// <summary>
    /// Builds one warning per restricted folder whose own item is marked AccessRevoked. Each
    /// warning gives the number of AccessRevoked items under that folder and their latest
    /// UpdatedUtc.
    /// </summary>
    public async Task<IReadOnlyList<AccessRevocationWarning>> ListWarningsAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Cloud account was not found.");
        var folders = await restrictedFolderRepository.ListAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        var items = await itemRepository.ListByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        var warnings = new List<AccessRevocationWarning>();
        foreach (var folder in folders)
        {
            var itemId = folder.ItemId ?? items.FirstOrDefault(value => value.RemoteId == folder.RemoteId)?.Id;
            var rootItem = items.FirstOrDefault(value => value.Id == itemId);
            // A folder whose item cannot be found is also skipped, because a null item gives a
            // null state here.
            if (rootItem?.PlaceholderState != PlaceholderState.AccessRevoked) continue;
            // The root item is the same as itself and is AccessRevoked, so this array is never
            // empty and Max below always has a value.
            var unsynced = items.Where(value => IsSameOrDescendant(value.RelativePath, rootItem.RelativePath) && value.PlaceholderState == PlaceholderState.AccessRevoked).ToArray();
            warnings.Add(new(account.Id, folder.Id, rootItem.RelativePath, unsynced.Length, unsynced.Max(value => value.UpdatedUtc)));
        }
        return warnings;
    }

    private async Task HandleRoleChangeAsync(CloudAccount account, RestrictedFolder restricted, IReadOnlyList<SyncItem> subtree,
        CloudPermissionRole? oldRole, CloudPermissionRole? newRole, CancellationToken cancellationToken)
    {
        // Writes are cancelled only on a move into Viewer: queued jobs first, then in-flight cloud
        // mutations. Any role change is audited.
        if (newRole == CloudPermissionRole.Viewer && oldRole != CloudPermissionRole.Viewer)
        {
            var itemIds = subtree.Select(value => value.Id).ToArray();
            await jobRepository.CancelActiveForItemsAsync(itemIds, MutationOperations, "Cloud write operation cancelled after access changed to Viewer.",
                timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            activeTransferRegistry.Cancel(itemIds, ActiveTransferKind.CloudMutation);
        }
        await auditRepository.AddAsync(new(Guid.NewGuid(), account.Id, restricted.RemoteId, account.SubjectId, AccessAuditAction.RoleChanged, true,
            "Provider ACL role changed outside PellaFen.", timeProvider.GetUtcNow()) { FolderId = restricted.Id, OldRole = oldRole, NewRole = newRole }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the number of items removed and the number preserved; the preserved count includes
    /// enclosing folders kept for their contents.
    /// </summary>
    private async Task<(int Removed, int Preserved)> RevokeAsync(CloudAccount account, SyncRoot root, RestrictedFolder restricted, SyncItem folderItem,
        string providerReason, CancellationToken cancellationToken)
    {
        var subtree = await GetSubtreeAsync(folderItem, cancellationToken).ConfigureAwait(false);
        var itemIds = subtree.Select(value => value.Id).ToArray();
        // Transfers for the subtree are stopped before queued jobs are cancelled and before any
        // disk state is inspected.
        activeTransferRegistry.BlockAndCancel(itemIds);
        await jobRepository.CancelActiveForItemsAsync(itemIds, AllOperations, RevokedReason, timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        var unsafeItems = new HashSet<Guid>();
        foreach (var item in subtree)
            if (await HasUnsyncedLocalDataAsync(root, item, cancellationToken).ConfigureAwait(false)) unsafeItems.Add(item.Id);
        // Each folder that contains an unsafe item is kept too. For example, an unsafe "A/B/c.txt"
        // keeps folders "A/B" and "A" when they are in the subtree. The list is snapshotted with
        // ToArray because the set grows inside the loop.
        foreach (var unsafeItem in subtree.Where(value => unsafeItems.Contains(value.Id)).ToArray())
            foreach (var child in subtree.Where(value => value.ItemType == CloudItemType.Folder && IsSameOrDescendant(unsafeItem.RelativePath, value.RelativePath)))
                unsafeItems.Add(child.Id);
        int removed = 0;
        // Deepest paths come first, so a file at depth 2 such as "A/B/c.txt" is removed before its
        // folder "A/B" at depth 1.
        foreach (var item in subtree.Where(value => !unsafeItems.Contains(value.Id)).OrderByDescending(value => PathDepth(value.RelativePath)))
        {
            // The order was fixed before the loop, so a folder that a failed removal below has
            // since preserved is skipped here.
            if (unsafeItems.Contains(item.Id)) continue;
            try
            {
                var local = Path.Combine(root.LocalPath, item.RelativePath);
                // The placeholder is removed only if something exists at the path, but the
                // database record is deleted either way.
                if (File.Exists(local) || Directory.Exists(local)) await cloudFilesPlatform.RemovePlaceholderAsync(root.LocalPath, item.RelativePath, cancellationToken).ConfigureAwait(false);
                await itemRepository.DeleteAsync(item.Id, cancellationToken).ConfigureAwait(false);
                removed++;
            }
            catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
            {
                // An item that could not be removed is preserved together with the folders that contain it.
                LogCleanupFailure(logger, item.RelativePath, cleanupException);
                // Only IO and access failures are caught. Any other exception ends the whole
                // reconciliation. The failed item and all folders containing it are kept.
                unsafeItems.Add(item.Id);
                foreach (var child in subtree.Where(value => value.ItemType == CloudItemType.Folder && IsSameOrDescendant(item.RelativePath, value.RelativePath))) unsafeItems.Add(child.Id);
            }
        }
        // One timestamp is shared by the preserved items and the audit entry.
        var now = timeProvider.GetUtcNow();
        // Preserved items are marked AccessRevoked and InSync; ListWarningsAsync finds them by
        // that state.
        foreach (var item in subtree.Where(value => unsafeItems.Contains(value.Id)))
            await itemRepository.UpsertAsync(item with { PlaceholderState = PlaceholderState.AccessRevoked, InSyncState = InSyncState.InSync, UpdatedUtc = now }, cancellationToken).ConfigureAwait(false);
        // The restricted record is kept while anything is preserved, so ListWarningsAsync can
        // still find the folder.
        if (unsafeItems.Count == 0) await restrictedFolderRepository.DeleteAsync(restricted.Id, cancellationToken).ConfigureAwait(false);
        await auditRepository.AddAsync(new(Guid.NewGuid(), account.Id, restricted.RemoteId, account.SubjectId,
            unsafeItems.Count == 0 ? AccessAuditAction.Revoked : AccessAuditAction.RevokedLocalChangesPreserved, false,
            unsafeItems.Count == 0 ? providerReason : $"{providerReason} {unsafeItems.Count} local item(s) were preserved.", now) { FolderId = restricted.Id }, cancellationToken).ConfigureAwait(false);
        return (removed, unsafeItems.Count);
    }

    /// <summary>
    /// Returns false when nothing exists on disk. Any state other than AvailableLocally or
    /// CloudOnly counts as unsynced without asking the platform. Otherwise the item is unsafe if
    /// the platform reports no state, any on-disk or modified data, or a state other than in sync.
    /// A hydrated file with on-disk data is therefore preserved.
    /// </summary>
    private async Task<bool> HasUnsyncedLocalDataAsync(SyncRoot root, SyncItem item, CancellationToken cancellationToken)
    {
        var local = Path.Combine(root.LocalPath, item.RelativePath);
        var exists = File.Exists(local) || Directory.Exists(local);
        if (!exists) return false;
        if (item.PlaceholderState != PlaceholderState.AvailableLocally && item.PlaceholderState != PlaceholderState.CloudOnly) return true;
        var state = await cloudFilesPlatform.GetPlaceholderStateAsync(root.LocalPath, item.RelativePath, cancellationToken).ConfigureAwait(false);
        return state is null || state.OnDiskDataSize > 0 || state.ModifiedDataSize > 0 || state.InSyncState != InSyncState.InSync;
    }

    /// <summary>
    /// Loads every item of the account and filters by path; the result includes the folder item
    /// itself.
    /// </summary>
    private async Task<IReadOnlyList<SyncItem>> GetSubtreeAsync(SyncItem folderItem, CancellationToken cancellationToken) =>
        (await itemRepository.ListByAccountProviderAsync(folderItem.AccountId, folderItem.Provider, cancellationToken).ConfigureAwait(false))
        .Where(value => IsSameOrDescendant(value.RelativePath, folderItem.RelativePath)).ToArray();
    /// <summary>
    /// Uses user permissions whose email matches the account case-insensitively and that are direct
    /// or have role None. The lowest Role by enum order wins, and the result is null when none
    /// match.
    /// </summary>
    private static CloudPermissionRole? EffectiveRole(CloudAccount account, IReadOnlyList<FolderPermission> permissions) =>
        permissions.Where(value => value.PrincipalType == PermissionPrincipalType.User && string.Equals(value.PrincipalEmail, account.Email, StringComparison.OrdinalIgnoreCase) && (value.Role == CloudPermissionRole.None || value.IsDirect))
            .OrderBy(value => value.Role).Select(value => (CloudPermissionRole?)value.Role).FirstOrDefault();
    private static CloudItem ToCloudItem(SyncItem item) => new(item.Provider, item.RemoteId, item.RemoteParentId, item.Name, item.ItemType, item.LogicalSize, item.RemoteETag, item.RemoteVersion, item.CreatedUtc, item.RemoteModifiedUtc);
    /// <summary>
    /// Appending a separator stops "Docs2/x" from matching parent "Docs". Only the primary
    /// separator is appended, so a descendant must use it to match.
    /// </summary>
    private static bool IsSameOrDescendant(string candidate, string parent) =>
        string.Equals(candidate, parent, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Counts both separator kinds, so "A/B/c.txt" has depth 2.
    /// </summary>
    private static int PathDepth(string relativePath) => relativePath.Count(value => value == Path.DirectorySeparatorChar || value == Path.AltDirectorySeparatorChar);
}
