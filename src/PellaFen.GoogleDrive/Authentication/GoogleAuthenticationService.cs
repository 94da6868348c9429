/*
 * Tracks which Google account is connected and reports that connection as a
 * CloudAuthenticationStatus. The active connection is two settings, a session key and an account
 * id. SaveActiveContextAsync writes them, and GetActiveContextAsync reads them back. The session
 * key names the token kept by the OAuth client, and the account id points into the account
 * repository. Connect and reconnect run the OAuth client, upsert the account, then save the
 * context. Logout revokes, deactivates the account and clears both settings.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.GoogleDrive.Authentication;

public sealed class GoogleAuthenticationService : ICloudAuthenticationService
{
    private readonly IGoogleOAuthClient _oauthClient;
    private readonly ICloudAccountRepository _accounts;
    private readonly ISettingsRepository _settings;
    private readonly TimeProvider _timeProvider;
    public const string GoogleDriveProviderId = "google-drive";
    internal const string ActiveSessionSetting = "authentication.google.active-session";
    internal const string ActiveAccountSetting = "authentication.google.active-account";

    public GoogleAuthenticationService(IGoogleOAuthClient oauthClient, ICloudAccountRepository accounts, ISettingsRepository settings, TimeProvider timeProvider)
    {
        _oauthClient = oauthClient;
        _accounts = accounts;
        _settings = settings;
        _timeProvider = timeProvider;
    }

    public string ProviderId => GoogleDriveProviderId;

    public async Task<CloudAuthenticationStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var context = await GetActiveContextAsync(cancellationToken).ConfigureAwait(false);
        // The not-configured status still names the last active account when a context is
        // recorded.
        if (!_oauthClient.IsConfigured)
        {
            var account = context is null
                ? null
                : await _accounts.GetAsync(context.AccountId, cancellationToken).ConfigureAwait(false);
            return CreateStatus(CloudAuthenticationState.NotConfigured, account, safeMessage: "Google OAuth client belum dikonfigurasi untuk Windows user ini.");
        }

        if (context is null) return CreateStatus(CloudAuthenticationState.Disconnected);

        var accountModel = await _accounts.GetAsync(context.AccountId, cancellationToken).ConfigureAwait(false);
        var stored = await _oauthClient.GetStoredStatusAsync(context.SessionKey, cancellationToken).ConfigureAwait(false);
        // A missing account row or a missing stored token both call for a fresh sign-in.
        if (accountModel is null || !stored.Exists)
            return CreateStatus(CloudAuthenticationState.ReconnectRequired, accountModel, stored.AccessTokenExpiresUtc, "Credential aman tidak ditemukan; hubungkan kembali akun Google.");

        // Reconnect is required only when the access token expires within a minute and cannot be
        // refreshed. At 12:00, an expiry of 12:00:30 with no refresh token gives
        // ReconnectRequired, and the same expiry with a refresh token gives Connected. A null
        // expiry makes the comparison false, so it counts as Connected.
        var state = stored.AccessTokenExpiresUtc <= _timeProvider.GetUtcNow().AddMinutes(1) && !stored.CanRefresh
            ? CloudAuthenticationState.ReconnectRequired
            : CloudAuthenticationState.Connected;

        return CreateStatus(state, accountModel, stored.AccessTokenExpiresUtc, state == CloudAuthenticationState.ReconnectRequired ? "Sesi Google telah kedaluwarsa dan perlu dihubungkan kembali." : null);
    }

    public async Task<CloudAuthenticationStatus> ConnectAsync(CancellationToken cancellationToken)
    {
        if (!_oauthClient.IsConfigured) return await GetStatusAsync(cancellationToken).ConfigureAwait(false);

        // Each connect uses a new 32-character hex session key, so its token is stored under a key
        // no earlier connection used.
        var sessionKey = Guid.NewGuid().ToString("N");
        var grant = await _oauthClient.AuthorizeAsync(sessionKey, cancellationToken).ConfigureAwait(false);
        var account = await SaveAccountAsync(grant, cancellationToken).ConfigureAwait(false);
        // The account is upserted before the context is saved, so the saved account id refers to a
        // row that was written.
        await SaveActiveContextAsync(sessionKey, account.Id, cancellationToken).ConfigureAwait(false);
        return CreateStatus(CloudAuthenticationState.Connected, account, grant.AccessTokenExpiresUtc);
    }

    public async Task<CloudAuthenticationStatus> ReconnectAsync(CancellationToken cancellationToken)
    {
        if (!_oauthClient.IsConfigured) return await GetStatusAsync(cancellationToken).ConfigureAwait(false);

        var context = await GetActiveContextAsync(cancellationToken).ConfigureAwait(false);
        // With no active context there is no session key to reuse, so reconnect becomes a fresh
        // connect.
        if (context is null) return await ConnectAsync(cancellationToken).ConfigureAwait(false);

        // The existing session key is kept, so the new token replaces the old one under the same
        // key.
        var grant = await _oauthClient.ReconnectAsync(context.SessionKey, cancellationToken).ConfigureAwait(false);
        var account = await SaveAccountAsync(grant, cancellationToken).ConfigureAwait(false);
        await SaveActiveContextAsync(context.SessionKey, account.Id, cancellationToken).ConfigureAwait(false);
        return CreateStatus(CloudAuthenticationState.Connected, account, grant.AccessTokenExpiresUtc);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        var context = await GetActiveContextAsync(cancellationToken).ConfigureAwait(false);
        if (context is null) return;

        // Only GoogleAuthenticationException is held back; cancellation and other exceptions still
        // propagate, after the finally block has run.
        Exception? revokeFailure = null;
        try
        {
            await _oauthClient.RevokeAsync(context.SessionKey, cancellationToken).ConfigureAwait(false);
        }
        catch (GoogleAuthenticationException exception)
        {
            revokeFailure = exception;
        }
        finally
        {
            // Local disconnect happens whatever the revoke did: the account row is kept but marked
            // inactive, and both context settings are removed.
            var accountModel = await _accounts.GetAsync(context.AccountId, cancellationToken).ConfigureAwait(false);
            if (accountModel is not null)
            {
                await _accounts.UpsertAsync(accountModel with { IsActive = false, UpdatedUtc = _timeProvider.GetUtcNow() }, cancellationToken).ConfigureAwait(false);
            }
            await _settings.DeleteAsync(ActiveSessionSetting, cancellationToken).ConfigureAwait(false);
            await _settings.DeleteAsync(ActiveAccountSetting, cancellationToken).ConfigureAwait(false);
        }

        // The revoke failure is reported only after cleanup, with the original exception as its
        // inner exception.
        if (revokeFailure is not null)
            throw new GoogleAuthenticationException("Akun dilepas secara lokal, tetapi Google tidak mengonfirmasi pencabutan token.", revokeFailure);
    }

    private async Task<CloudAccount> SaveAccountAsync(GoogleOAuthGrant grant, CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        // Matching on provider and subject lets a repeat sign-in to the same Google account keep
        // its id and creation time; a new subject gets a fresh id with now as both timestamps.
        var existing = await _accounts.GetByProviderSubjectAsync(ProviderId, grant.SubjectId, cancellationToken).ConfigureAwait(false);
        var account = new CloudAccount(
            existing?.Id ?? Guid.NewGuid(),
            ProviderId,
            grant.SubjectId,
            grant.DisplayName,
            grant.Email,
            true,
            existing?.CreatedUtc ?? now,
            now);
        await _accounts.UpsertAsync(account, cancellationToken).ConfigureAwait(false);
        return account;
    }

    private async Task<ActiveContext?> GetActiveContextAsync(CancellationToken cancellationToken)
    {
        var sessionKey = await _settings.GetAsync(ActiveSessionSetting, cancellationToken).ConfigureAwait(false);
        var rawAccountId = await _settings.GetAsync(ActiveAccountSetting, cancellationToken).ConfigureAwait(false);
        // A blank session key or an account id that is not a GUID yields no context, which the
        // callers treat as disconnected.
        return !string.IsNullOrWhiteSpace(sessionKey) && Guid.TryParse(rawAccountId, out var accountId)
            ? new ActiveContext(sessionKey, accountId)
            : null;
    }

    private async Task SaveActiveContextAsync(string sessionKey, Guid accountId, CancellationToken cancellationToken)
    {
        await _settings.SetAsync(ActiveSessionSetting, sessionKey, cancellationToken).ConfigureAwait(false);
        // The id is written in the hyphenated D format, which Guid.TryParse reads back.
        await _settings.SetAsync(ActiveAccountSetting, accountId.ToString("D"), cancellationToken).ConfigureAwait(false);
    }

    private CloudAuthenticationStatus CreateStatus(CloudAuthenticationState state, CloudAccount? account = null, DateTimeOffset? expiration = null, string? safeMessage = null)
        => new(ProviderId, state, account?.Id, account?.DisplayName, account?.Email, expiration, safeMessage);

    private sealed record ActiveContext(string SessionKey, Guid AccountId);
}
