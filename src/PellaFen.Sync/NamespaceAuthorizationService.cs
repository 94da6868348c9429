/*
 * Checks a folder's access with the provider each time it is asked, and records restricted folders
 * with their permissions. AuthorizeFolderAsync reads the folder's policy and permission list and
 * turns them into a NamespaceAuthorizationResult, converting provider failures into denied
 * results. RegisterRestrictedFolderAsync takes such a result and stores the folder and its mapped
 * permissions through two repositories.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

/// <summary>
/// Decides from the provider, afresh each time, whether an account may see a folder: a folder
/// whose inherited permissions are disabled is restricted and open only to the principals listed
/// on it.
/// </summary>
public sealed class NamespaceAuthorizationService(
    ICloudAccountRepository accountRepository,
    IRestrictedFolderRepository restrictedFolderRepository,
    IFolderAccessRepository folderAccessRepository,
    ICloudPermissionServiceFactory permissionServiceFactory,
    TimeProvider timeProvider) : INamespaceAuthorizationService
{
    /// <summary>
    /// The effective role is the account's own entry; when the provider cannot answer, the result
    /// says so with ProviderVerified false instead of throwing.
    /// </summary>
    public async Task<NamespaceAuthorizationResult> AuthorizeFolderAsync(Guid accountId, CloudItem folder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        // One timestamp, taken before the provider calls, stamps every result this call returns.
        var now = timeProvider.GetUtcNow();
        try
        {
            // The permission service is created inside the try, so failures there are handled the
            // same way as failures of the calls that follow.
            var permissions = permissionServiceFactory.Create(folder.Provider);
            var policy = await permissions.GetFolderAccessPolicyAsync(folder.RemoteId, cancellationToken).ConfigureAwait(false);
            var list = await permissions.ListPermissionsAsync(folder.RemoteId, cancellationToken).ConfigureAwait(false);
            // Only user entries whose email matches the account's, ignoring case, count; group and
            // other principals do not. Min picks the lowest-valued role among them, or null when
            // there are none.
            var role = list
                .Where(permission => permission.PrincipalType == PermissionPrincipalType.User
                    && string.Equals(permission.Email, account.Email, StringComparison.OrdinalIgnoreCase))
                .Select(permission => (CloudPermissionRole?)permission.Role)
                .Min();
            var restricted = policy.InheritedPermissionsDisabled;
            // An unrestricted folder is always allowed. A restricted one is allowed only with a
            // matching user entry, so a restricted folder shared with the account only through a
            // group is denied.
            var allowed = !restricted || role is not null;
            return new NamespaceAuthorizationResult(
                folder.RemoteId,
                allowed,
                restricted,
                role,
                list,
                allowed ? "Akses folder diverifikasi penyedia." : "Akun tidak tercantum pada folder terbatas.",
                now);
        }
        catch (CloudAccessDeniedException)
        {
            // Access denied by the provider is treated as a restricted folder the account cannot
            // open, with no permissions.
            return new NamespaceAuthorizationResult(folder.RemoteId, false, true, null, [], "Penyedia menyatakan folder tidak lagi dapat diakses.", now);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not InvalidOperationException)
        {
            // Cancellation and InvalidOperationException propagate. Any other failure gives a
            // denied, unrestricted result marked as not verified by the provider.
            return new NamespaceAuthorizationResult(folder.RemoteId, false, false, null, [], "Penyedia tidak dapat memverifikasi akses folder.", now, ProviderVerified: false);
        }
    }

    /// <summary>
    /// Stores the restricted folder for the item and the permissions the authorization read.
    /// </summary>
    public async Task RegisterRestrictedFolderAsync(SyncItem item, NamespaceAuthorizationResult authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(authorization);
        var account = await accountRepository.GetAsync(item.AccountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        var now = timeProvider.GetUtcNow();
        var existing = await restrictedFolderRepository.GetByRemoteIdAsync(item.AccountId, item.Provider, item.RemoteId, cancellationToken).ConfigureAwait(false);
        // The owner is the account itself when its role is Owner, else the first Owner entry in
        // the permission list, else an empty string.
        var owner = authorization.EffectiveRole == CloudPermissionRole.Owner
            ? account.SubjectId
            : authorization.Permissions.FirstOrDefault(permission => permission.Role == CloudPermissionRole.Owner)?.PrincipalId ?? string.Empty;
        // An existing record keeps its Id and, when set, its owner; a new one gets a fresh Id.
        // Either way, the name, item link, update time and restriction flag are refreshed.
        var folder = (existing ?? new RestrictedFolder(Guid.NewGuid(), item.AccountId, item.Provider, item.RemoteId, item.Name, FolderType.Restricted, owner, now, now, []))
            with
            {
                Name = item.Name,
                OwnerSubjectId = existing?.OwnerSubjectId ?? owner,
                UpdatedUtc = now,
                ItemId = item.Id,
                InheritedPermissionsDisabled = authorization.IsRestricted
            };
        await restrictedFolderRepository.UpsertAsync(folder, cancellationToken).ConfigureAwait(false);
        var permissions = PrivateFolderService.MapPermissions(folder.Id, folder.RemoteId, authorization.Permissions, authorization.VerifiedUtc);
        // Replaces the folder's stored access list with the permissions from this authorization,
        // timed by its VerifiedUtc.
        await folderAccessRepository.ReplaceAsync(folder.Id, folder.RemoteId, permissions, authorization.VerifiedUtc, cancellationToken).ConfigureAwait(false);
    }
}
