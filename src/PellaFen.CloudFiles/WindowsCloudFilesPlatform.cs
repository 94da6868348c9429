/*
 * Adapts the Windows Cloud Files API to the application's cloud-files platform interface. It
 * registers and unregisters sync roots, keeps one connected CfApiSyncProvider per sync root in a
 * lock-guarded dictionary, and creates, moves, removes, pins, dehydrates, converts, inspects and
 * updates placeholders. The placeholder methods turn the caller's relative path into a full path
 * with ResolveTarget, which rejects rooted paths and anything outside the root, and most then
 * require the item to carry the reparse-point attribute before changing it. The native helpers
 * open a protected handle with CfOpenFileWithOplock, reference it, take the Win32 handle from it,
 * make their CfAPI calls, and release the reference in a finally block before the handle is
 * disposed. Placeholder identities are a one-byte provider code plus a remote id, translated in
 * both directions by SerializeIdentity and MapIdentity. The Task-returning methods do their work
 * synchronously and return completed tasks.
 */
using System.Runtime.InteropServices;
using PellaFen.Application.CloudFiles;
using PellaFen.Domain;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace PellaFen.CloudFiles;

/// <summary>
/// Windows CfAPI implementation of the cloud files platform.
/// </summary>
public sealed partial class WindowsCloudFilesPlatform : ICloudFilesPlatform, IDisposable
{
    /// <summary>
    /// Live connections keyed by full sync-root path; the ordinal ignore-case comparer makes paths
    /// that differ only in letter case share one entry, so connecting the same root twice in
    /// different casing is a no-op.
    /// </summary>
    private readonly Dictionary<string, CfApiSyncProvider> _connections = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards every read and write of _connections; providers are disposed outside this lock once
    /// they have been removed from the dictionary.
    /// </summary>
    private readonly object _connectionGate = new();

    /// <summary>
    /// Passed to each connected provider through ApplicationHydrationSource, so file contents
    /// requested by Windows are read from this source.
    /// </summary>
    private readonly ICloudFileHydrationSource _hydrationSource;

    /// <summary>
    /// With no source given, connected roots use DisabledHydrationSource, so any hydration request
    /// fails with InvalidOperationException while completion and failure notices are ignored.
    /// </summary>
    public WindowsCloudFilesPlatform()
        : this(DisabledHydrationSource.Instance)
    {
    }

    public WindowsCloudFilesPlatform(ICloudFileHydrationSource hydrationSource)
    {
        _hydrationSource = hydrationSource ?? throw new ArgumentNullException(nameof(hydrationSource));
    }

