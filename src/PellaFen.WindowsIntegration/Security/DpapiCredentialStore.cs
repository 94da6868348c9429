/*
 * Stores secret bytes per namespace and key as files encrypted with Windows DPAPI for the current
 * user. The namespace and the key are each SHA-256 hashed to hex, giving one directory per
 * namespace and one .bin file per key under the credentials directory. As a result the raw names
 * never appear in paths. Each file is a fixed header followed by the DPAPI blob. Writes go to a
 * temporary file that is then moved over the target, and plaintext and ciphertext buffers are
 * zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using PellaFen.Application.SystemServices;

namespace PellaFen.WindowsIntegration.Security;

public sealed class DpapiCredentialStore : ISecureCredentialStore
{
    private static readonly byte[] FileHeader = "GCDP\u0001"u8.ToArray();
    /// <summary>
    /// The same entropy must be supplied to unprotect, so changing its input makes every existing
    /// file unreadable.
    /// </summary>
    private static readonly byte[] OptionalEntropy = SHA256.HashData("PellaFen.DpapiCredentialStore.v1"u8);

    private readonly IAppDataPaths paths;

    public DpapiCredentialStore(IAppDataPaths paths)
    {
        this.paths = paths;
    }

    public async Task StoreAsync(
        string credentialNamespace,
        string key,
        ReadOnlyMemory<byte> value,
        CancellationToken cancellationToken)
    {
        Validate(credentialNamespace, key);
        cancellationToken.ThrowIfCancellationRequested();

        var directory = GetNamespaceDirectory(credentialNamespace);
        Directory.CreateDirectory(directory);
        // Copied into an owned array so it can be zeroed afterwards. The caller's memory is not
        // cleared.
        var plaintext = value.ToArray();
        byte[]? protectedValue = null;
        try
        {
            // CurrentUser scope means only the same Windows user can decrypt the blob.
            protectedValue = ProtectedData.Protect(
                plaintext,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
            var fileContent = new byte[FileHeader.Length + protectedValue.Length];
            FileHeader.CopyTo(fileContent, 0);
            protectedValue.CopyTo(fileContent, FileHeader.Length);

            var destination = GetCredentialPath(credentialNamespace, key);
            // The temporary file sits in the destination directory, so the move replaces the
            // target with a complete file rather than a partly written one.
            var temporary = Path.Combine(directory, $"{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllBytesAsync(
                    temporary,
                    fileContent,
                    cancellationToken).ConfigureAwait(false);
                File.Move(temporary, destination, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists. It is only deleted
                // here when the write or the move failed.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            if (protectedValue is not null)
            {
                CryptographicOperations.ZeroMemory(protectedValue);
            }
        }
    }

    public async Task<byte[]?> RetrieveAsync(
        string credentialNamespace,
        string key,
        CancellationToken cancellationToken)
    {
        Validate(credentialNamespace, key);
        var path = GetCredentialPath(credentialNamespace, key);
        // A missing credential returns null instead of throwing.
        if (!File.Exists(path))
        {
            return null;
        }

        var content = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // The file must be longer than the header and start with it. Example: with the 5-byte
        // header, a 5-byte file is rejected because it holds no blob.
        if (content.Length <= FileHeader.Length ||
            !content.AsSpan(0, FileHeader.Length).SequenceEqual(FileHeader))
        {
            throw new CryptographicException("The secure credential payload is invalid.");
        }

        var protectedValue = content.AsSpan(FileHeader.Length).ToArray();
        try
        {
            // The decrypted array is returned to the caller and is not zeroed here. A wrong user
            // or wrong entropy makes Unprotect throw.
            return ProtectedData.Unprotect(
                protectedValue,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedValue);
            CryptographicOperations.ZeroMemory(content);
        }
    }

    public Task DeleteAsync(
        string credentialNamespace,
        string key,
        CancellationToken cancellationToken)
    {
        Validate(credentialNamespace, key);
        cancellationToken.ThrowIfCancellationRequested();
        var path = GetCredentialPath(credentialNamespace, key);
        // Deleting a key that was never stored does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    public Task DeleteNamespaceAsync(
        string credentialNamespace,
        CancellationToken cancellationToken)
    {
        // Only the namespace is checked, because no key is involved.
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialNamespace);
        cancellationToken.ThrowIfCancellationRequested();
        var directory = GetNamespaceDirectory(credentialNamespace);
        if (Directory.Exists(directory))
        {
            // Recursive delete removes every key stored under the namespace.
            Directory.Delete(directory, recursive: true);
        }

        return Task.CompletedTask;
    }

    private string GetNamespaceDirectory(string credentialNamespace)
    {
        paths.EnsureCreated();
        return Path.Combine(paths.CredentialsDirectory, Hash(credentialNamespace));
    }

    private string GetCredentialPath(string credentialNamespace, string key)
    {
        return Path.Combine(GetNamespaceDirectory(credentialNamespace), Hash(key) + ".bin");
    }

    /// <summary>
    /// UTF-8 bytes are hashed with SHA-256 into 64 uppercase hex characters. Hashing is
    /// case-sensitive, so "Key" and "key" map to different files.
    /// </summary>
    private static string Hash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    private static void Validate(string credentialNamespace, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialNamespace);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
    }
}
