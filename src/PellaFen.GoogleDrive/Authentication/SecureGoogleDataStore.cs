/*
 * Implements the Google client library's IDataStore on an ISecureCredentialStore, keeping every
 * entry under one namespace. Values are serialized to UTF-8 JSON with web defaults. Each key is
 * prefixed with the value type's full name, so one key stored as two types gives two separate
 * entries. Byte buffers are wiped after each read or write.
 */
using System.Security.Cryptography;
using System.Text.Json;

using Google.Apis.Util.Store;

using PellaFen.Application.SystemServices;

namespace PellaFen.GoogleDrive.Authentication;

public sealed class SecureGoogleDataStore : IDataStore
{
    internal const string CredentialNamespace = "google-oauth";
    private readonly ISecureCredentialStore _credentialStore;
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public SecureGoogleDataStore(ISecureCredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    public Task ClearAsync()
    {
        // Clears only this store's namespace, not other namespaces in the shared credential store.
        return _credentialStore.DeleteNamespaceAsync(CredentialNamespace, CancellationToken.None);
    }

    public Task DeleteAsync<T>(string key)
    {
        return _credentialStore.DeleteAsync(CredentialNamespace, GetStoredKey<T>(key), CancellationToken.None);
    }

    public async Task<T?> GetAsync<T>(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var payload = await _credentialStore.RetrieveAsync(CredentialNamespace, GetStoredKey<T>(key), CancellationToken.None)
            .ConfigureAwait(false);
        // A missing entry yields default(T), which is null for reference types.
        if (payload is null)
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(payload, SerializerOptions);
        }
        finally
        {
            // Wipes the retrieved bytes whether deserialization succeeds or throws; a JSON
            // exception still propagates.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public async Task StoreAsync<T>(string key, T value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        var payload = JsonSerializer.SerializeToUtf8Bytes(value, SerializerOptions);
        try
        {
            await _credentialStore.StoreAsync(CredentialNamespace, GetStoredKey<T>(key), payload, CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static string GetStoredKey<T>(string key)
    {
        // For example, T = System.String and key "abc" give "System.String:abc".
        return $"{typeof(T).FullName}:{key}";
    }
}
