/*
 * Signs a user in to Google through a browser, keeps the resulting tokens in SecureGoogleDataStore
 * under a session key chosen by the caller, and turns a working credential into an account
 * identity by calling the userinfo endpoint. Each operation builds its own authorization code flow
 * from the options, with endpoints set through WithEndpoints, so the data store is the only state
 * shared between calls. AuthorizeAsync and ReconnectAsync both end in GetGrantAsync, and
 * GetCredentialAsync hands back a live credential. RevokeAsync and GetStoredStatusAsync act on
 * whatever token the store holds for the key.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.Extensions.Options;

namespace PellaFen.GoogleDrive.Authentication;

public sealed class GoogleApiOAuthClient : IGoogleOAuthClient
{
    private readonly SecureGoogleDataStore _dataStore;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GoogleOAuthOptions _options;

    public GoogleApiOAuthClient(IOptions<GoogleOAuthOptions> options, SecureGoogleDataStore dataStore, IHttpClientFactory httpClientFactory)
    {
        _dataStore = dataStore;
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
    }

    public bool IsConfigured => _options.IsConfigured;

    public async Task<GoogleOAuthGrant> AuthorizeAsync(string sessionKey, CancellationToken cancellationToken)
    {
        // Both checks run before the try block, so their InvalidOperationException and
        // ArgumentException reach the caller unwrapped.
        EnsureConfigured();
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        try
        {
            var credential = await AuthorizeWithBrowserAsync(sessionKey, cancellationToken).ConfigureAwait(false);
            return await GetGrantAsync(credential, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged; without this clause the general catch below
            // would wrap it.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure becomes the inner exception here, including a
            // GoogleAuthenticationException raised by GetGrantAsync.
            throw new GoogleAuthenticationException("Google authorization was not completed.", exception);
        }
    }

    public async Task<GoogleOAuthGrant> ReconnectAsync(string sessionKey, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);

        try
        {
            var flow = CreateFlow();
            var token = await flow.LoadTokenAsync(sessionKey, cancellationToken).ConfigureAwait(false);
            // A refresh is tried only when a token is stored and it has a refresh token; otherwise
            // control goes straight to the browser path below.
            if (token is not null && !string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                var existing = new UserCredential(flow, sessionKey, token);
                // A false result, or a refresh token the server reports expired or revoked, means
                // the refresh was refused; control falls through to a fresh browser sign-in.
                bool refreshed;
                try
                {
                    refreshed = await existing.RefreshTokenAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (TokenResponseException exception) when (exception.Error?.Error == "invalid_grant")
                {
                    refreshed = false;
                }
                if (refreshed)
                    return await GetGrantAsync(existing, cancellationToken).ConfigureAwait(false);
            }

            // This is reached when there was no usable token or the refresh was refused; removing
            // the old token means the browser sign-in starts with nothing saved under this key.
            await _dataStore.DeleteAsync<TokenResponse>(sessionKey).ConfigureAwait(false);
            var credential = await AuthorizeWithBrowserAsync(sessionKey, cancellationToken).ConfigureAwait(false);
            return await GetGrantAsync(credential, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new GoogleAuthenticationException("Google reconnect was not completed.", exception);
        }
    }

    /// <summary>
    /// Reads the store directly, without building a flow or calling EnsureConfigured, so it works
    /// even when the client ID and secret are missing and never contacts Google.
    /// </summary>
    public async Task<GoogleStoredCredentialStatus> GetStoredStatusAsync(string sessionKey, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);

        var token = await _dataStore.GetAsync<TokenResponse>(sessionKey).ConfigureAwait(false);
        return token is null
            ? new GoogleStoredCredentialStatus(false, false, null)
            : new GoogleStoredCredentialStatus(
                true,
                !string.IsNullOrWhiteSpace(token.RefreshToken),
                GetExpiration(token));
    }

    public async Task<UserCredential> GetCredentialAsync(string sessionKey, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);

        var flow = CreateFlow();
        var token = await flow.LoadTokenAsync(sessionKey, cancellationToken).ConfigureAwait(false);
        // This check sits outside the try block, so a missing token is thrown as is rather than
        // wrapped.
        if (token is null) throw new GoogleAuthenticationException("Credential Google tidak ditemukan; hubungkan kembali akun.", null);

        var credential = new UserCredential(flow, sessionKey, token);
        try
        {
            // Requesting an access token refreshes a stale one first, and the flow's data store
            // receives the new token, so the credential returned is ready for use; a refusal means
            // signing in again.
            await credential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            return credential;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new GoogleAuthenticationException("Credential Google perlu dihubungkan kembali.", exception);
        }
    }

    /// <summary>
    /// The finally block deletes the local token in every case: options not configured, no token
    /// stored, revocation refused, or cancellation.
    /// </summary>
    public async Task RevokeAsync(string sessionKey, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);

        try
        {
            if (IsConfigured)
            {
                var flow = CreateFlow();
                var token = await flow.LoadTokenAsync(sessionKey, cancellationToken).ConfigureAwait(false);
                if (token is not null)
                {
                    var credential = new UserCredential(flow, sessionKey, token);
                    await credential.RevokeTokenAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // The finally block runs before this exception leaves the method, so by the time a
            // caller sees it the local token is already gone.
            throw new GoogleAuthenticationException("Google could not confirm remote token revocation.", exception);
        }
        finally
        {
            await _dataStore.DeleteAsync<TokenResponse>(sessionKey).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// This initializer carries only the client secrets; the broker receives the scopes and the
    /// data store as arguments instead.
    /// </summary>
    private Task<UserCredential> AuthorizeWithBrowserAsync(string sessionKey, CancellationToken cancellationToken)
    {
        var initializer = WithEndpoints(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = new ClientSecrets
            {
                ClientId = _options.ClientId,
                ClientSecret = _options.ClientSecret
            }
        });

        // The fourth argument turns on PKCE; the data store holds the
        // resulting token under the session key.
        return GoogleWebAuthorizationBroker.AuthorizeAsync(
            initializer,
            _options.Scopes,
            sessionKey,
            true,
            cancellationToken,
            _dataStore);
    }

    /// <summary>
    /// Unlike the browser path, this flow holds the scopes and data store itself, which
    /// LoadTokenAsync, refresh and revocation depend on.
    /// </summary>
    private GoogleAuthorizationCodeFlow CreateFlow()
    {
        var initializer = WithEndpoints(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = new ClientSecrets
            {
                ClientId = _options.ClientId,
                ClientSecret = _options.ClientSecret
            },
            Scopes = _options.Scopes,
            DataStore = _dataStore
        });

        return new GoogleAuthorizationCodeFlow(initializer);
    }

    /// <summary>
    /// The flow's addresses can only be set through the library's internal constructor meant for
    /// alternative OAuth endpoints, so it is reached by reflection; the settings default to
    /// Google's own addresses.
    /// </summary>
    private GoogleAuthorizationCodeFlow.Initializer WithEndpoints(GoogleAuthorizationCodeFlow.Initializer settings)
    {
        // The three endpoint strings are passed in the order authorization, token, revoke.
        var initializer = (GoogleAuthorizationCodeFlow.Initializer)Activator.CreateInstance(
            typeof(GoogleAuthorizationCodeFlow.Initializer),
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            [_options.AuthorizationEndpoint, _options.TokenEndpoint, _options.RevokeEndpoint],
            null)!;
        // Only these three settings are copied from the caller's initializer; anything else set on
        // it is dropped.
        initializer.ClientSecrets = settings.ClientSecrets;
        initializer.Scopes = settings.Scopes;
        initializer.DataStore = settings.DataStore;
        return initializer;
    }

    private async Task<GoogleOAuthGrant> GetGrantAsync(UserCredential credential, CancellationToken cancellationToken)
    {
        // This call may refresh the token, so the expiry read from credential.Token at the end is
        // that of the token actually in use.
        var accessToken = await credential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        using var request = new HttpRequestMessage(HttpMethod.Get, _options.UserInfoEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var client = _httpClientFactory.CreateClient(nameof(GoogleApiOAuthClient));
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success answer from the userinfo endpoint, such as a rejected bearer token, ends
        // the grant without an identity.
        if (!response.IsSuccessStatusCode) throw new GoogleAuthenticationException("Google account identity could not be verified.", null);

        var profile = await response.Content.ReadFromJsonAsync<GoogleUserInfo>(cancellationToken).ConfigureAwait(false);
        // The subject must be present because the service matches stored accounts by provider and
        // subject.
        if (profile is null || string.IsNullOrWhiteSpace(profile.Subject)) throw new GoogleAuthenticationException("Google returned an incomplete account identity.", null);

        // The display name falls back from name to email to a fixed label: a blank name with an
        // email present gives the email, and a blank name with a null email gives the label.
        var displayName = string.IsNullOrWhiteSpace(profile.Name) ? profile.Email ?? "Google Drive account" : profile.Name;
        return new GoogleOAuthGrant(profile.Subject, displayName, profile.Email, GetExpiration(credential.Token));
    }

    private void EnsureConfigured()
    {
        if (!IsConfigured)
            throw new InvalidOperationException("Google OAuth client configuration is not available for this Windows user.");
    }

    /// <summary>
    /// Expiry is issue time read as UTC plus lifetime, so a token issued at 10:00:00 with
    /// ExpiresInSeconds 3600 expires at 11:00:00. A null, zero or negative lifetime gives null.
    /// </summary>
    private static DateTimeOffset? GetExpiration(TokenResponse token) =>
        token.ExpiresInSeconds is > 0
            ? new DateTimeOffset(token.IssuedUtc, TimeSpan.Zero).AddSeconds(token.ExpiresInSeconds.Value)
            : null;

    private sealed record GoogleUserInfo(
        [property: JsonPropertyName("sub")] string Subject,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("email")] string? Email);
}
