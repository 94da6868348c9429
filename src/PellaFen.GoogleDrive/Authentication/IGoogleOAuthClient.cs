/*
 * Contract for Google OAuth work scoped by a session key: interactive authorization and
 * reconnection return a GoogleOAuthGrant, status checks report the stored credential,
 * GetCredentialAsync yields the library's UserCredential or null, and RevokeAsync removes access.
 */
using Google.Apis.Auth.OAuth2;

namespace PellaFen.GoogleDrive.Authentication;

public interface IGoogleOAuthClient
{
    bool IsConfigured { get; }

    Task<GoogleOAuthGrant> AuthorizeAsync(
        string sessionKey,
        CancellationToken cancellationToken);

    Task<GoogleOAuthGrant> ReconnectAsync(
        string sessionKey,
        CancellationToken cancellationToken);

    Task<GoogleStoredCredentialStatus> GetStoredStatusAsync(
        string sessionKey,
        CancellationToken cancellationToken);

    Task<UserCredential?> GetCredentialAsync(
        string sessionKey,
        CancellationToken cancellationToken);

    Task RevokeAsync(
        string sessionKey,
        CancellationToken cancellationToken);
}
