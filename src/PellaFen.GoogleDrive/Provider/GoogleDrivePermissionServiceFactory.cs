using PellaFen.Application.Cloud;
using PellaFen.GoogleDrive.Authentication;

namespace PellaFen.GoogleDrive.Provider;

/// <summary>
/// Factory that routes provider identifiers to the native Google Drive permission service.
/// </summary>
public sealed class GoogleDrivePermissionServiceFactory(GoogleDrivePermissionService service)
    : ICloudPermissionServiceFactory
{
    /// <inheritdoc />
    public ICloudPermissionService Create(string providerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        // Only "google-drive" is accepted, in any letter case. Every call returns the same
        // injected service, so all callers share its per-folder locks.
        if (!string.Equals(providerId, GoogleAuthenticationService.GoogleDriveProviderId, StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"Cloud permission provider '{providerId}' is not registered.");
        }

        return service;
    }
}