    /// <summary>
    /// Builds a probe over the temp directory rather than a sync root, reads the platform build,
    /// revision and integration numbers from it, and disposes it before returning.
    /// </summary>
    public Task<CloudFilesPlatformVersion> GetVersionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var probe = CreateProbe(Path.GetTempPath());
        CloudFilesPlatformInfo info = probe.GetPlatformInfo();
        return Task.FromResult(new CloudFilesPlatformVersion(
            info.BuildNumber,
            info.RevisionNumber,
            info.IntegrationNumber));
    }

    /// <summary>
    /// Creates a throwaway probe for the given path and asks it whether that path is registered;
    /// nothing is added to _connections.
    /// </summary>
    public Task<bool> IsRegisteredAsync(
        string syncRootPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var probe = CreateProbe(syncRootPath);
        return Task.FromResult(probe.IsRegistered());
    }

    public Task RegisterAsync(
        CloudFilesSyncRootRegistration registration,
        CancellationToken cancellationToken)
    {
        // Validation runs before any native work: path, display name and provider version must be
        // non-blank, and an all-zero provider GUID is rejected.
        ArgumentNullException.ThrowIfNull(registration);
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(registration.Path);
        ArgumentException.ThrowIfNullOrWhiteSpace(registration.DisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(registration.ProviderVersion);
        if (registration.ProviderId == Guid.Empty)
        {
            throw new ArgumentException("Provider ID cannot be empty.", nameof(registration));
        }

        // The provider uses the empty content source because only the registration call is made on
        // it, and the using declaration disposes it when the method returns.
        using var provider = new CfApiSyncProvider(
            EmptyCloudProvider.Instance,
            registration.Path,
            registration.DisplayName,
            registration.ProviderVersion,
            registration.ProviderId);
        provider.Register();
        return Task.CompletedTask;
    }

    public Task ApplyPlaceholderAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(syncRootPath);
        ArgumentNullException.ThrowIfNull(placeholder);
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(placeholder.RelativePath);
        // A zero logical size is accepted; only negative sizes are rejected before
        // ApplyPlaceholder runs.
        if (placeholder.LogicalSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(placeholder), "Placeholder logical size cannot be negative.");
        }

        ApplyPlaceholder(syncRootPath, placeholder);
        return Task.CompletedTask;
    }

    public Task ConnectAsync(string syncRootPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The path is normalized first so that relative and absolute spellings of one root map to
        // the same dictionary key.
        string path = Path.GetFullPath(syncRootPath);

        // The lock is held across Connect, so two concurrent calls for the same root cannot both
        // create and connect a provider.
        lock (_connectionGate)
        {
            if (_connections.ContainsKey(path))
            {
                return Task.CompletedTask;
            }

            // Connected roots always use the fixed product name, version string and provider GUID
            // from CfApiSyncProvider, not the values given at registration.
            var provider = new CfApiSyncProvider(
                new ApplicationHydrationSource(_hydrationSource),
                path,
                CfApiSyncProvider.ProductName,
                "0.9.0-milestone9",
                CfApiSyncProvider.ProviderGuid);
            // The provider is added to the dictionary only after Connect succeeds; on any failure
            // it is disposed and the exception is rethrown, leaving no half-connected entry
            // behind.
            try
            {
                provider.Connect();
                _connections.Add(path, provider);
            }
            catch
            {
                provider.Dispose();
                throw;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Disconnecting a root that is not connected returns quietly, so the call can be repeated.
    /// </summary>
    public Task DisconnectAsync(string syncRootPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string path = Path.GetFullPath(syncRootPath);

        CfApiSyncProvider? provider;
        lock (_connectionGate)
        {
            // Remove takes the entry out under the lock; disposal happens after the lock is
            // released so a slow disconnect does not block other connect or disconnect calls.
            if (!_connections.Remove(path, out provider))
            {
                return Task.CompletedTask;
            }
        }

        provider.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves or renames a placeholder inside the sync root; both paths pass through ResolveTarget,
    /// so neither can point outside the root.
    /// </summary>
    public Task MovePlaceholderAsync(
        string syncRootPath,
        string currentRelativePath,
        string newRelativePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(syncRootPath);
        string currentPath = ResolveTarget(root, currentRelativePath);
        string targetPath = ResolveTarget(root, newRelativePath);

        // A missing source is a no-op, and this check must come before EnsurePlaceholder because
        // File.GetAttributes throws on a path that does not exist.
        if (!File.Exists(currentPath) && !Directory.Exists(currentPath))
        {
            return Task.CompletedTask;
        }

        EnsurePlaceholder(currentPath);

        // An existing file or folder at the target is never replaced; this covers directories as
        // well as files.
        if (File.Exists(targetPath) || Directory.Exists(targetPath))
        {
            throw new IOException($"Refusing to overwrite an existing local item: '{targetPath}'.");
        }

        // The target's parent must already exist; a null parent, as for a drive root, is rejected
        // with the same exception.
        string? targetParent = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrWhiteSpace(targetParent) || !Directory.Exists(targetParent))
        {
            throw new DirectoryNotFoundException(
                $"Placeholder target parent directory does not exist: '{targetParent}'.");
        }

        // Folders go through Directory.Move and files through File.Move, chosen by what the source
        // path is on disk.
        if (Directory.Exists(currentPath))
        {
            Directory.Move(currentPath, targetPath);
        }
        else
        {
            File.Move(currentPath, targetPath);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes one placeholder; a missing path does nothing, and an existing item must be a
    /// placeholder or EnsurePlaceholder throws.
    /// </summary>
    public Task RemovePlaceholderAsync(
        string syncRootPath,
        string relativePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, relativePath);

        // Directories are checked first; the non-recursive delete throws IOException if the folder
        // still holds children, so only empty placeholder folders are removed.
        if (Directory.Exists(path))
        {
            EnsurePlaceholder(path);
            Directory.Delete(path, recursive: false);
        }
        else if (File.Exists(path))
        {
            EnsurePlaceholder(path);
            File.Delete(path);
        }

        // Already-gone placeholders are intentionally idempotent.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike removal, dehydrating a missing item is an error, and only files pass the File.Exists
    /// check, so a folder path also ends in FileNotFoundException.
    /// </summary>
    public Task DehydratePlaceholderAsync(
        string syncRootPath,
        string relativePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, relativePath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Placeholder does not exist.", path);
        }

        EnsurePlaceholder(path);
        DehydratePlaceholder(path, cancellationToken);
        return Task.CompletedTask;
    }

    public Task SetPinStateAsync(
        string syncRootPath,
        string relativePath,
        PinState pinState,
        bool recurse,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Unspecified cannot be set; only Pinned and Unpinned reach the native call.
        if (pinState == PinState.Unspecified)
        {
            throw new ArgumentException("Pin state must be Pinned or Unpinned.", nameof(pinState));
        }

        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, relativePath);
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException("Placeholder does not exist.", path);
        }

        EnsurePlaceholder(path);
        SetPinState(path, pinState, recurse, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null rather than throwing when the item is missing or lacks the reparse-point
    /// attribute, so callers can use it to test whether a placeholder exists.
    /// </summary>
    public Task<CloudFilesPlaceholderState?> GetPlaceholderStateAsync(
        string syncRootPath,
        string relativePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, relativePath);
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return Task.FromResult<CloudFilesPlaceholderState?>(null);
        }

        if (!File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            return Task.FromResult<CloudFilesPlaceholderState?>(null);
        }

        return Task.FromResult<CloudFilesPlaceholderState?>(InspectPlaceholder(path));
    }

    /// <summary>
    /// Turns an existing local file or folder into a placeholder carrying the given identity, and
    /// fails if the item is absent.
    /// </summary>
    public Task ConvertLocalItemToPlaceholderAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        bool markInSync,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(placeholder);
        cancellationToken.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, placeholder.RelativePath);
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException("Local item does not exist.", path);
        }

        // An item that is already a placeholder is updated instead of converted, which makes this
        // call safe to repeat; markInSync applies to the update as it does to the conversion.
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            UpdatePlaceholder(path, placeholder, verifyInSync: false, dehydrate: false, cancellationToken, markInSync);
            return Task.CompletedTask;
        }

        ConvertLocalItem(path, placeholder.Identity, markInSync, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Used after local content has been uploaded: the placeholder gets new metadata and identity
    /// and is marked in sync, without the in-sync check and without dropping local data.
    /// </summary>
    public Task UpdatePlaceholderAfterUploadAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(placeholder);
        cancellationToken.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, placeholder.RelativePath);
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException("Placeholder does not exist.", path);
        }

        EnsurePlaceholder(path);
        UpdatePlaceholder(path, placeholder, verifyInSync: false, dehydrate: false, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Used when the cloud copy changed: VERIFY_IN_SYNC is set, so the update is refused if the
    /// local item has changed since it was last in sync, and file data can optionally be
    /// dehydrated.
    /// </summary>
    public Task UpdatePlaceholderFromCloudAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        bool dehydrate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(placeholder);
        cancellationToken.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, placeholder.RelativePath);
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException("Placeholder does not exist.", path);
        }

        // Folders hold no file data to dehydrate, so that combination is rejected before any
        // handle is opened.
        if (dehydrate && placeholder.ItemType == CloudItemType.Folder)
        {
            throw new ArgumentException("Folder placeholder updates cannot dehydrate data.", nameof(dehydrate));
        }

        EnsurePlaceholder(path);
        UpdatePlaceholder(path, placeholder, verifyInSync: true, dehydrate, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Overwrites the placeholder with cloud metadata and dehydrates it without the in-sync check,
    /// so any local modifications are thrown away and the content is fetched again on next access.
    /// </summary>
    public Task DiscardLocalChangesAndUpdatePlaceholderAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(placeholder);
        cancellationToken.ThrowIfCancellationRequested();
        if (placeholder.ItemType == CloudItemType.Folder)
        {
            throw new ArgumentException("Folder content cannot be discarded.", nameof(placeholder));
        }

        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, placeholder.RelativePath);
        // There is no explicit existence check here; for a missing path File.GetAttributes inside
        // EnsurePlaceholder throws FileNotFoundException.
        EnsurePlaceholder(path);
        UpdatePlaceholder(path, placeholder, verifyInSync: false, dehydrate: true, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disconnects first so no live provider for the root remains, then unregisters through a
    /// separate probe only if the root is still registered, which makes repeated calls harmless.
    /// </summary>
    public async Task UnregisterAsync(string syncRootPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        await DisconnectAsync(syncRootPath, cancellationToken).ConfigureAwait(false);
        CfApiSyncProvider probe = CreateProbe(syncRootPath);
        try
        {
            if (probe.IsRegistered())
            {
                probe.Unregister();
            }
        }
        finally
        {
            probe.Dispose();
        }
    }

    /// <summary>
    /// Snapshots and clears the connections under the lock, then disposes each provider outside it,
    /// the same pattern DisconnectAsync uses for a single root.
    /// </summary>
    public void Dispose()
    {
        CfApiSyncProvider[] connections;
        lock (_connectionGate)
        {
            connections = _connections.Values.ToArray();
            _connections.Clear();
        }

        foreach (CfApiSyncProvider provider in connections)
        {
            provider.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Probes use the empty cloud provider and the path alone; they serve registration and version
    /// queries and are disposed by their callers.
    /// </summary>
    private static CfApiSyncProvider CreateProbe(string path) =>
        new(EmptyCloudProvider.Instance, path);

    /// <summary>
    /// Combines and normalizes the path, then requires it to lie strictly below the root. Example:
    /// root C:\Sync and "..\Other\a.txt" give C:\Other\a.txt, which does not start with C:\Sync\
    /// and is rejected.
    /// </summary>
    private static string ResolveTarget(string root, string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            throw new ArgumentException("Placeholder path must be relative.", nameof(relativePath));
        }

        // GetFullPath collapses "." and ".." segments, so the prefix test sees the real target; an
        // empty or "." relative path resolves to the root itself, which lacks the trailing
        // separator and is rejected too.
        string path = Path.GetFullPath(Path.Combine(root, relativePath));
        // Adding the separator stops a sibling such as C:\Sync2 from passing as inside C:\Sync.
        string rootPrefix = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Placeholder path escapes the sync root.", nameof(relativePath));
        }

        return path;
    }

    /// <summary>
    /// The reparse-point attribute is the test used here for a placeholder; ordinary local files
    /// and folders are refused with IOException, and a missing path makes File.GetAttributes throw
    /// first.
    /// </summary>
    private static void EnsurePlaceholder(string path)
    {
        if (!File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException($"Refusing to modify a non-placeholder local item: '{path}'.");
        }
    }

    /// <summary>
    /// Frees the local data of an in-sync, unpinned file: it opens the file exclusively with write
    /// access, reads its standard placeholder info, refuses pinned, unsynced or locally modified
    /// files, unpins it, and then dehydrates the whole file.
    /// </summary>
    private static unsafe void DehydratePlaceholder(
        string path,
        CancellationToken cancellationToken)
    {
        // Build 16299 is the minimum checked here before any CfAPI call is attempted.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299, 0))
        {
            throw new PlatformNotSupportedException("CfAPI requires Windows 10 version 1709 or newer.");
        }

        FileAttributes attributes = File.GetAttributes(path);
        if (attributes.HasFlag(FileAttributes.Directory))
        {
            throw new IOException("Folders cannot be dehydrated by the file operation.");
        }

        ThrowIfFailed(
            CfNative.CfOpenFileWithOplock(
                path,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE | CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS,
                out CfCloseHandleSafeHandle protectedHandle),
            nameof(CfNative.CfOpenFileWithOplock));

        using (protectedHandle)
        {
            // The returned handle is a protected value, not a regular Win32 HANDLE.
            // Reference/dereference it around every native access (CfAPI contract).
            if (!CfNative.CfReferenceProtectedHandle(protectedHandle))
            {
                throw new IOException("The protected placeholder handle could not be referenced.");
            }

            try
            {
                HANDLE handle = CfNative.CfGetWin32HandleFromProtectedHandle(
                    (HANDLE)protectedHandle.DangerousGetHandle());
                if (handle.IsNull)
                {
                    throw new IOException("The placeholder file handle could not be obtained.");
                }

                // The buffer holds the fixed standard-info structure plus trailing space for the
                // file identity bytes that CfAPI writes after it.
                int capacity = CF_PLACEHOLDER_STANDARD_INFO.SizeOf(4096);
                var info = new byte[capacity];
                fixed (byte* infoPointer = info)
                {
                    uint returned;
                    ThrowIfFailed(
                        CfNative.CfGetPlaceholderInfo(
                            handle,
                            CF_PLACEHOLDER_INFO_CLASS.CF_PLACEHOLDER_INFO_STANDARD,
                            infoPointer,
                            checked((uint)info.Length),
                            &returned),
                        nameof(CfNative.CfGetPlaceholderInfo));
                    // Fewer returned bytes than the fixed structure would mean the fields read
                    // below are not filled in, so the call is treated as failed.
                    if (returned < sizeof(CF_PLACEHOLDER_STANDARD_INFO))
                    {
                        throw new InvalidDataException("CfAPI returned incomplete placeholder state information.");
                    }

                    CF_PLACEHOLDER_STANDARD_INFO standard =
                        *(CF_PLACEHOLDER_STANDARD_INFO*)infoPointer;
                    if (standard.PinState == CF_PIN_STATE.CF_PIN_STATE_PINNED)
                    {
                        throw new IOException("Pinned placeholders must not be dehydrated.");
                    }
                    // Both tests must pass: the item must report in sync and have no modified
                    // bytes, since dehydrating would otherwise discard data not yet uploaded.
                    if (standard.InSyncState != CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC ||
                        standard.ModifiedDataSize != 0)
                    {
                        throw new IOException("The placeholder has local changes or is not in sync.");
                    }
                }

                // Cancellation is checked only after the state checks and before the first change,
                // so a cancelled call leaves the pin state untouched.
                cancellationToken.ThrowIfCancellationRequested();

                // The file is explicitly unpinned before dehydration; this runs only after the
                // checks above have ruled out a pinned file.
                ThrowIfFailed(
                    CfNative.CfSetPinState(
                        handle,
                        CF_PIN_STATE.CF_PIN_STATE_UNPINNED,
                        CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE,
                        null),
                    nameof(CfNative.CfSetPinState));
            }
            finally
            {
                // The protected-handle reference is dropped here, while the handle itself stays
                // open for the dehydrate call below.
                CfNative.CfReleaseProtectedHandle(protectedHandle);
            }

            // Keep the protected handle open across the native call; dispose
            // only after dehydration returns.
            ThrowIfFailed(
                CfNative.CfDehydratePlaceholder(
                    protectedHandle,
                    0,
                    -1,
                    CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE),
                nameof(CfNative.CfDehydratePlaceholder));
        }
    }

    /// <summary>
    /// Opens the item without exclusive or write flags and sets the requested pin state; recursion
    /// applies it to children and stops at the first child that fails.
    /// </summary>
    private static unsafe void SetPinState(
        string path,
        PinState pinState,
        bool recurse,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        ThrowIfFailed(
            CfNative.CfOpenFileWithOplock(
                path,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE,
                out CfCloseHandleSafeHandle protectedHandle),
            nameof(CfNative.CfOpenFileWithOplock));

        using (protectedHandle)
        {
            if (!CfNative.CfReferenceProtectedHandle(protectedHandle))
            {
                throw new IOException("The protected placeholder handle could not be referenced.");
            }

            try
            {
                HANDLE handle = CfNative.CfGetWin32HandleFromProtectedHandle(
                    (HANDLE)protectedHandle.DangerousGetHandle());
                if (handle.IsNull)
                {
                    throw new IOException("The placeholder file handle could not be obtained.");
                }

                CF_SET_PIN_FLAGS flags = recurse
                    ? CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE | CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE_STOP_ON_ERROR
                    : CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE;
                ThrowIfFailed(
                    CfNative.CfSetPinState(
                        handle,
                        pinState == PinState.Pinned
                            ? CF_PIN_STATE.CF_PIN_STATE_PINNED
                            : CF_PIN_STATE.CF_PIN_STATE_UNPINNED,
                        flags,
                        null),
                    nameof(CfNative.CfSetPinState));
            }
            finally
            {
                CfNative.CfReleaseProtectedHandle(protectedHandle);
            }
        }
    }

    /// <summary>
    /// Reads the standard placeholder info for one item and maps it to the application's state:
    /// identity, on-disk and modified byte counts, pin state and in-sync state.
    /// </summary>
    private static unsafe CloudFilesPlaceholderState InspectPlaceholder(string path)
    {
        ThrowIfFailed(
            CfNative.CfOpenFileWithOplock(
                path,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE,
                out CfCloseHandleSafeHandle protectedHandle),
            nameof(CfNative.CfOpenFileWithOplock));

        using (protectedHandle)
        {
            if (!CfNative.CfReferenceProtectedHandle(protectedHandle))
            {
                throw new IOException("The protected placeholder handle could not be referenced.");
            }

            try
            {
                HANDLE handle = CfNative.CfGetWin32HandleFromProtectedHandle(
                    (HANDLE)protectedHandle.DangerousGetHandle());
                var buffer = new byte[CF_PLACEHOLDER_STANDARD_INFO.SizeOf(4096)];
                fixed (byte* pointer = buffer)
                {
                    uint returned;
                    ThrowIfFailed(
                        CfNative.CfGetPlaceholderInfo(
                            handle,
                            CF_PLACEHOLDER_INFO_CLASS.CF_PLACEHOLDER_INFO_STANDARD,
                            pointer,
                            checked((uint)buffer.Length),
                            &returned),
                        nameof(CfNative.CfGetPlaceholderInfo));

                    CF_PLACEHOLDER_STANDARD_INFO standard = *(CF_PLACEHOLDER_STANDARD_INFO*)pointer;
                    // The identity bytes start at the FileIdentity field's offset inside the
                    // structure and run for FileIdentityLength bytes.
                    int identityOffset = checked((int)Marshal.OffsetOf<CF_PLACEHOLDER_STANDARD_INFO>(nameof(CF_PLACEHOLDER_STANDARD_INFO.FileIdentity)));
                    int identityLength = checked((int)standard.FileIdentityLength);
                    // The identity must be non-empty and lie within the bytes actually returned;
                    // for example, 10 identity bytes starting at offset 40 need at least 50
                    // returned bytes.
                    if (identityLength <= 0 || identityOffset + identityLength > returned)
                    {
                        throw new InvalidDataException("Placeholder identity is missing or truncated.");
                    }

                    // The bytes are decoded into a provider code and remote id, and MapIdentity
                    // throws for any code other than the one SerializeIdentity writes.
                    PlaceholderIdentity native = PlaceholderIdentity.Deserialize(
                        buffer.AsSpan(identityOffset, identityLength));
                    CloudFileIdentity identity = MapIdentity(native);

                    // Any native pin state other than pinned or unpinned is reported as
                    // Unspecified.
                    PinState pinState = standard.PinState switch
                    {
                        CF_PIN_STATE.CF_PIN_STATE_PINNED => PinState.Pinned,
                        CF_PIN_STATE.CF_PIN_STATE_UNPINNED => PinState.Unpinned,
                        _ => PinState.Unspecified
                    };
                    // Every native in-sync value other than IN_SYNC is reported as NotInSync.
                    var syncState = standard.InSyncState == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC
                        ? InSyncState.InSync
                        : InSyncState.NotInSync;

                    return new CloudFilesPlaceholderState(
                        identity,
                        standard.OnDiskDataSize,
                        standard.ModifiedDataSize,
                        pinState,
                        syncState);
                }
            }
            finally
            {
                CfNative.CfReleaseProtectedHandle(protectedHandle);
            }
        }
    }

    /// <summary>
    /// Converts a plain file or folder into a placeholder with the serialized identity attached,
    /// optionally marked in sync, while holding an exclusive, write-access oplock handle.
    /// </summary>
    private static unsafe void ConvertLocalItem(
        string path,
        CloudFileIdentity identity,
        bool markInSync,
        CancellationToken cancellationToken)
    {
        // Serialization happens before the handle is opened, so an unsupported provider fails
        // without touching the file.
        byte[] identityBytes = SerializeIdentity(identity);
        ThrowIfFailed(
            CfNative.CfOpenFileWithOplock(
                path,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE |
                    CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS,
                out CfCloseHandleSafeHandle protectedHandle),
            nameof(CfNative.CfOpenFileWithOplock));

        using (protectedHandle)
        {
            if (!CfNative.CfReferenceProtectedHandle(protectedHandle))
            {
                throw new IOException("The protected local item handle could not be referenced.");
            }

            try
            {
                // Cancellation is checked after the handle is referenced; the finally block still
                // releases the reference when it throws.
                cancellationToken.ThrowIfCancellationRequested();
                HANDLE handle = CfNative.CfGetWin32HandleFromProtectedHandle((HANDLE)protectedHandle.DangerousGetHandle());
                fixed (byte* identityPointer = identityBytes)
                {
                    CF_CONVERT_FLAGS flags = markInSync
                        ? CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC
                        : CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE;
                    ThrowIfFailed(
                        CfNative.CfConvertToPlaceholder(
                            handle,
                            identityPointer,
                            checked((uint)identityBytes.Length),
                            flags,
                            null,
                            null),
                        nameof(CfNative.CfConvertToPlaceholder));
                }
            }
            finally
            {
                CfNative.CfReleaseProtectedHandle(protectedHandle);
            }
        }
    }

    /// <summary>
    /// Shared by the three update paths and the repeat-convert path: it writes new timestamps,
    /// attributes, size and identity to an existing placeholder, with flags chosen by the caller.
    /// </summary>
    private static unsafe void UpdatePlaceholder(
        string path,
        CloudFilesPlaceholder placeholder,
        bool verifyInSync,
        bool dehydrate,
        CancellationToken cancellationToken,
        bool markInSync = true)
    {
        // As in ConvertLocalItem, an identity that cannot be serialized throws before any handle
        // is opened.
        byte[] identityBytes = SerializeIdentity(placeholder.Identity);
        ThrowIfFailed(
            CfNative.CfOpenFileWithOplock(
                path,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE |
                    CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS,
                out CfCloseHandleSafeHandle protectedHandle),
            nameof(CfNative.CfOpenFileWithOplock));

        using (protectedHandle)
        {
            if (!CfNative.CfReferenceProtectedHandle(protectedHandle))
            {
                throw new IOException("The protected placeholder handle could not be referenced.");
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                HANDLE handle = CfNative.CfGetWin32HandleFromProtectedHandle((HANDLE)protectedHandle.DangerousGetHandle());
                CF_FS_METADATA metadata = default;
                // Creation time comes from CreatedUtc and the access, write and change times all
                // come from ModifiedUtc; folders get the Directory attribute and files Normal.
                metadata.BasicInfo = new FILE_BASIC_INFO
                {
                    CreationTime = placeholder.CreatedUtc.ToFileTime(),
                    LastAccessTime = placeholder.ModifiedUtc.ToFileTime(),
                    LastWriteTime = placeholder.ModifiedUtc.ToFileTime(),
                    ChangeTime = placeholder.ModifiedUtc.ToFileTime(),
                    FileAttributes = (uint)(placeholder.ItemType == CloudItemType.Folder ? FileAttributes.Directory : FileAttributes.Normal)
                };
                // Folders are always given size 0, whatever LogicalSize holds.
                metadata.FileSize = placeholder.ItemType == CloudItemType.Folder
                    ? 0
                    : placeholder.LogicalSize;

                fixed (byte* identityPointer = identityBytes)
                {
                    // Every update marks the item in sync unless the caller says otherwise.
                    // ALLOW_PARTIAL lets CfAPI update a file that is only partly hydrated instead
                    // of failing.
                    CF_UPDATE_FLAGS flags = (markInSync ? CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC : 0) |
                        CF_UPDATE_FLAGS.CF_UPDATE_FLAG_ALLOW_PARTIAL;
                    // VERIFY_IN_SYNC makes CfAPI refuse the update if the item is no longer in
                    // sync, which is what protects local edits when the cloud copy changes.
                    if (verifyInSync)
                    {
                        flags |= CF_UPDATE_FLAGS.CF_UPDATE_FLAG_VERIFY_IN_SYNC;
                    }
                    // DEHYDRATE discards the file's local data as part of the update; the public
                    // methods block it for folders.
                    if (dehydrate)
                    {
                        flags |= CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE;
                    }

                    ThrowIfFailed(
                        CfNative.CfUpdatePlaceholder(
                            handle,
                            &metadata,
                            identityPointer,
                            checked((uint)identityBytes.Length),
                            null,
                            0,
                            flags,
                            null,
                            null),
                        nameof(CfNative.CfUpdatePlaceholder));
                }
            }
            finally
            {
                CfNative.CfReleaseProtectedHandle(protectedHandle);
            }
        }
    }

    /// <summary>
    /// Only the "google-drive" provider name, matched exactly with case, has a code; any other
    /// provider throws NotSupportedException. MapIdentity reverses this mapping for code 1.
    /// </summary>
    private static byte[] SerializeIdentity(CloudFileIdentity identity)
    {
        byte providerId = identity.Provider switch
        {
            "google-drive" => 1,
            _ => throw new NotSupportedException($"Provider '{identity.Provider}' has no placeholder identity code.")
        };
        return new PlaceholderIdentity(providerId, identity.RemoteId).Serialize();
    }

    /// <summary>
    /// Code 1 maps back to "google-drive"; any other code, including the 0 used by
    /// EmptyCloudProvider, throws UnauthorizedAccessException.
    /// </summary>
    private static CloudFileIdentity MapIdentity(PlaceholderIdentity identity)
    {
        return identity.ProviderId switch
        {
            1 => CloudFileIdentity.Create("google-drive", identity.RemoteId),
            _ => throw new UnauthorizedAccessException(
                $"Placeholder provider identity '{identity.ProviderId}' is not registered.")
        };
    }

    /// <summary>
    /// A failed HRESULT becomes a CfApiException carrying the operation name and raw value; success
    /// codes pass through without effect.
    /// </summary>
    private static void ThrowIfFailed(HRESULT result, string operation)
    {
        if (result.Failed)
        {
            throw new CfApiException(operation, result.Value);
        }
    }

    /// <summary>
    /// Content source with provider id 0 and no items, used for probes and registration; any read
    /// fails with FileNotFoundException through a faulted ValueTask.
    /// </summary>
    private sealed class EmptyCloudProvider : IMockCloudProvider
    {
        public static EmptyCloudProvider Instance { get; } = new();

        public byte ProviderId => 0;

        public IReadOnlyList<MockCloudItem> Items => Array.Empty<MockCloudItem>();

        public ValueTask<Stream> OpenReadAsync(string remoteId, CancellationToken cancellationToken)
        {
            return ValueTask.FromException<Stream>(
                new FileNotFoundException("The foundation platform adapter has no mock cloud content.", remoteId));
        }
    }

    /// <summary>
    /// Default hydration source: every range read fails with InvalidOperationException, and the
    /// completed, failed and cancelled notifications finish at once without doing anything.
    /// </summary>
    private sealed class DisabledHydrationSource : ICloudFileHydrationSource
    {
        public static DisabledHydrationSource Instance { get; } = new();

        public ValueTask<Stream> OpenReadRangeAsync(CloudFileIdentity identity, long offset, long length, CancellationToken cancellationToken) =>
            ValueTask.FromException<Stream>(new InvalidOperationException("No cloud hydration source is registered."));

        public ValueTask NotifyCompletedAsync(CloudFileIdentity identity, long offset, long length, CancellationToken cancellationToken) =>
            ValueTask.CompletedTask;

        public ValueTask NotifyFailedAsync(CloudFileIdentity identity, CancellationToken cancellationToken) =>
            ValueTask.CompletedTask;

        public ValueTask NotifyCancelledAsync(CloudFileIdentity identity, CancellationToken cancellationToken) =>
            ValueTask.CompletedTask;
    }
}
