using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.Extensions.Options;
using PellaFen.Application.Persistence;
using PellaFen.GoogleDrive.Authentication;

namespace PellaFen.GoogleDrive.Provider;

/// <summary>
/// A fresh DriveService per call, signed in with the active session's credential; the caller
/// disposes it.
/// </summary>
public sealed class GoogleDriveServiceFactory(
    IGoogleOAuthClient oauthClient,
    ISettingsRepository settings,
    IOptions<GoogleOAuthOptions> options) : IGoogleDriveServiceFactory
{
    public async Task<DriveService> CreateAsync(CancellationToken cancellationToken)
    {
        var sessionKey = await settings.GetAsync(GoogleAuthenticationService.ActiveSessionSetting, cancellationToken).ConfigureAwait(false);
        var accountId = await settings.GetAsync(GoogleAuthenticationService.ActiveAccountSetting, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(sessionKey) || !Guid.TryParse(accountId, out _))
        {
            throw new GoogleAuthenticationException("Belum ada akun Google yang terhubung.");
        }

        var credential = await oauthClient.GetCredentialAsync(sessionKey, cancellationToken).ConfigureAwait(false)
            ?? throw new GoogleAuthenticationException("Credential Google tidak ditemukan; hubungkan kembali akun.");
        return new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "PellaFen",
            BaseUri = options.Value.DriveBaseUri
        });
    }
}
