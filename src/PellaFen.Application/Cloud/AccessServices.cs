/*
 * Declares the contracts for deciding and managing access to cloud folders: authorizing items and
 * folders, listing and editing folder permissions, namespace checks on provider folders, and
 * creating and listing private folders. Folder-level calls are keyed by an account id plus the
 * provider's remote folder id. Item-level calls take a SyncItem. RegisterRestrictedFolderAsync
 * takes a NamespaceAuthorizationResult, the type that AuthorizeFolderAsync returns.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Cloud;

public interface IAccessAuthorizationService
{
    Task<AccessAuthorizationResult> AuthorizeItemAsync(
        SyncItem item,
        AccessOperation operation,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the IFolderAccessService calls, which take only the account id and remote folder id,
    /// this call also takes the provider name.
    /// </summary>
    Task<AccessAuthorizationResult> AuthorizeFolderAsync(
        Guid accountId,
        string provider,
        string remoteFolderId,
        AccessOperation operation,
        CancellationToken cancellationToken);

    /// <summary>
    /// This method returns no result value, unlike AuthorizeItemAsync, so it can only report a
    /// refusal through the task it returns.
    /// </summary>
    Task EnsureItemAuthorizedAsync(
        SyncItem item,
        AccessOperation operation,
        CancellationToken cancellationToken);
}

public interface IFolderAccessService
{
    Task<IReadOnlyList<FolderPermission>> GetPermissionsAsync(
        Guid accountId,
        string remoteFolderId,
        bool forceRefresh,
        CancellationToken cancellationToken);

    Task GrantAccessAsync(
        Guid accountId,
        string remoteFolderId,
        string email,
        CloudPermissionRole role,
        CancellationToken cancellationToken);

    /// <summary>
    /// Revocation and role changes identify an existing grant by permissionId, while
    /// GrantAccessAsync identifies the grantee by email.
    /// </summary>
    Task RevokeAccessAsync(
        Guid accountId,
        string remoteFolderId,
        string permissionId,
        CancellationToken cancellationToken);

    Task ChangeRoleAsync(
        Guid accountId,
        string remoteFolderId,
        string permissionId,
        CloudPermissionRole role,
        CancellationToken cancellationToken);

    /// <summary>
    /// CanAccessAsync returns a plain bool, where IAccessAuthorizationService returns a full result
    /// object.
    /// </summary>
    Task<bool> CanAccessAsync(
        Guid accountId,
        string remoteFolderId,
        AccessOperation operation,
        CancellationToken cancellationToken);

    Task InvalidateAsync(
        Guid accountId,
        string remoteFolderId,
        CancellationToken cancellationToken);
}

public interface INamespaceAuthorizationService
{
    Task<NamespaceAuthorizationResult> AuthorizeFolderAsync(
        Guid accountId,
        CloudItem folder,
        CancellationToken cancellationToken);

    Task RegisterRestrictedFolderAsync(
        SyncItem item,
        NamespaceAuthorizationResult authorization,
        CancellationToken cancellationToken);
}

public interface IPrivateFolderService
{
    Task<PrivateFolderSummary> CreateAsync(
        CreatePrivateFolderRequest request,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<PrivateFolderSummary>> ListAsync(
        Guid accountId,
        CancellationToken cancellationToken);
}
