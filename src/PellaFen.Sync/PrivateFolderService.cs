/*
 * Creates and lists restricted cloud folders under an account's sync root. CreateAsync validates
 * the name and members, then runs CreateCoreAsync under a per-account semaphore. CreateCoreAsync
 * creates the remote folder, turns off inherited permissions, grants the members and checks the
 * resulting ACL. It then stores the sync item, folder record and permission snapshot, applies a
 * local placeholder and writes an audit record. Any exception after creation begins sends it
 * through RollBackAsync, which undoes what had been done. ListAsync reads the stored restricted
 * folders back and resolves each one's local relative path through its sync item.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

public sealed class PrivateFolderService(
    ICloudAccountRepository accountRepository,
    ISyncRootRepository syncRootRepository,
    ISyncItemRepository itemRepository,
    IRestrictedFolderRepository restrictedFolderRepository,
    IFolderAccessRepository folderAccessRepository,
    IAccessAuditRepository auditRepository,
    ICloudProviderFactory providerFactory,
    ICloudPermissionServiceFactory permissionServiceFactory,
    ICloudFilesPlatform cloudFilesPlatform,
    TimeProvider timeProvider) : IPrivateFolderService
{
    /// <summary>
    /// One semaphore per account ID, created on first use; this class never removes entries.
    /// Holding it means the check for an existing name and the folder creation for one account
    /// cannot interleave with another CreateAsync on this instance.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _accountLocks = new();

    public async Task<PrivateFolderSummary> CreateAsync(
        CreatePrivateFolderRequest request,
        CancellationToken cancellationToken)
    {
        // Input is validated before taking the account lock, so bad requests fail without queuing
        // behind another create.
        ArgumentNullException.ThrowIfNull(request);
        var name = ValidateName(request.Name);
        var members = ValidateMembers(request.Members);
        // Under a race, GetOrAdd may run the factory more than once, but only one semaphore is
        // stored and returned to all callers.
        var gate = _accountLocks.GetOrAdd(request.AccountId, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The try starts only after WaitAsync succeeds, so a cancelled wait never releases a slot
        // it did not acquire.
        try
        {
            return await CreateCoreAsync(request.AccountId, name, members, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally keeps an exception or cancellation in CreateCoreAsync from
            // leaving the account locked for good.
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<PrivateFolderSummary>> ListAsync(
        Guid accountId,
        CancellationToken cancellationToken)
    {
        // Throws if the account is missing or inactive, so listing follows the same account rules
        // as creation.
        var account = await GetActiveAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
        var folders = await restrictedFolderRepository.ListAsync(
            account.Id,
            account.Provider,
            cancellationToken).ConfigureAwait(false);
        var result = new List<PrivateFolderSummary>();
        // The repository can return other folder types, and only Restricted ones are reported.
        foreach (var folder in folders.Where(static value => value.FolderType == FolderType.Restricted))
        {
            // The stored ItemId link is preferred. Folders without one are matched to their sync
            // item by account, provider and remote ID.
            var item = folder.ItemId is { } itemId
                ? await itemRepository.GetAsync(itemId, cancellationToken).ConfigureAwait(false)
                : await itemRepository.GetByRemoteIdAsync(
                    account.Id,
                    account.Provider,
                    folder.RemoteId,
                    cancellationToken).ConfigureAwait(false);
            // Folders with no matching sync item are skipped without error, so the result can be
            // shorter than the stored folder list.
            if (item is not null)
            {
                result.Add(ToSummary(folder, item.RelativePath));
            }
        }

        return result;
    }

    private async Task<PrivateFolderSummary> CreateCoreAsync(
        Guid accountId,
        string name,
        IReadOnlyList<PrivateFolderMember> members,
        CancellationToken cancellationToken)
    {
        var account = await GetActiveAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
        // VerifyAcl needs the owner's email to find the owner entry in the ACL, so creation stops
        // before any remote change when it is absent.
        if (string.IsNullOrWhiteSpace(account.Email))
        {
            throw new InvalidOperationException("Email pemilik akun Google tidak tersedia; ACL restricted tidak dapat diverifikasi.");
        }

        if (members.Any(member => string.Equals(member.Email, account.Email, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Pemilik tidak perlu ditambahkan sebagai anggota.");
        }

        var root = await syncRootRepository.GetByAccountProviderAsync(
            account.Id,
            account.Provider,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Buat placeholder utama terlebih dahulu sebelum membuat private folder.");
        // Both the stored flag and the platform registration must hold. Otherwise the placeholder
        // at the end could not be applied, and every remote step would be rolled back.
        if (!root.IsEnabled || !await cloudFilesPlatform.IsRegisteredAsync(root.LocalPath, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Sync root belum aktif. Buat placeholder utama terlebih dahulu.");
        }

        var provider = providerFactory.Create(account.Provider);
        // Checked before any remote change, because rollback depends on Delete and member grants
        // depend on Permissions.
        EnsureCapabilities(provider);
        await provider.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        // The duplicate-name check runs against the live remote listing and ignores case, before
        // anything is created.
        var existing = await provider.ListChildrenAsync(root.RemoteRootId, cancellationToken).ConfigureAwait(false);
        if (existing.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Nama folder sudah ada di root Google Drive.");
        }

        // These four values record how far creation got. RollBackAsync uses them to undo only the
        // steps that actually happened.
        CloudItem? created = null;
        SyncItem? persistedItem = null;
        RestrictedFolder? persistedFolder = null;
        var placeholderApplied = false;
        try
        {
            created = await provider.CreateFolderAsync(name, root.RemoteRootId, cancellationToken).ConfigureAwait(false);
            // Throwing inside the try sends even a malformed result through rollback, because
            // created is already set.
            if (created.ItemType != CloudItemType.Folder || string.IsNullOrWhiteSpace(created.RemoteId))
            {
                throw new InvalidDataException("Provider tidak mengembalikan metadata folder yang valid.");
            }

            var permissionService = permissionServiceFactory.Create(account.Provider);
            var appliedPolicy = await permissionService.SetInheritedPermissionsDisabledAsync(
                created.RemoteId,
                true,
                cancellationToken).ConfigureAwait(false);
            var policy = await permissionService.GetFolderAccessPolicyAsync(created.RemoteId, cancellationToken)
                .ConfigureAwait(false);
            // Both the value returned by the change and a separate fresh read must report
            // inheritance disabled. Either check failing aborts and rolls back.
            if (!appliedPolicy.InheritedPermissionsDisabled || !policy.InheritedPermissionsDisabled)
            {
                throw new UnauthorizedAccessException("Google Drive tidak memverifikasi limited access pada folder baru.");
            }

            // Grants run one at a time. If one fails partway, rollback deletes the remote folder
            // along with the grants already made.
            foreach (var member in members)
            {
                await permissionService.GrantUserAccessAsync(
                    created.RemoteId,
                    member.Email,
                    member.Role,
                    cancellationToken).ConfigureAwait(false);
            }

            // The ACL is read back rather than trusted from the grant calls, and VerifyAcl rejects
            // any mismatch.
            var acl = await permissionService.ListPermissionsAsync(created.RemoteId, cancellationToken)
                .ConfigureAwait(false);
            VerifyAcl(account, members, acl);
            var childrenAfterCreate = await provider.ListChildrenAsync(root.RemoteRootId, cancellationToken)
                .ConfigureAwait(false);
            // All root children are passed to the mapper so the local name is worked out alongside
            // its siblings. If the new ID is missing from the map, the sanitized remote name is
            // used.
            var names = WindowsCloudNameMapper.MapChildren(childrenAfterCreate);
            var relativePath = names.TryGetValue(created.RemoteId, out var mapped)
                ? mapped
                : WindowsCloudNameMapper.SanitizeComponent(created.Name, created.RemoteId);
            var duplicate = await itemRepository.GetByRelativePathAsync(
                account.Id,
                relativePath,
                cancellationToken).ConfigureAwait(false);
            // A stored item at the same relative path is only a collision when it belongs to a
            // different remote ID.
            if (duplicate is not null && !string.Equals(duplicate.RemoteId, created.RemoteId, StringComparison.Ordinal))
            {
                throw new IOException("Nama lokal folder bertabrakan dengan item sinkronisasi lain.");
            }

            var localPath = Path.Combine(root.LocalPath, relativePath);
            // An existing file or directory at the target path blocks creation, so the placeholder
            // never lands on local content.
            if (File.Exists(localPath) || Directory.Exists(localPath))
            {
                throw new IOException("Path lokal untuk private folder sudah digunakan.");
            }

            var now = timeProvider.GetUtcNow();
            // The item starts as a CloudOnly folder of size 0 with InSyncState Unknown. It is
            // marked InSync only after the placeholder exists.
            persistedItem = new SyncItem(
                Guid.NewGuid(),
                account.Id,
                account.Provider,
                created.RemoteId,
                created.RemoteParentId,
                relativePath,
                created.Name,
                CloudItemType.Folder,
                0,
                created.ETag,
                created.Version,
                created.ModifiedUtc,
                null,
                PlaceholderState.CloudOnly,
                PinState.Unspecified,
                InSyncState.Unknown,
                now,
                now);
            // Links the folder record to the sync item through ItemId, which ListAsync uses first,
            // and records that inheritance was disabled.
            persistedFolder = new RestrictedFolder(
                Guid.NewGuid(),
                account.Id,
                account.Provider,
                created.RemoteId,
                created.Name,
                FolderType.Restricted,
                account.SubjectId,
                now,
                now,
                Array.Empty<FolderPermission>())
            {
                ItemId = persistedItem.Id,
                InheritedPermissionsDisabled = true
            };
            // The item, the folder record and then its permission snapshot are stored in that
            // order. Each later record refers to the ones before it.
            await itemRepository.UpsertAsync(persistedItem, cancellationToken).ConfigureAwait(false);
            await restrictedFolderRepository.UpsertAsync(persistedFolder, cancellationToken).ConfigureAwait(false);
            // The stored snapshot is the verified ACL read back at 141, not the requested member
            // list.
            await folderAccessRepository.ReplaceAsync(
                persistedFolder.Id,
                persistedFolder.RemoteId,
                MapPermissions(persistedFolder.Id, persistedFolder.RemoteId, acl, now),
                now,
                cancellationToken).ConfigureAwait(false);
            // Timestamps fall back from created to modified to now, so a provider that omits them
            // still yields a valid placeholder.
            await cloudFilesPlatform.ApplyPlaceholderAsync(
                root.LocalPath,
                new CloudFilesPlaceholder(
                    relativePath,
                    CloudFileIdentity.Create(account.Provider, created.RemoteId),
                    CloudItemType.Folder,
                    0,
                    created.CreatedUtc ?? now,
                    created.ModifiedUtc ?? created.CreatedUtc ?? now),
                cancellationToken).ConfigureAwait(false);
            // Set only after the call returns, so rollback removes a placeholder only when one was
            // actually applied.
            placeholderApplied = true;
            // Same identity, with InSyncState moved from Unknown to InSync and a fresh UpdatedUtc.
            persistedItem = persistedItem with
            {
                PlaceholderState = PlaceholderState.CloudOnly,
                InSyncState = InSyncState.InSync,
                UpdatedUtc = timeProvider.GetUtcNow()
            };
            await itemRepository.UpsertAsync(persistedItem, cancellationToken).ConfigureAwait(false);
            // The audit record is written last. If it fails, the placeholder, records and remote
            // folder are all rolled back.
            await auditRepository.AddAsync(new AccessAuditRecord(
                Guid.NewGuid(),
                account.Id,
                created.RemoteId,
                account.SubjectId,
                AccessAuditAction.RestrictedFolderCreated,
                true,
                "Limited access and explicit ACL verified.",
                timeProvider.GetUtcNow())
            {
                FolderId = persistedFolder.Id
            }, cancellationToken).ConfigureAwait(false);
            return ToSummary(persistedFolder, relativePath);
        }
        catch (Exception original)
        {
            // The catch also handles OperationCanceledException, so a cancelled create is rolled
            // back too.
            var rollbackFailure = await RollBackAsync(
                root,
                provider,
                created,
                persistedItem,
                persistedFolder,
                placeholderApplied).ConfigureAwait(false);
            // When cleanup also fails, both the original error and the cleanup error are kept
            // together in the AggregateException.
            if (rollbackFailure is not null)
            {
                throw new IOException(
                    "Pembuatan private folder gagal dan rollback tidak selesai; periksa Google Drive secara manual.",
                    new AggregateException(original, rollbackFailure));
            }

            // A bare throw rethrows the original exception with its stack trace unchanged.
            throw;
        }
    }

    /// <summary>
    /// Undoes steps in reverse order: the placeholder, the folder record, the sync item and then
    /// the remote folder. Each step has its own try, so one failure does not skip the rest.
    /// CancellationToken.None lets cleanup run even when the request token was cancelled.
    /// </summary>
    private async Task<Exception?> RollBackAsync(
        SyncRoot root,
        ICloudProvider provider,
        CloudItem? created,
        SyncItem? item,
        RestrictedFolder? folder,
        bool placeholderApplied)
    {
        var failures = new List<Exception>();
        // The placeholder path comes from the sync item, so removal needs both the flag and the
        // item.
        if (placeholderApplied && item is not null)
        {
            try
            {
                await cloudFilesPlatform.RemovePlaceholderAsync(
                    root.LocalPath,
                    item.RelativePath,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        if (folder is not null)
        {
            try
            {
                await restrictedFolderRepository.DeleteAsync(folder.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        if (item is not null)
        {
            try
            {
                await itemRepository.DeleteAsync(item.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        if (created is not null)
        {
            try
            {
                await provider.DeleteAsync(created.RemoteId, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        // Returns null when everything succeeded, the single exception when one step failed, or an
        // AggregateException when several failed.
        return failures.Count switch
        {
            0 => null,
            1 => failures[0],
            _ => new AggregateException(failures)
        };
    }

    private async Task<CloudAccount> GetActiveAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Akun cloud tidak ditemukan.");
        if (!account.IsActive)
        {
            throw new UnauthorizedAccessException("Akun cloud tidak aktif.");
        }

        return account;
    }

    /// <summary>
    /// Produces one FolderPermission per cloud permission. Each gets a new ID and the same
    /// verifiedUtc for verification, creation and update times.
    /// </summary>
    internal static FolderPermission[] MapPermissions(
        Guid folderId,
        string remoteFolderId,
        IReadOnlyList<CloudFolderPermission> permissions,
        DateTimeOffset verifiedUtc)
        => permissions.Select(permission => new FolderPermission(
                permission.Email,
                permission.Role,
                permission.PermissionId,
                verifiedUtc)
            {
                Id = Guid.NewGuid(),
                RestrictedFolderId = folderId,
                RemoteFolderId = remoteFolderId,
                PrincipalType = permission.PrincipalType,
                PrincipalId = permission.PrincipalId,
                IsDirect = permission.IsDirect,
                IsInherited = permission.IsInherited,
                CreatedUtc = verifiedUtc,
                UpdatedUtc = verifiedUtc
            })
            .ToArray();

    /// <summary>
    /// Any failed check throws, which sends CreateCoreAsync into rollback.
    /// </summary>
    private static void VerifyAcl(
        CloudAccount owner,
        IReadOnlyList<PrivateFolderMember> members,
        IReadOnlyList<CloudFolderPermission> acl)
    {
        // One principal of any type other than User rejects the whole ACL.
        if (acl.Any(permission => permission.PrincipalType != PermissionPrincipalType.User))
        {
            throw new UnauthorizedAccessException("ACL folder restricted memuat principal non-user dan ditolak.");
        }

        // An Owner-role entry must carry the account's own email; an owner entry for any other
        // address does not count.
        if (!acl.Any(permission => permission.Role == CloudPermissionRole.Owner &&
            string.Equals(permission.Email, owner.Email, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UnauthorizedAccessException("ACL Google Drive tidak memverifikasi pemilik akun.");
        }

        foreach (var member in members)
        {
            // Each requested member needs a direct permission with exactly the requested role. A
            // Viewer grant found where Editor was requested fails.
            if (!acl.Any(permission => permission.IsDirect &&
                permission.Role == member.Role &&
                string.Equals(permission.Email, member.Email, StringComparison.OrdinalIgnoreCase)))
            {
                throw new UnauthorizedAccessException(
                    $"ACL Google Drive tidak memverifikasi akses eksplisit untuk {member.Email}.");
            }
        }

        var requested = members.Select(static member => member.Email)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Direct non-owner entries must be ones that were requested. For members {a@x Viewer}, an
        // ACL of owner o@x, a@x Viewer and b@x Editor fails here because of b@x. Inherited entries
        // are not checked by this rule.
        if (acl.Any(permission => permission.IsDirect &&
            permission.Role != CloudPermissionRole.Owner &&
            (string.IsNullOrWhiteSpace(permission.Email) || !requested.Contains(permission.Email))))
        {
            throw new UnauthorizedAccessException("ACL Google Drive memuat pengguna langsung yang tidak diminta.");
        }
    }

    private static string ValidateName(string name)
    {
        // Throws for null, empty or whitespace-only names, before trimming.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var trimmed = name.Trim();
        // The limit applies to the trimmed length, so surrounding spaces do not count toward the
        // 180 characters.
        if (trimmed.Length > 180)
        {
            throw new ArgumentException("Nama folder maksimal 180 karakter.", nameof(name));
        }

        // The sanitizer is used only as a test: any change it would make means the name is not
        // already Windows-safe, and it is rejected.
        var safe = WindowsCloudNameMapper.SanitizeComponent(trimmed, "name-validation");
        if (!string.Equals(safe, trimmed, StringComparison.Ordinal))
        {
            throw new ArgumentException("Nama folder mengandung karakter yang tidak aman untuk Windows.", nameof(name));
        }

        return trimmed;
    }

    private static PrivateFolderMember[] ValidateMembers(IReadOnlyList<PrivateFolderMember> members)
    {
        // An empty list passes, which gives a folder whose only direct permission is the owner's.
        ArgumentNullException.ThrowIfNull(members);
        var result = new List<PrivateFolderMember>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in members)
        {
            if (!MailAddress.TryCreate(member.Email, out var address))
            {
                throw new ArgumentException($"Email anggota tidak valid: {member.Email}", nameof(members));
            }

            if (member.Role is not (CloudPermissionRole.Viewer or CloudPermissionRole.Editor))
            {
                throw new ArgumentException("Anggota hanya dapat menjadi Viewer atau Editor.", nameof(members));
            }

            if (!seen.Add(address.Address))
            {
                throw new ArgumentException($"Email anggota duplikat: {address.Address}", nameof(members));
            }

            result.Add(new PrivateFolderMember(address.Address, member.Role));
        }

        return result.ToArray();
    }

    private static void EnsureCapabilities(ICloudProvider provider)
    {
        const CloudProviderCapabilities required =
            CloudProviderCapabilities.Write |
            CloudProviderCapabilities.Delete |
            CloudProviderCapabilities.Permissions;
        // All three flags must be set. A provider with only Write and Delete gives Write|Delete
        // after masking, which is not equal to required, so it throws.
        if ((provider.Capabilities & required) != required)
        {
            throw new NotSupportedException("Provider harus mendukung create, rollback delete, dan permission management.");
        }
    }

    /// <summary>
    /// The relative path is supplied by the caller because it comes from the sync item, not the
    /// folder record.
    /// </summary>
    private static PrivateFolderSummary ToSummary(RestrictedFolder folder, string relativePath)
        => new(folder.Id, folder.AccountId, folder.Provider, folder.RemoteId, folder.Name, relativePath, folder.CreatedUtc);
}
