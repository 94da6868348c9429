// Stand-in for the DPAPI credential store (DpapiCredentialStore), which needs Windows. Values are
// kept as plain files under a folder, one folder per namespace: they are NOT encrypted, so this is
// for tests and runs on machines without Windows only.
using System.Text;
using PellaFen.Application.SystemServices;

namespace PellaFen.Stubs;

public sealed class FileCredentialStore(string directory) : ISecureCredentialStore
{
    public async Task StoreAsync(string credentialNamespace, string key, ReadOnlyMemory<byte> value, CancellationToken cancellationToken)
    {
        var path = PathOf(credentialNamespace, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, value.ToArray(), cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]?> RetrieveAsync(string credentialNamespace, string key, CancellationToken cancellationToken)
    {
        var path = PathOf(credentialNamespace, key);
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false) : null;
    }

    public Task DeleteAsync(string credentialNamespace, string key, CancellationToken cancellationToken)
    {
        File.Delete(PathOf(credentialNamespace, key));
        return Task.CompletedTask;
    }

    public Task DeleteNamespaceAsync(string credentialNamespace, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(directory, Encode(credentialNamespace));
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }

        return Task.CompletedTask;
    }

    private string PathOf(string credentialNamespace, string key) =>
        Path.Combine(directory, Encode(credentialNamespace), Encode(key));

    private static string Encode(string value) => Convert.ToHexString(Encoding.UTF8.GetBytes(value));
}
