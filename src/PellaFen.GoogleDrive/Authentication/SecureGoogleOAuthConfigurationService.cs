/*
 * Persists the OAuth client ID and secret as a single JSON entry in the secure credential store
 * and reports whether that entry is present and usable. SaveAsync trims both values before
 * serializing, ClearAsync deletes the entry, and GetStatusAsync reads it through the static
 * LoadAsync, which other code in the assembly can call with any store instance. Serialized and
 * retrieved buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text.Json;

using PellaFen.Application.Cloud;
using PellaFen.Application.SystemServices;

namespace PellaFen.GoogleDrive.Authentication;

public sealed class SecureGoogleOAuthConfigurationService : IGoogleOAuthConfigurationService
{
    internal const string CredentialNamespace = "google-oauth-client";
    internal const string CredentialKey = "desktop-client";
    private readonly ISecureCredentialStore _credentialStore;

    public SecureGoogleOAuthConfigurationService(ISecureCredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    public async Task<OAuthClientConfigurationStatus> GetStatusAsync(
        CancellationToken cancellationToken)
    {
        var credentials = await LoadAsync(_credentialStore, cancellationToken)
            .ConfigureAwait(false);
        // The first flag is true only when both values are non-blank; the second is true whenever
        // an entry exists, even a damaged one.
        return new OAuthClientConfigurationStatus(
            credentials is not null && credentials.IsValid,
            credentials is not null);
    }

    public async Task SaveAsync(
        string clientId,
        string clientSecret,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientSecret);

        // Uses default serializer options, matching LoadAsync, so the stored property names
        // round-trip exactly.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new StoredOAuthClient(clientId.Trim(), clientSecret.Trim()));
        try
        {
            await _credentialStore.StoreAsync(
                CredentialNamespace,
                CredentialKey,
                payload,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        return _credentialStore.DeleteAsync(
            CredentialNamespace,
            CredentialKey,
            cancellationToken);
    }

    internal static async Task<StoredOAuthClient?> LoadAsync(
        ISecureCredentialStore store,
        CancellationToken cancellationToken)
    {
        var payload = await store.RetrieveAsync(
            CredentialNamespace,
            CredentialKey,
            cancellationToken).ConfigureAwait(false);
        // No entry yields null, which GetStatusAsync reports as neither valid nor present.
        if (payload is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<StoredOAuthClient>(payload);
        }
        catch (JsonException)
        {
            // A damaged entry is present but invalid.
            return new StoredOAuthClient(null, null);
        }
        finally
        {
            // Zeroes the retrieved bytes on every path, including the damaged-entry return.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    internal sealed record StoredOAuthClient(string? ClientId, string? ClientSecret)
    {
        /// <summary>
        /// Whitespace-only values count as missing; for example, ClientId " " makes IsValid false.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(ClientId) &&
            !string.IsNullOrWhiteSpace(ClientSecret);
    }
}
