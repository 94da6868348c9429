/*
 * Declares storage for a Google OAuth client id and secret: reading its status, saving both values
 * in one call, or clearing them.
 */
namespace PellaFen.Application.Cloud;

public interface IGoogleOAuthConfigurationService
{
    Task<OAuthClientConfigurationStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task SaveAsync(string clientId, string clientSecret, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}
