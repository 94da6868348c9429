/*
 * Declares how sharing permissions on a remote folder are listed, granted, revoked and re-roled,
 * each keyed by the remote folder id. The two access-policy members have default bodies, so
 * implementations may leave them out.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Cloud;

/// <summary>Manages provider-native sharing for a selected remote folder.</summary>
public interface ICloudPermissionService
{
    string ProviderId { get; }

    Task<IReadOnlyList<CloudFolderPermission>> ListPermissionsAsync(string remoteFolderId, CancellationToken cancellationToken);
    Task<CloudFolderPermission> GrantUserAccessAsync(string remoteFolderId, string email, CloudPermissionRole role, CancellationToken cancellationToken);
    Task RevokeAccessAsync(string remoteFolderId, string permissionId, CancellationToken cancellationToken);
    Task<CloudFolderPermission> ChangeRoleAsync(string remoteFolderId, string permissionId, CloudPermissionRole role, CancellationToken cancellationToken);
    /// <summary>
    /// The default never throws at call time; it returns an already-faulted task, so the
    /// NotSupportedException surfaces only when the caller awaits it.
    /// </summary>
    Task<CloudFolderAccessPolicy> GetFolderAccessPolicyAsync(string remoteFolderId, CancellationToken cancellationToken)
        => Task.FromException<CloudFolderAccessPolicy>(new NotSupportedException("Folder limited-access policy is not supported."));
    Task<CloudFolderAccessPolicy> SetInheritedPermissionsDisabledAsync(string remoteFolderId, bool disabled, CancellationToken cancellationToken)
        => Task.FromException<CloudFolderAccessPolicy>(new NotSupportedException("Folder limited-access policy is not supported."));
}
