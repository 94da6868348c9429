/*
 * Manages explicit access on a Google Drive folder through the Drive v3 API. It lists, creates,
 * updates and deletes folder permissions, and it reads or toggles whether the folder inherits
 * permissions from its parent. Each public call builds its own DriveService from the factory and
 * disposes it when the call finishes. Calls that change access or the inheritance flag run inside
 * a per-folder semaphore held in _folderLocks, so within this instance changes to one folder ID
 * run one after another while different folders proceed in parallel. Map and MapFolderPolicy turn
 * Drive data into domain records, and a 404 when listing or reading a policy surfaces as
 * CloudAccessDeniedException.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;
using PellaFen.Application.Cloud;
using PellaFen.Domain;
using PellaFen.GoogleDrive.Authentication;
using Google;
using Google.Apis.Drive.v3;
using GoogleData = Google.Apis.Drive.v3.Data;

namespace PellaFen.GoogleDrive.Provider;

/// <summary>
/// Native Google Drive implementation of the explicit folder-access contract.
/// </summary>
public sealed class GoogleDrivePermissionService(IGoogleDriveServiceFactory serviceFactory) : ICloudPermissionService
{
    /// <summary>
    /// Partial-response field mask for a permission. permissionDetails is requested so that Map can
    /// tell inherited grants from grants set directly on the folder.
    /// </summary>
    private const string PermissionFields = "id,type,emailAddress,role,deleted,permissionDetails(inherited,inheritedFrom,permissionType,role)";
    /// <summary>
    /// Field mask for folder metadata. mimeType lets MapFolderPolicy reject non-folders, and the
    /// capability flags decide whether the inheritance toggle is allowed.
    /// </summary>
    private const string FolderPolicyFields = "id,mimeType,inheritedPermissionsDisabled,capabilities(canDisableInheritedPermissions,canEnableInheritedPermissions,canListChildren)";
    /// <summary>
    /// Holds one binary semaphore per folder ID, with keys compared ordinally. An entry is created
    /// the first time a folder is changed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _folderLocks = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public string ProviderId => GoogleAuthenticationService.GoogleDriveProviderId;

    /// <inheritdoc />
    public async Task<IReadOnlyList<CloudFolderPermission>> ListPermissionsAsync(
        string remoteFolderId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteFolderId);
        try
        {
            using var service = await serviceFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            var permissions = new List<CloudFolderPermission>();
            string? pageToken = null;
            // Follows nextPageToken until Drive returns none, and the first request sends a null
            // token. With PageSize 100, a folder with 250 permissions takes three requests.
            do
            {
                var request = service.Permissions.List(remoteFolderId);
                // Lets Drive accept folders that live in shared drives. Every request in this
                // class sets the same flag.
                request.SupportsAllDrives = true;
                request.PageSize = 100;
                request.PageToken = pageToken;
                request.Fields = "nextPageToken,permissions(" + PermissionFields + ")";
                var page = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                // A page with no permissions collection adds nothing. Entries flagged deleted are
                // dropped, and a missing Deleted flag counts as not deleted.
                permissions.AddRange((page.Permissions ?? [])
                    .Where(permission => permission.Deleted != true)
                    .Select(Map));
                pageToken = page.NextPageToken;
            }
            while (!string.IsNullOrWhiteSpace(pageToken));

            return permissions;
        }
        catch (GoogleApiException exception) when (IsDefinitiveAccessLoss(exception))
        {
            // Only a 404 counts as a definite loss of access. Other API errors, such as 403 or
            // rate limiting, propagate unchanged as GoogleApiException.
            throw new CloudAccessDeniedException(
                "Provider confirms that this restricted folder is no longer accessible.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<CloudFolderPermission> GrantUserAccessAsync(
        string remoteFolderId,
        string email,
        CloudPermissionRole role,
        CancellationToken cancellationToken)
    {
        ValidateMutation(remoteFolderId, role);
        // Only the parsed Address part is sent to Drive, so an input that includes a display name
        // still shares with the bare address.
        if (!MailAddress.TryCreate(email, out var address))
        {
            throw new ArgumentException("A valid explicit user email is required.", nameof(email));
        }

        // Input is validated before the folder lock is taken, so bad input fails without waiting
        // behind other changes to the same folder.
        return await WithFolderLockAsync(remoteFolderId, async () =>
        {
            using var service = await serviceFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            var request = service.Permissions.Create(
                new GoogleData.Permission { Type = "user", Role = ToGoogleRole(role), EmailAddress = address.Address },
                remoteFolderId);
            request.SupportsAllDrives = true;
            request.SendNotificationEmail = true;
            request.Fields = PermissionFields;
            // The created permission is requested with the PermissionFields mask, so Map receives
            // its id, role and details.
            return Map(await request.ExecuteAsync(cancellationToken).ConfigureAwait(false));
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task RevokeAccessAsync(string remoteFolderId, string permissionId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteFolderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(permissionId);

        // Delete returns no body, so the non-generic lock overload is used.
        return WithFolderLockAsync(remoteFolderId, async () =>
        {
            using var service = await serviceFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            var request = service.Permissions.Delete(remoteFolderId, permissionId);
            request.SupportsAllDrives = true;
            await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<CloudFolderPermission> ChangeRoleAsync(
        string remoteFolderId,
        string permissionId,
        CloudPermissionRole role,
        CancellationToken cancellationToken)
    {
        ValidateMutation(remoteFolderId, role);
        ArgumentException.ThrowIfNullOrWhiteSpace(permissionId);

        return await WithFolderLockAsync(remoteFolderId, async () =>
        {
            using var service = await serviceFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            // Only Role goes in the body, so the existing permission keeps its principal and only
            // its role changes.
            var request = service.Permissions.Update(
                new GoogleData.Permission { Role = ToGoogleRole(role) }, remoteFolderId, permissionId);
            request.SupportsAllDrives = true;
            request.Fields = PermissionFields;
            return Map(await request.ExecuteAsync(cancellationToken).ConfigureAwait(false));
        }, cancellationToken).ConfigureAwait(false);
    }
    /// <inheritdoc />
    public async Task<CloudFolderAccessPolicy> GetFolderAccessPolicyAsync(
        string remoteFolderId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteFolderId);
        try
        {
            using var service = await serviceFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            return await GetFolderAccessPolicyCoreAsync(service, remoteFolderId, cancellationToken).ConfigureAwait(false);
        }
        catch (GoogleApiException exception) when (IsDefinitiveAccessLoss(exception))
        {
            throw new CloudAccessDeniedException(
                "Provider confirms that this restricted folder is no longer accessible.",
                exception);
        }
    }

    /// <inheritdoc />
    public Task<CloudFolderAccessPolicy> SetInheritedPermissionsDisabledAsync(
        string remoteFolderId,
        bool disabled,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteFolderId);
        return WithFolderLockAsync(remoteFolderId, async () =>
        {
            using var service = await serviceFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            // The policy is read inside the lock, so the comparison and the later write see no
            // other change made through this instance in between.
            var current = await GetFolderAccessPolicyCoreAsync(
                service,
                remoteFolderId,
                cancellationToken).ConfigureAwait(false);
            // When the folder already has the requested state, the fetched policy is returned and
            // nothing is written.
            if (current.InheritedPermissionsDisabled == disabled)
            {
                return current;
            }

            // The capability checked matches the direction of the change. For example,
            // disabled=true with CanDisableInheritedPermissions false throws before any update is
            // sent.
            if (disabled ? !current.CanDisableInheritedPermissions : !current.CanEnableInheritedPermissions)
            {
                throw new UnauthorizedAccessException(
                    disabled
                        ? "The provider does not allow inherited permissions to be disabled for this folder."
                        : "The provider does not allow inherited permissions to be enabled for this folder.");
            }

            var request = service.Files.Update(
                new GoogleData.File { InheritedPermissionsDisabled = disabled },
                remoteFolderId);
            request.SupportsAllDrives = true;
            request.Fields = FolderPolicyFields;
            // The response is mapped with the same mask, and the flag is checked again to confirm
            // that Drive actually applied the change.
            var updated = MapFolderPolicy(await request.ExecuteAsync(cancellationToken).ConfigureAwait(false));
            if (updated.InheritedPermissionsDisabled != disabled)
            {
                throw new IOException("Google Drive did not apply the requested limited-access policy.");
            }
            return updated;
        }, cancellationToken);
    }

    private async Task WithFolderLockAsync(
        string remoteFolderId,
        Func<Task> operation,
        CancellationToken cancellationToken)
    {
        // Under contention GetOrAdd may run the factory more than once, but all callers receive
        // the single semaphore stored for that ID.
        var gate = _folderLocks.GetOrAdd(remoteFolderId, _ => new SemaphoreSlim(1, 1));
        // A cancelled wait throws before the try block begins, so no release runs for a wait that
        // never succeeded.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await operation().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Uses the same locking as the non-generic overload and passes the operation's result back to
    /// the caller.
    /// </summary>
    private async Task<T> WithFolderLockAsync<T>(
        string remoteFolderId,
        Func<Task<T>> operation,
        CancellationToken cancellationToken)
    {
        var gate = _folderLocks.GetOrAdd(remoteFolderId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// This precondition is shared by grant and role change. Owner is refused here, and
    /// ToGoogleRole later rejects any role other than Editor or Viewer.
    /// </summary>
    private static void ValidateMutation(string remoteFolderId, CloudPermissionRole role)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteFolderId);
        if (role == CloudPermissionRole.Owner)
        {
            throw new InvalidOperationException(
                "Ownership transfer is not permitted through restricted-folder access management.");
        }
    }

    private static string ToGoogleRole(CloudPermissionRole role) => role switch
    {
        CloudPermissionRole.Editor => "writer",
        CloudPermissionRole.Viewer => "reader",
        _ => throw new InvalidOperationException("Only Editor or Viewer can be granted explicitly.")
    };

    private static bool IsDefinitiveAccessLoss(GoogleApiException exception)
    {
        return exception.HttpStatusCode == HttpStatusCode.NotFound;
    }

    private static CloudFolderPermission Map(GoogleData.Permission permission)
    {
        // A permission without an id throws, so a single malformed entry aborts the whole listing.
        ArgumentException.ThrowIfNullOrWhiteSpace(permission.Id);
        var details = permission.PermissionDetails ?? [];
        // A permission can carry several details. With one inherited and one direct detail, both
        // flags are true. With no details at all, the permission counts only as direct.
        var hasInheritedOrigin = details.Any(value => value.Inherited == true);
        var isLiteral = details.Count == 0 || details.Any(value => value.Inherited != true);
        var principalType = permission.Type switch
        {
            "user" => PermissionPrincipalType.User,
            "group" => PermissionPrincipalType.Group,
            "domain" => PermissionPrincipalType.Domain,
            "anyone" => PermissionPrincipalType.Anyone,
            _ => throw new InvalidDataException("Google returned an unsupported permission type.")
        };
        // Drive's shared-drive roles fold into the three domain roles: organizer becomes Owner,
        // fileOrganizer becomes Editor and commenter becomes Viewer. Any other role or type throws
        // InvalidDataException.
        var role = permission.Role switch
        {
            "owner" or "organizer" => CloudPermissionRole.Owner,
            "writer" or "fileOrganizer" => CloudPermissionRole.Editor,
            "reader" or "commenter" => CloudPermissionRole.Viewer,
            _ => throw new InvalidDataException("Google returned an unsupported permission role.")
        };

        // The inherited-from value comes only from the first inherited detail, and it is null when
        // nothing is inherited.
        return new CloudFolderPermission(
            permission.Id,
            principalType,
            permission.Id,
            permission.EmailAddress,
            role,
            isLiteral,
            hasInheritedOrigin,
            details.FirstOrDefault(value => value.Inherited == true)?.InheritedFrom);
    }

    private static async Task<CloudFolderAccessPolicy> GetFolderAccessPolicyCoreAsync(
        DriveService service,
        string remoteFolderId,
        CancellationToken cancellationToken)
    {
        var request = service.Files.Get(remoteFolderId);
        request.SupportsAllDrives = true;
        request.Fields = FolderPolicyFields;
        return MapFolderPolicy(await request.ExecuteAsync(cancellationToken).ConfigureAwait(false));
    }

    private static CloudFolderAccessPolicy MapFolderPolicy(GoogleData.File folder)
    {
        // The MIME type is compared ordinally with the Drive folder type, so files and other item
        // types are rejected.
        if (!string.Equals(folder.MimeType, "application/vnd.google-apps.folder", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Limited access can only be configured on a folder.");
        }

        // A missing capabilities object or a missing flag reads as false, so an absent capability
        // blocks the toggle in SetInheritedPermissionsDisabledAsync.
        return new CloudFolderAccessPolicy(
            folder.InheritedPermissionsDisabled == true,
            folder.Capabilities?.CanDisableInheritedPermissions == true,
            folder.Capabilities?.CanEnableInheritedPermissions == true,
            folder.Capabilities?.CanListChildren == true);
    }
}
