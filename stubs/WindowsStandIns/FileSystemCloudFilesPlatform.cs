// Stand-in for the Windows Cloud Files API (WindowsCloudFilesPlatform), which needs Windows.
// Placeholders are plain files and folders under the sync root; what Windows keeps in the
// placeholder (identity, pin state, in-sync state, on-disk size) is kept beside the root, in a
// "<root>.placeholders.json" file next to it, so it survives a restart of the program. A
// cloud-only file is a sparse file of its logical size. Where Windows would hydrate (a pinned file,
// or a file a test opens through HydrateAsync) the content is read from the ICloudFileHydrationSource
// the program registers, as the OS would. A write to a file clears its in-sync state, and a rename
// or move made by someone else keeps the placeholder's identity (followed by inode), as on Windows.
using System.Runtime.InteropServices;
using System.Text.Json;
using PellaFen.Application.CloudFiles;
using PellaFen.Domain;

namespace PellaFen.Stubs;

public sealed class FileSystemCloudFilesPlatform(ICloudFileHydrationSource hydrationSource) : ICloudFilesPlatform
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Placeholder> _placeholders = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _registered = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _connected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reports the fixed version 0.0.0 on every machine, whereas Windows reports the version of the
    /// Cloud Files platform it is running on.
    /// </summary>
    public Task<CloudFilesPlatformVersion> GetVersionAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CloudFilesPlatformVersion(0, 0, 0));

    public Task<bool> IsRegisteredAsync(string syncRootPath, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            var root = Path.GetFullPath(syncRootPath);
            Load(root);
            return Task.FromResult(_registered.Contains(root));
        }
    }

    public Task RegisterAsync(CloudFilesSyncRootRegistration registration, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(registration.Path);
        Directory.CreateDirectory(root);
        lock (_gate)
        {
            Load(root);
            _registered.Add(root);
            Save(root);
        }

        return Task.CompletedTask;
    }

    public Task UnregisterAsync(string syncRootPath, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            var root = Path.GetFullPath(syncRootPath);
            Load(root);
            _registered.Remove(root);
            Save(root);
        }

        return Task.CompletedTask;
    }

    public Task ConnectAsync(string syncRootPath, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            var root = Path.GetFullPath(syncRootPath);
            Load(root);
            if (!_registered.Contains(root))
            {
                throw new IOException("The sync root is not registered.");
            }

            _connected.Add(root);
        }

        return Task.CompletedTask;
    }

    public Task DisconnectAsync(string syncRootPath, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _connected.Remove(Path.GetFullPath(syncRootPath));
        }

        return Task.CompletedTask;
    }

    public Task ApplyPlaceholderAsync(string syncRootPath, CloudFilesPlaceholder placeholder, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, placeholder.RelativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            if (File.Exists(path) || Directory.Exists(path))
            {
                Update(path, placeholder, verifyInSync: true, dehydrate: false);
                return Task.CompletedTask;
            }

            if (placeholder.ItemType == CloudItemType.Folder)
            {
                Directory.CreateDirectory(path);
                _placeholders[path] = new Placeholder(placeholder.Identity, placeholder.LogicalSize) { InSync = true, FileId = FileIdOf(path) };
            }
            else
            {
                WriteSparse(path, placeholder.LogicalSize);
                // A placeholder carries the cloud item's times, as the metadata Windows is given.
                File.SetLastWriteTimeUtc(path, placeholder.ModifiedUtc.UtcDateTime);
                _placeholders[path] = Track(path, new Placeholder(placeholder.Identity, placeholder.LogicalSize) { InSync = true });
            }
        }

        return Task.CompletedTask;
    }

    public Task MovePlaceholderAsync(string syncRootPath, string currentRelativePath, string newRelativePath, CancellationToken cancellationToken)
    {
        var current = Resolve(syncRootPath, currentRelativePath);
        var target = Resolve(syncRootPath, newRelativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                return Task.CompletedTask;
            }

            Require(current);
            if (File.Exists(target) || Directory.Exists(target))
            {
                throw new IOException($"Refusing to overwrite an existing local item: '{target}'.");
            }

            if (Directory.Exists(current))
            {
                Directory.Move(current, target);
            }
            else
            {
                File.Move(current, target);
            }

            foreach (var key in _placeholders.Keys.Where(key => IsSameOrUnder(key, current)).ToArray())
            {
                _placeholders.Remove(key, out var moved);
                _placeholders[target + key[current.Length..]] = moved!;
            }
        }

        return Task.CompletedTask;
    }

    public Task RemovePlaceholderAsync(string syncRootPath, string relativePath, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, relativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            if (Directory.Exists(path))
            {
                Require(path);
                Directory.Delete(path, recursive: false);
            }
            else if (File.Exists(path))
            {
                Require(path);
                File.Delete(path);
            }

            _placeholders.Remove(path);
        }

        return Task.CompletedTask;
    }

    public Task DehydratePlaceholderAsync(string syncRootPath, string relativePath, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, relativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            var placeholder = Require(path);
            if (placeholder.Pin == PinState.Pinned)
            {
                throw new IOException("Pinned placeholders must not be dehydrated.");
            }

            if (!placeholder.InSync)
            {
                throw new IOException("The placeholder has local changes or is not in sync.");
            }

            WriteSparse(path, placeholder.LogicalSize);
            placeholder.OnDisk = 0;
            Track(path, placeholder);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Pinning a cloud-only file hydrates it, as Windows does for "always keep on this device".
    /// </summary>
    public async Task SetPinStateAsync(string syncRootPath, string relativePath, PinState pinState, bool recurse, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, relativePath);
        string[] targets;
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            Require(path).Pin = pinState;
            targets = recurse ? _placeholders.Keys.Where(key => IsSameOrUnder(key, path)).ToArray() : [path];
            foreach (var target in targets)
            {
                _placeholders[target].Pin = pinState;
            }
        }

        if (pinState == PinState.Pinned)
        {
            foreach (var target in targets.Where(File.Exists))
            {
                await HydrateAsync(target, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public Task<CloudFilesPlaceholderState?> GetPlaceholderStateAsync(string syncRootPath, string relativePath, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, relativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            if ((!File.Exists(path) && !Directory.Exists(path)) || (!_placeholders.TryGetValue(path, out var placeholder) && (placeholder = Relocate(path)) is null))
            {
                return Task.FromResult<CloudFilesPlaceholderState?>(null);
            }

            Observe(path, placeholder);
            return Task.FromResult<CloudFilesPlaceholderState?>(new CloudFilesPlaceholderState(
                placeholder.Identity,
                placeholder.OnDisk,
                placeholder.InSync ? 0 : placeholder.OnDisk,
                placeholder.Pin,
                placeholder.InSync ? InSyncState.InSync : InSyncState.NotInSync));
        }
    }

    public Task ConvertLocalItemToPlaceholderAsync(string syncRootPath, CloudFilesPlaceholder placeholder, bool markInSync, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, placeholder.RelativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                throw new FileNotFoundException("Local item does not exist.", path);
            }

            if (_placeholders.ContainsKey(path))
            {
                Update(path, placeholder, verifyInSync: false, dehydrate: false);
                return Task.CompletedTask;
            }

            var created = new Placeholder(placeholder.Identity, placeholder.LogicalSize) { InSync = markInSync, FileId = FileIdOf(path) };
            if (File.Exists(path))
            {
                created.OnDisk = new FileInfo(path).Length;
                Track(path, created);
            }

            _placeholders[path] = created;
        }

        return Task.CompletedTask;
    }

    public Task UpdatePlaceholderAfterUploadAsync(string syncRootPath, CloudFilesPlaceholder placeholder, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, placeholder.RelativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            Require(path);
            Update(path, placeholder, verifyInSync: false, dehydrate: false);
        }

        return Task.CompletedTask;
    }

    public Task UpdatePlaceholderFromCloudAsync(string syncRootPath, CloudFilesPlaceholder placeholder, bool dehydrate, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, placeholder.RelativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            Require(path);
            Update(path, placeholder, verifyInSync: true, dehydrate);
        }

        return Task.CompletedTask;
    }

    public Task DiscardLocalChangesAndUpdatePlaceholderAsync(string syncRootPath, CloudFilesPlaceholder placeholder, CancellationToken cancellationToken)
    {
        var path = Resolve(syncRootPath, placeholder.RelativePath);
        lock (_gate)
        {
            using var save = Saving(syncRootPath);
            Require(path);
            Update(path, placeholder, verifyInSync: false, dehydrate: true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the file as a program would: a cloud-only file is first hydrated from the program's
    /// hydration source. Returns the file's content.
    /// </summary>
    public async Task<byte[]> HydrateAsync(string fullPath, CancellationToken cancellationToken)
    {
        fullPath = Path.GetFullPath(fullPath);
        Placeholder placeholder;
        lock (_gate)
        {
            placeholder = Require(fullPath);
            Observe(fullPath, placeholder);
            if (placeholder.OnDisk > 0 || placeholder.LogicalSize == 0)
            {
                return File.ReadAllBytes(fullPath);
            }

            if (!_connected.Any(root => IsSameOrUnder(fullPath, root)))
            {
                throw new IOException("The cloud provider is not connected for this file.");
            }
        }

        byte[] content;
        try
        {
            await using var source = await hydrationSource.OpenReadRangeAsync(placeholder.Identity, 0, placeholder.LogicalSize, cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            await source.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            content = buffer.ToArray();
            if (content.Length != placeholder.LogicalSize)
            {
                throw new EndOfStreamException("Cloud content ended before the requested range.");
            }
        }
        catch (OperationCanceledException)
        {
            await hydrationSource.NotifyCancelledAsync(placeholder.Identity, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch
        {
            await hydrationSource.NotifyFailedAsync(placeholder.Identity, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        lock (_gate)
        {
            File.WriteAllBytes(fullPath, content);
            placeholder.OnDisk = content.Length;
            Track(fullPath, placeholder);
            SaveAll();
        }

        await hydrationSource.NotifyCompletedAsync(placeholder.Identity, 0, placeholder.LogicalSize, cancellationToken).ConfigureAwait(false);
        return content;
    }

    /// <summary>
    /// Writes the root's placeholder state beside it when the locked block ends, however it ends.
    /// </summary>
    private Saver Saving(string syncRootPath) => new(this, Path.GetFullPath(syncRootPath));

    private readonly struct Saver(FileSystemCloudFilesPlatform platform, string root) : IDisposable
    {
        public void Dispose() => platform.Save(root);
    }

    private static string StatePath(string root) => Path.TrimEndingDirectorySeparator(root) + ".placeholders.json";

    private void Load(string root)
    {
        if (!_loaded.Add(root) || !File.Exists(StatePath(root)))
        {
            return;
        }

        var state = JsonSerializer.Deserialize<RootState>(File.ReadAllText(StatePath(root)))!;
        if (state.Registered)
        {
            _registered.Add(root);
        }

        foreach (var (relativePath, placeholder) in state.Placeholders)
        {
            _placeholders[Path.Combine(root, relativePath)] = placeholder;
        }
    }

    private void Save(string root)
    {
        var placeholders = _placeholders
            .Where(entry => IsSameOrUnder(entry.Key, root) && entry.Key.Length > root.Length)
            .ToDictionary(entry => Path.GetRelativePath(root, entry.Key), entry => entry.Value);
        File.WriteAllText(StatePath(root), JsonSerializer.Serialize(new RootState(_registered.Contains(root), placeholders)));
    }

    private void SaveAll()
    {
        foreach (var root in _loaded)
        {
            Save(root);
        }
    }

    private sealed record RootState(bool Registered, Dictionary<string, Placeholder> Placeholders);

    private void Update(string path, CloudFilesPlaceholder placeholder, bool verifyInSync, bool dehydrate)
    {
        var current = Require(path);
        Observe(path, current);
        if (verifyInSync && !current.InSync)
        {
            throw new IOException("The placeholder changed locally after it was last in sync.");
        }

        current.Identity = placeholder.Identity;
        current.LogicalSize = placeholder.ItemType == CloudItemType.Folder ? 0 : placeholder.LogicalSize;
        current.InSync = true;
        if (File.Exists(path) && (dehydrate || current.OnDisk == 0))
        {
            WriteSparse(path, current.LogicalSize);
            File.SetLastWriteTimeUtc(path, placeholder.ModifiedUtc.UtcDateTime);
            current.OnDisk = 0;
        }
        else if (File.Exists(path))
        {
            current.OnDisk = new FileInfo(path).Length;
        }

        if (File.Exists(path))
        {
            Track(path, current);
        }
    }

    /// <summary>
    /// On Windows a placeholder's identity travels with it when something else renames or moves
    /// it. Here the state of a vanished placeholder follows the item that now has its file id.
    /// </summary>
    private Placeholder? Relocate(string path)
    {
        var fileId = FileIdOf(path);
        var origin = _placeholders
            .Where(entry => fileId != 0 && entry.Value.FileId == fileId && !File.Exists(entry.Key) && !Directory.Exists(entry.Key))
            .Select(entry => entry.Key)
            .FirstOrDefault();
        if (origin is null)
        {
            return null;
        }

        foreach (var key in _placeholders.Keys.Where(key => IsSameOrUnder(key, origin)).ToArray())
        {
            _placeholders.Remove(key, out var moved);
            _placeholders[path + key[origin.Length..]] = moved!;
        }

        return _placeholders[path];
    }

    /// <summary>
    /// The file's inode number on Linux, which a rename or move keeps; 0 where it is not known.
    /// </summary>
    private static unsafe ulong FileIdOf(string path)
    {
        // Off Linux every id is 0, and Relocate never matches an id of 0. So on those systems, a
        // placeholder that someone else renames or moves loses its state in this stub; on Windows
        // it keeps it.
        if (!OperatingSystem.IsLinux())
        {
            return 0;
        }

        // struct stat begins with st_dev and st_ino, 8 bytes each, on 64-bit Linux.
        var buffer = stackalloc byte[256];
        return stat(path, buffer) == 0 ? *(ulong*)(buffer + 8) : 0;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern unsafe int stat(string path, byte* buffer);

    /// <summary>
    /// A file whose size or write time moved since the platform last touched it was written to:
    /// its data is now local and no longer in sync.
    /// </summary>
    private static void Observe(string path, Placeholder placeholder)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var info = new FileInfo(path);
        if (info.Length != placeholder.TrackedLength || info.LastWriteTimeUtc != placeholder.TrackedWriteTime)
        {
            placeholder.InSync = false;
            placeholder.OnDisk = info.Length;
            Track(path, placeholder);
        }
    }

    private static Placeholder Track(string path, Placeholder placeholder)
    {
        placeholder.FileId = FileIdOf(path);
        var info = new FileInfo(path);
        placeholder.TrackedLength = info.Length;
        placeholder.TrackedWriteTime = info.LastWriteTimeUtc;
        return placeholder;
    }

    /// <summary>
    /// Finds only the path recorded for a placeholder. An item renamed by someone else is found
    /// again only after GetPlaceholderStateAsync relocates it, whereas on Windows the placeholder
    /// state lives on the item itself and every call finds it at its new path.
    /// </summary>
    private Placeholder Require(string path) =>
        _placeholders.TryGetValue(path, out var placeholder)
            ? placeholder
            : throw new IOException($"Refusing to modify a non-placeholder local item: '{path}'.");

    private static void WriteSparse(string path, long length)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        stream.SetLength(length);
    }

    private string Resolve(string syncRootPath, string relativePath)
    {
        var root = Path.GetFullPath(syncRootPath);
        lock (_gate)
        {
            Load(root);
        }

        var path = Path.GetFullPath(Path.Combine(root, relativePath));
        return IsSameOrUnder(path, root) && path.Length > root.Length
            ? path
            : throw new ArgumentException("Placeholder path escapes the sync root.", nameof(relativePath));
    }

    private static bool IsSameOrUnder(string path, string root) =>
        string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private sealed record Placeholder(CloudFileIdentity Identity, long LogicalSize)
    {
        public CloudFileIdentity Identity { get; set; } = Identity;
        public long LogicalSize { get; set; } = LogicalSize;
        public PinState Pin { get; set; } = PinState.Unspecified;
        public bool InSync { get; set; }
        public long OnDisk { get; set; }
        public long TrackedLength { get; set; }
        public DateTime TrackedWriteTime { get; set; }
        public ulong FileId { get; set; }
    }
}
