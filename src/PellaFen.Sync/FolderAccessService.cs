/*
 * Decides whether a cloud account may perform an operation on synchronized items and folders, and
 * manages explicit user grants on restricted folders. Authorization finds the restricted-folder
 * record for an item path or a remote folder id; without one only the provider's capability is
 * checked, and with one the account's email is matched against provider ACL rows. Those rows are
 * cached in the folder access repository and reloaded by GetPermissionsAsync once stale. Grant,
 * revoke and role change first require a provider-verified owner, then call the provider, clear
 * the cache, force a reload to confirm the change, and write an audit record on success or failure
 * before rethrowing.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

/// <summary>
/// Combines provider-verified permissions with durable audit records. Provider data is never treated as authoritative after an API failure.
/// </summary>
public sealed class FolderAccessService(
    ICloudAccountRepository accountRepository,
    IRestrictedFolderRepository restrictedFolderRepository,
    IFolderAccessRepository folderAccessRepository,
    IAccessAuditRepository auditRepository,
    ICloudProviderFactory providerFactory,
    ICloudPermissionServiceFactory permissionServiceFactory,
    TimeProvider timeProvider) : IFolderAccessService, IAccessAuthorizationService
{
    /// <summary>
    /// Cached rows count as fresh while their VerifiedUtc is no older than this; rows verified four
    /// minutes ago are served from the cache, rows verified six minutes ago force a provider
    /// reload.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns cached permissions within the freshness window and reloads them from the provider after expiry.
    /// </summary>
    public async Task<IReadOnlyList<FolderPermission>> GetPermissionsAsync(
        Guid accountId,
        string remoteFolderId,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        var folder = await GetFolderAsync(accountId, remoteFolderId, cancellationToken).ConfigureAwait(false);
        var cached = await folderAccessRepository.ListAsync(folder.Id, cancellationToken).ConfigureAwait(false);
        var now = timeProvider.GetUtcNow();
        // The cache is used only when no refresh is forced, at least one row exists and every row
        // is fresh; an empty cache or a single stale row reloads the whole set.
        if (!forceRefresh && cached.Count > 0 && cached.All(permission => permission.VerifiedUtc >= now - CacheLifetime))
        {
            return cached;
        }

        // Reading the ACL needs the Permissions capability, so an unsupported provider throws
        // NotSupportedException here, before authentication and before the cache is touched.
        var provider = providerFactory.Create(folder.Provider);
        EnsureCapability(provider, AccessOperation.ManageAccess);
        await provider.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        var permissionService = permissionServiceFactory.Create(folder.Provider);
        // A restricted folder must still have inheritance disabled at the provider; otherwise the
        // method throws and the cached rows stay as they were.
        if (folder.FolderType == FolderType.Restricted)
        {
            var policy = await permissionService.GetFolderAccessPolicyAsync(folder.RemoteId, cancellationToken).ConfigureAwait(false);
            if (!policy.InheritedPermissionsDisabled)
            {
                throw new UnauthorizedAccessException("The provider no longer verifies limited access for this restricted folder.");
            }
        }

        var providerPermissions = await permissionService.ListPermissionsAsync(folder.RemoteId, cancellationToken).ConfigureAwait(false);
        // Validation runs before anything is stored, so an ACL without an owner or with a
        // forbidden non-user entry never replaces the cached set.
        ValidateProviderAcl(folder, providerPermissions);
        // Every row gets a new Id and the same `now` as its verified, created and updated time,
        // which restarts the freshness window for the whole set at once.
        var refreshed = providerPermissions.Select(permission => new FolderPermission(
            permission.Email,
            permission.Role,
            permission.PermissionId,
            now)
        {
            Id = Guid.NewGuid(),
            RestrictedFolderId = folder.Id,
            RemoteFolderId = folder.RemoteId,
            PrincipalType = permission.PrincipalType,
            PrincipalId = permission.PrincipalId,
            IsDirect = permission.IsDirect,
            IsInherited = permission.IsInherited,
            CreatedUtc = now,
            UpdatedUtc = now
        }).ToArray();
        // The stored set is replaced as a whole, and the array just built is returned instead of
        // being read back from the repository.
        await folderAccessRepository.ReplaceAsync(folder.Id, folder.RemoteId, refreshed, now, cancellationToken).ConfigureAwait(false);
        return refreshed;
    }

    /// <summary>
    /// Grants explicit access and refreshes provider ACL state before reporting success.
    /// </summary>
    public async Task GrantAccessAsync(Guid accountId, string remoteFolderId, string email, CloudPermissionRole role, CancellationToken cancellationToken)
    {
        // An Owner role is rejected before any lookup or provider call, so such a request leaves
        // no audit record.
        ValidateExplicitRole(role);
        // A pasted address is trimmed, as the provider trims the address it grants.
        email = email.Trim();
        var folder = await GetFolderAsync(accountId, remoteFolderId, cancellationToken).ConfigureAwait(false);
        // The owner check runs outside the try block. A caller who is not an owner is not recorded
        // as a failed grant, though AuthorizeRestrictedAsync records its own ManageAccess
        // decision.
        var actor = await EnsureOwnerAsync(folder, cancellationToken).ConfigureAwait(false);
        var permissions = permissionServiceFactory.Create(folder.Provider);
        try
        {
            var created = await permissions.GrantUserAccessAsync(folder.RemoteId, email, role, cancellationToken).ConfigureAwait(false);
            // The cache is cleared before the forced reload. If the reload fails, the rows cached
            // before the grant are not served as fresh afterwards.
            await folderAccessRepository.InvalidateAsync(folder.Id, cancellationToken).ConfigureAwait(false);
            var refreshed = await GetPermissionsAsync(accountId, remoteFolderId, true, cancellationToken).ConfigureAwait(false);
            // The grant counts as verified only if one row has the provider's new permission id,
            // the requested role, the trimmed email in any letter case, and a direct grant. An
            // inherited row for the same user does not qualify.
            if (!refreshed.Any(permission => permission.ProviderPermissionId == created.PermissionId &&
                permission.Role == role && string.Equals(permission.PrincipalEmail, email, StringComparison.OrdinalIgnoreCase) &&
                permission.IsDirect))
            {
                throw new IOException("The provider did not verify the newly granted access.");
            }

            await WriteMutationAuditAsync(folder, actor, AccessAuditAction.Granted, email, null, role, created.PermissionId, true, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The failure record has no permission id, even when the provider created the grant
            // and only the verification failed. The reason is the exception's type name alone, and
            // the exception is then rethrown unchanged.
            await WriteMutationAuditAsync(folder, actor, AccessAuditAction.Granted, email, null, role, null, false, exception.GetType().Name, cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Revokes an explicit permission and verifies absence from provider ACLs.
    /// </summary>
    public async Task RevokeAccessAsync(Guid accountId, string remoteFolderId, string permissionId, CancellationToken cancellationToken)
    {
        var folder = await GetFolderAsync(accountId, remoteFolderId, cancellationToken).ConfigureAwait(false);
        var actor = await EnsureOwnerAsync(folder, cancellationToken).ConfigureAwait(false);
        // The target is looked up in freshly loaded provider data rather than the cache.
        // SingleOrDefault throws if the same permission id appears twice.
        var current = await GetPermissionsAsync(accountId, remoteFolderId, true, cancellationToken).ConfigureAwait(false);
        var target = current.SingleOrDefault(permission => permission.ProviderPermissionId == permissionId)
            ?? throw new InvalidOperationException("The provider permission was not found.");
        // Owner rows and rows that are only inherited are rejected before the try block, so these
        // refusals are not written as failed revocations.
        EnsureMutable(target);
        try
        {
            await permissionServiceFactory.Create(folder.Provider).RevokeAccessAsync(folder.RemoteId, permissionId, cancellationToken).ConfigureAwait(false);
            await folderAccessRepository.InvalidateAsync(folder.Id, cancellationToken).ConfigureAwait(false);
            var refreshed = await GetPermissionsAsync(accountId, remoteFolderId, true, cancellationToken).ConfigureAwait(false);
            // Success means the permission id is no longer in the reloaded ACL; if it is still
            // listed, an IOException is thrown, and that failure is audited below.
            if (refreshed.Any(permission => permission.ProviderPermissionId == permissionId))
            {
                throw new IOException("The provider did not verify access revocation.");
            }

            // The audit keeps the revoked principal's email and former role, with no new role.
            await WriteMutationAuditAsync(folder, actor, AccessAuditAction.Revoked, target.PrincipalEmail, target.Role, null, permissionId, true, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await WriteMutationAuditAsync(folder, actor, AccessAuditAction.Revoked, target.PrincipalEmail, target.Role, null, permissionId, false, exception.GetType().Name, cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Changes an explicit role and verifies the expected result in refreshed provider ACL data.
    /// </summary>
    public async Task ChangeRoleAsync(Guid accountId, string remoteFolderId, string permissionId, CloudPermissionRole role, CancellationToken cancellationToken)
    {
        ValidateExplicitRole(role);
        var folder = await GetFolderAsync(accountId, remoteFolderId, cancellationToken).ConfigureAwait(false);
        var actor = await EnsureOwnerAsync(folder, cancellationToken).ConfigureAwait(false);
        // Like revocation, the current role comes from a forced provider reload, so the audit's
        // old role reflects the provider rather than a possibly stale cache.
        var current = await GetPermissionsAsync(accountId, remoteFolderId, true, cancellationToken).ConfigureAwait(false);
        var target = current.SingleOrDefault(permission => permission.ProviderPermissionId == permissionId)
            ?? throw new InvalidOperationException("The provider permission was not found.");
        EnsureMutable(target);
        try
        {
            await permissionServiceFactory.Create(folder.Provider).ChangeRoleAsync(folder.RemoteId, permissionId, role, cancellationToken).ConfigureAwait(false);
            await folderAccessRepository.InvalidateAsync(folder.Id, cancellationToken).ConfigureAwait(false);
            var refreshed = await GetPermissionsAsync(accountId, remoteFolderId, true, cancellationToken).ConfigureAwait(false);
            // The change is confirmed only when the same permission id now carries the requested
            // role.
            if (!refreshed.Any(permission => permission.ProviderPermissionId == permissionId && permission.Role == role))
            {
                throw new IOException("The provider did not verify the permission role change.");
            }

            // Both the previous role and the requested role are recorded, on success and in the
            // failure path below.
            await WriteMutationAuditAsync(folder, actor, AccessAuditAction.RoleChanged, target.PrincipalEmail, target.Role, role, permissionId, true, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await WriteMutationAuditAsync(folder, actor, AccessAuditAction.RoleChanged, target.PrincipalEmail, target.Role, role, permissionId, false, exception.GetType().Name, cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Authorizes a folder operation from provider ACL data.
    /// </summary>
    public async Task<bool> CanAccessAsync(Guid accountId, string remoteFolderId, AccessOperation operation, CancellationToken cancellationToken)
    {
        // The account's own provider is used to find the folder, and callers get only the allow
        // flag, not the reason.
        var account = await GetActiveAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
        var result = await AuthorizeFolderAsync(accountId, account.Provider, remoteFolderId, operation, cancellationToken).ConfigureAwait(false);
        return result.Allowed;
    }

    /// <summary>
    /// Clears provider ACL cache for a folder without waiting for expiration.
    /// </summary>
    public async Task InvalidateAsync(Guid accountId, string remoteFolderId, CancellationToken cancellationToken)
    {
        // Only folders with a restricted-folder record can be invalidated; any other id throws
        // InvalidOperationException.
        var folder = await GetFolderAsync(accountId, remoteFolderId, cancellationToken).ConfigureAwait(false);
        await folderAccessRepository.InvalidateAsync(folder.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Authorizes an exact synchronization item.
    /// </summary>
    public async Task<AccessAuthorizationResult> AuthorizeItemAsync(
        SyncItem item,
        AccessOperation operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The nearest restricted folder enclosing the item's relative path decides the rules; when
        // none encloses it, only provider capability matters.
        var restricted = await restrictedFolderRepository.FindNearestForPathAsync(item.AccountId, item.Provider, item.RelativePath, cancellationToken).ConfigureAwait(false);
        return restricted is null
            ? await AuthorizeUnrestrictedAsync(item.AccountId, item.Provider, operation, cancellationToken).ConfigureAwait(false)
            : await AuthorizeRestrictedAsync(restricted, operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Authorizes a provider folder by cloud identifier.
    /// </summary>
    public async Task<AccessAuthorizationResult> AuthorizeFolderAsync(
        Guid accountId,
        string provider,
        string? remoteFolderId,
        AccessOperation operation,
        CancellationToken cancellationToken)
    {
        // The remote id may be null; the repository decides whether that matches a record, and a
        // miss falls back to the unrestricted rules.
        var restricted = await restrictedFolderRepository.GetByRemoteIdAsync(accountId, provider, remoteFolderId, cancellationToken).ConfigureAwait(false);
        return restricted is null
            ? await AuthorizeUnrestrictedAsync(accountId, provider, operation, cancellationToken).ConfigureAwait(false)
            : await AuthorizeRestrictedAsync(restricted, operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws if an item or its nearest managed restricted folder is unauthorized.
    /// </summary>
    public async Task EnsureItemAuthorizedAsync(SyncItem item, AccessOperation operation, CancellationToken cancellationToken)
    {
        var result = await AuthorizeItemAsync(item, operation, cancellationToken).ConfigureAwait(false);
        if (!result.Allowed)
        {
            // The exception message is the result's SafeReason, which for restricted folders is
            // one of the fixed texts rather than exception details.
            throw new UnauthorizedAccessException(result.SafeReason);
        }
    }

    private async Task<AccessAuthorizationResult> AuthorizeRestrictedAsync(
        RestrictedFolder folder,
        AccessOperation operation,
        CancellationToken cancellationToken)
    {
        // The account is loaded outside the try block, so a missing or inactive account throws
        // instead of producing an audited denial.
        var account = await GetActiveAccountAsync(folder.AccountId, cancellationToken).ConfigureAwait(false);
        var now = timeProvider.GetUtcNow();
        AccessAuthorizationResult result;
        try
        {
            // Inside the try block, an unsupported operation becomes an audited denial instead of
            // an exception.
            EnsureCapability(providerFactory.Create(folder.Provider), operation);
            // This read may be served from the cache, so a provider change can take up to the
            // cache lifetime to show here unless the cache is invalidated.
            var permissions = await GetPermissionsAsync(account.Id, folder.RemoteId, false, cancellationToken).ConfigureAwait(false);
            // Only user entries whose email matches the account, in any letter case, count; when
            // several match, the one whose role sorts first in the enum's order is used. An
            // account with a blank email gets no entry and is denied.
            var current = string.IsNullOrWhiteSpace(account.Email)
                ? null
                : permissions
                    .Where(permission => permission.PrincipalType == PermissionPrincipalType.User &&
                        string.Equals(permission.PrincipalEmail, account.Email, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(permission => permission.Role)
                    .FirstOrDefault();
            // The folder type and the role must both allow it. For example, a direct Viewer entry
            // on a restricted folder passes the type check, but a Write request still fails in
            // RoleAllows. Unknown folder types are always denied.
            var sufficient = current is not null &&
                (folder.FolderType switch
                {
                    FolderType.Personal => current.Role == CloudPermissionRole.Owner,
                    FolderType.Restricted => current.Role == CloudPermissionRole.Owner || current.IsDirect,
                    FolderType.Shared => true,
                    _ => false
                }) && RoleAllows(current.Role, operation);
            result = new AccessAuthorizationResult(
                sufficient,
                current?.Role,
                sufficient ? "Provider ACL verified." : "Provider ACL does not authorize this restricted-folder operation.",
                now);
            // Allowed and denied decisions are both audited before being returned.
            await WriteDecisionAuditAsync(folder, account, operation, result, cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without a denial or an audit record.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, including a provider that no longer reports disabled inheritance,
            // becomes a denial with a generic reason for the caller.
            result = new AccessAuthorizationResult(false, null, "Restricted-folder authorization could not be verified; access was denied.", now);
            // The audit copy stores the exception's type name as its reason, while the returned
            // result keeps the generic text.
            await WriteDecisionAuditAsync(folder, account, operation, result with { SafeReason = exception.GetType().Name }, cancellationToken).ConfigureAwait(false);
            return result;
        }
    }

    private async Task<AccessAuthorizationResult> AuthorizeUnrestrictedAsync(
        Guid accountId,
        string providerId,
        AccessOperation operation,
        CancellationToken cancellationToken)
    {
        // The account must exist and be active, but it is not otherwise used, and no audit record
        // is written for unrestricted decisions.
        _ = await GetActiveAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
        var provider = providerFactory.Create(providerId);
        try
        {
            // Only NotSupportedException is turned into a denial; any other exception propagates
            // to the caller.
            EnsureCapability(provider, operation);
            return new AccessAuthorizationResult(true, null, "The item is not inside a managed restricted folder.", timeProvider.GetUtcNow());
        }
        catch (NotSupportedException)
        {
            return new AccessAuthorizationResult(false, null, "The cloud provider does not permit this operation.", timeProvider.GetUtcNow());
        }
    }

    private async Task<CloudAccount> EnsureOwnerAsync(RestrictedFolder folder, CancellationToken cancellationToken)
    {
        var account = await GetActiveAccountAsync(folder.AccountId, cancellationToken).ConfigureAwait(false);
        // Owner status comes from the same ManageAccess authorization path, so it needs the
        // Permissions capability and fresh-enough ACL data.
        var authorization = await AuthorizeRestrictedAsync(folder, AccessOperation.ManageAccess, cancellationToken).ConfigureAwait(false);
        // Being allowed is not enough: the effective role must be Owner, so any non-owner role is
        // refused here.
        return authorization.Allowed && authorization.EffectiveRole == CloudPermissionRole.Owner
            ? account
            : throw new UnauthorizedAccessException("Only a provider-verified owner can manage restricted-folder access.");
    }

    private async Task<RestrictedFolder> GetFolderAsync(Guid accountId, string? remoteFolderId, CancellationToken cancellationToken)
    {
        var account = await GetActiveAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
        // The lookup uses the account's provider and only finds restricted-folder records; a miss
        // throws InvalidOperationException.
        return await restrictedFolderRepository.GetByRemoteIdAsync(accountId, account.Provider, remoteFolderId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The restricted folder was not found.");
    }

    private async Task<CloudAccount> GetActiveAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Missing and inactive accounts both throw UnauthorizedAccessException, so callers cannot
        // distinguish them by type.
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new UnauthorizedAccessException("The cloud account was not found.");
        return account.IsActive ? account : throw new UnauthorizedAccessException("The cloud account is not active.");
    }

    private async Task WriteDecisionAuditAsync(
        RestrictedFolder folder,
        CloudAccount account,
        AccessOperation operation,
        AccessAuthorizationResult result,
        CancellationToken cancellationToken)
    {
        // Read checks are logged as fetch outcomes, and every other operation as a permission
        // check. For example, a denied ManageAccess check in EnsureOwnerAsync becomes
        // PermissionCheckFailed.
        var isDecision = operation is AccessOperation.Read;
        await auditRepository.AddAsync(new AccessAuditRecord(
            Guid.NewGuid(),
            account.Id,
            folder.RemoteId,
            account.SubjectId,
            isDecision ? result.Allowed ? AccessAuditAction.FetchAllowed : AccessAuditAction.FetchDenied : result.Allowed ? AccessAuditAction.PermissionChecked : AccessAuditAction.PermissionCheckFailed,
            result.Allowed,
            result.SafeReason,
            result.VerifiedUtc)
        {
            FolderId = folder.Id
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The record's time is taken when the record is written, not when the provider call ran, and
    /// the repository's task is returned without awaiting.
    /// </summary>
    private Task WriteMutationAuditAsync(
        RestrictedFolder folder,
        CloudAccount actor,
        AccessAuditAction action,
        string? targetEmail,
        CloudPermissionRole? oldRole,
        CloudPermissionRole? newRole,
        string? providerPermissionId,
        bool allowed,
        string? reason,
        CancellationToken cancellationToken) =>
        auditRepository.AddAsync(new AccessAuditRecord(
            Guid.NewGuid(),
            actor.Id,
            folder.RemoteId,
            actor.SubjectId,
            action,
            allowed,
            reason,
            timeProvider.GetUtcNow())
        {
            FolderId = folder.Id,
            TargetEmail = targetEmail,
            OldRole = oldRole,
            NewRole = newRole,
            ProviderPermissionId = providerPermissionId
        }, cancellationToken);

    /// <summary>
    /// Owner allows everything; Editor allows the five file operations but not ManageAccess; Viewer
    /// allows only Read; any other role allows nothing.
    /// </summary>
    private static bool RoleAllows(CloudPermissionRole role, AccessOperation operation) => role switch
    {
        CloudPermissionRole.Owner => true,
        CloudPermissionRole.Editor => operation is AccessOperation.Write or AccessOperation.Read or AccessOperation.Delete or AccessOperation.Rename or AccessOperation.Move,
        CloudPermissionRole.Viewer => operation is AccessOperation.Read,
        _ => false
    };

    private static void EnsureCapability(ICloudProvider provider, AccessOperation operation)
    {
        // Each operation maps to one capability flag; an unlisted operation maps to None, which is
        // always rejected below.
        var required = operation switch
        {
            AccessOperation.Read => CloudProviderCapabilities.Read,
            AccessOperation.Write => CloudProviderCapabilities.Write,
            AccessOperation.Delete => CloudProviderCapabilities.Delete,
            AccessOperation.Rename => CloudProviderCapabilities.Rename,
            AccessOperation.Move => CloudProviderCapabilities.Move,
            AccessOperation.ManageAccess => CloudProviderCapabilities.Permissions,
            _ => CloudProviderCapabilities.None
        };
        // HasFlag requires every bit of the required flag to be set in the provider's
        // capabilities.
        if (required == CloudProviderCapabilities.None || !provider.Capabilities.HasFlag(required))
        {
            throw new NotSupportedException("The cloud provider does not support this operation.");
        }
    }

    private static void ValidateProviderAcl(RestrictedFolder folder, IReadOnlyList<CloudFolderPermission> permissions)
    {
        // The ACL must contain at least one Owner entry, so an empty list or a list of editors and
        // viewers is rejected.
        if (permissions.Count == 0 || permissions.All(value => value.Role != CloudPermissionRole.Owner))
        {
            throw new UnauthorizedAccessException("The provider ACL does not expose a verified owner.");
        }

        // Personal folders reject any non-user principal, inherited or direct. Restricted folders
        // reject only direct non-user entries, so inherited ones pass. Other folder types skip
        // this check.
        var anyoneExposure = folder.FolderType switch
        {
            FolderType.Personal => permissions.Any(value => value.PrincipalType != PermissionPrincipalType.User),
            FolderType.Restricted => permissions.Any(value => value.IsDirect && value.PrincipalType != PermissionPrincipalType.User),
            _ => false
        };
        if (anyoneExposure)
        {
            throw new UnauthorizedAccessException("Personal and restricted content access requires explicit user permissions only.");
        }
    }

    private static void ValidateExplicitRole(CloudPermissionRole role)
    {
        // Owner can neither be granted nor assigned through a role change.
        if (role == CloudPermissionRole.Owner)
        {
            throw new InvalidOperationException("Ownership transfer is outside restricted-folder access management.");
        }
    }

    private static void EnsureMutable(FolderPermission permission)
    {
        // The owner row can never be revoked or have its role changed.
        if (permission.Role == CloudPermissionRole.Owner)
        {
            throw new InvalidOperationException("The owner permission cannot be removed or downgraded.");
        }

        // A row that is inherited and also direct can be changed; only a row that is inherited
        // alone is refused.
        if (permission.IsInherited && !permission.IsDirect)
        {
            throw new InvalidOperationException("An inherited permission must be changed on the provider parent where it originates.");
        }
    }
}
