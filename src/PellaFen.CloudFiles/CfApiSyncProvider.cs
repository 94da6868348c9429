/*
 * Registers a directory as a Cloud Files sync root, creates placeholders for a mock cloud
 * provider's items, and serves hydration requests the platform raises when placeholder data is
 * read. Callers are expected to Register, then Connect, then create placeholders; placeholder
 * creation and Dehydrate throw unless connected. Connect hands the platform a GCHandle to this
 * instance, which the static callbacks resolve through TryGetProvider. FetchDataCallback copies
 * the request into a FetchRequest, and QueueFetch records a CancellationTokenSource per transfer
 * key in _activeTransfers. ProcessFetchAsync then reads the range on the thread pool and returns
 * it chunk by chunk through CfExecute. The cancel callback and Disconnect cancel entries in that
 * shared dictionary.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace PellaFen.CloudFiles;

public sealed class CfApiSyncProvider : IDisposable
{
    /// <summary>
    /// Defaults used by the public constructor; the internal constructors take name, version and id
    /// as parameters instead.
    /// </summary>
    public const string ProductName = "PellaFen";
    public const string ProviderVersion = "0.1.0-milestone0";
    public static readonly Guid ProviderGuid = new("7550F9B5-4AC8-48C7-91E8-9D5695985D80");

    /// <summary>
    /// Parameter size reported to CfExecute: the bytes before the union plus the TransferData
    /// member only, rather than the full struct size. TransferData and SendFailure both set it.
    /// </summary>
    private static readonly uint TransferDataParameterSize =
        checked((uint)(Marshal.OffsetOf<CF_OPERATION_PARAMETERS>(nameof(CF_OPERATION_PARAMETERS.Anonymous)).ToInt64() +
            Unsafe.SizeOf<CF_OPERATION_PARAMETERS._Anonymous_e__Union._TransferData_e__Struct>()));

    /// <summary>
    /// Pinned for the process lifetime, since the platform keeps using the table after connecting;
    /// the NONE entry ends it.
    /// </summary>
    private static readonly CF_CALLBACK_REGISTRATION[] CallbackTable = CreateCallbackTable();

    /// <summary>
    /// Null when the hydration-source-only constructor is used; the placeholder-creating members
    /// check for that and throw.
    /// </summary>
    private readonly IMockCloudProvider _cloudProvider;
    private readonly IPlaceholderHydrationSource _hydrationSource;
    private readonly string _providerDisplayName;
    private readonly string _providerVersion;
    private readonly Guid _providerGuid;
    /// <summary>
    /// One entry per in-flight fetch, keyed by the platform's transfer key. QueueFetch adds it and
    /// the worker's finally removes it. The cancel callback and Disconnect read it from other
    /// threads, so a concurrent dictionary is used.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _activeTransfers = new();

    /// <summary>
    /// Allocated by Connect and freed by Disconnect or by a failed connect; its IntPtr is the
    /// context the platform passes back to every callback.
    /// </summary>
    private GCHandle _callbackContext;
    private CF_CONNECTION_KEY _connectionKey;
    private bool _connected;
    private bool _disposed;

    public CfApiSyncProvider(IMockCloudProvider cloudProvider, string syncRootPath)
        : this(cloudProvider, new MockHydrationSource(cloudProvider), syncRootPath, ProductName, ProviderVersion, ProviderGuid)
    {
    }

    internal CfApiSyncProvider(
        IMockCloudProvider cloudProvider,
        string syncRootPath,
        string providerDisplayName,
        string providerVersion,
        Guid providerGuid)
        : this(cloudProvider, new MockHydrationSource(cloudProvider), syncRootPath, providerDisplayName, providerVersion, providerGuid)
    {
    }

    /// <summary>
    /// Passes a null cloud provider, so an instance built this way can hydrate but
    /// CreateOrUpdatePlaceholders throws InvalidOperationException.
    /// </summary>
    internal CfApiSyncProvider(
        IPlaceholderHydrationSource hydrationSource,
        string syncRootPath,
        string providerDisplayName,
        string providerVersion,
        Guid providerGuid)
        : this(null!, hydrationSource, syncRootPath, providerDisplayName, providerVersion, providerGuid)
    {
    }

    private CfApiSyncProvider(
        IMockCloudProvider? cloudProvider,
        IPlaceholderHydrationSource hydrationSource,
        string syncRootPath,
        string providerDisplayName,
        string providerVersion,
        Guid providerGuid)
    {
        // The null-forgiving operator only silences the warning; null is stored as is for the
        // hydration-source path.
        _cloudProvider = cloudProvider!;
        _hydrationSource = hydrationSource ?? throw new ArgumentNullException(nameof(hydrationSource));
        // Normalised to an absolute path, which the prefix check in GetPlaceholderPath depends on;
        // a relative "root" becomes the current directory plus "\root".
        SyncRootPath = Path.GetFullPath(syncRootPath ?? throw new ArgumentNullException(nameof(syncRootPath)));
        _providerDisplayName = providerDisplayName ?? throw new ArgumentNullException(nameof(providerDisplayName));
        _providerVersion = providerVersion ?? throw new ArgumentNullException(nameof(providerVersion));
        _providerGuid = providerGuid;
    }

    public string SyncRootPath { get; }
    public Action<string>? Log { get; init; }

    public CloudFilesPlatformInfo GetPlatformInfo()
    {
        ThrowIfNotWindows();

        ThrowIfFailed(CfNative.CfGetPlatformInfo(out CF_PLATFORM_INFO platformInfo), "CfGetPlatformInfo");
        return new CloudFilesPlatformInfo(
            platformInfo.BuildNumber,
            platformInfo.RevisionNumber,
            platformInfo.IntegrationNumber);
    }

    public unsafe bool IsRegistered()
    {
        ThrowIfNotWindows();

        // A missing directory cannot be a registered root, so the platform is not asked.
        if (!Directory.Exists(SyncRootPath))
        {
            return false;
        }

        // 4096 bytes on the stack for the BASIC info class; only whether the call succeeds
        // matters, and the buffer contents are discarded.
        Span<byte> buffer = stackalloc byte[4096];
        fixed (byte* pointer = &buffer.GetPinnableReference())
        {
            return CfNative.CfGetSyncRootInfoByPath(
                SyncRootPath,
                CF_SYNC_ROOT_INFO_CLASS.CF_SYNC_ROOT_INFO_BASIC,
                pointer,
                checked((uint)buffer.Length)).Succeeded;
        }
    }

    /// <summary>
    /// Registers the sync root with the provider's name, version and id; a root that is already
    /// registered is updated. The program creates every placeholder itself, so population is
    /// always full and placeholders may be created, converted and updated without restriction.
    /// </summary>
    public unsafe void Register()
    {
        ThrowIfDisposed();
        ThrowIfNotWindows();
        Directory.CreateDirectory(SyncRootPath);
        // The UPDATE flag is added only when IsRegistered reports an existing registration, so
        // calling Register a second time updates that registration.
        CF_REGISTER_FLAGS flags = CF_REGISTER_FLAGS.CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT |
            CF_REGISTER_FLAGS.CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT |
            (IsRegistered() ? CF_REGISTER_FLAGS.CF_REGISTER_FLAG_UPDATE : CF_REGISTER_FLAGS.CF_REGISTER_FLAG_NONE);

        // The strings are pinned so the char pointers stored in the registration stay valid for
        // the duration of CfRegisterSyncRoot; they are not used after the fixed block.
        fixed (char* name = _providerDisplayName)
        fixed (char* version = _providerVersion)
        {
            CF_SYNC_REGISTRATION registration = new()
            {
                StructSize = checked((uint)Unsafe.SizeOf<CF_SYNC_REGISTRATION>()),
                ProviderName = name,
                ProviderVersion = version,
                ProviderId = _providerGuid
            };
            CF_SYNC_POLICIES policies = new()
            {
                StructSize = checked((uint)Unsafe.SizeOf<CF_SYNC_POLICIES>()),
                Hydration = new CF_HYDRATION_POLICY { Primary = CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_FULL },
                Population = new CF_POPULATION_POLICY { Primary = CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_ALWAYS_FULL },
                InSync = CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_ALL,
                HardLink = CF_HARDLINK_POLICY.CF_HARDLINK_POLICY_NONE,
                PlaceholderManagement = CF_PLACEHOLDER_MANAGEMENT_POLICY.CF_PLACEHOLDER_MANAGEMENT_POLICY_CREATE_UNRESTRICTED |
                    CF_PLACEHOLDER_MANAGEMENT_POLICY.CF_PLACEHOLDER_MANAGEMENT_POLICY_CONVERT_TO_UNRESTRICTED |
                    CF_PLACEHOLDER_MANAGEMENT_POLICY.CF_PLACEHOLDER_MANAGEMENT_POLICY_UPDATE_UNRESTRICTED
            };
            ThrowIfFailed(CfNative.CfRegisterSyncRoot(SyncRootPath, registration, policies, flags), "CfRegisterSyncRoot");
        }

        Log?.Invoke("Sync root registered: " + SyncRootPath);
    }

    /// <summary>
    /// Connects the FETCH_DATA and CANCEL_FETCH_DATA callbacks; the callback context is a handle
    /// to this provider, which TryGetProvider resolves and Disconnect frees.
    /// </summary>
    public unsafe void Connect()
    {
        ThrowIfDisposed();
        ThrowIfNotWindows();
        // Calling Connect while already connected is a no-op, so no second handle is allocated.
        if (_connected)
        {
            return;
        }

        // The GCHandle keeps this instance reachable while native code holds its address as the
        // callback context.
        _callbackContext = GCHandle.Alloc(this);
        HRESULT result = CfNative.CfConnectSyncRoot(
            SyncRootPath,
            CallbackTable,
            (void*)GCHandle.ToIntPtr(_callbackContext),
            CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH,
            out _connectionKey);
        // On failure the handle is freed before throwing, so nothing leaks and _connected stays
        // false for a later retry.
        if (result.Failed)
        {
            _callbackContext.Free();
            ThrowIfFailed(result, "CfConnectSyncRoot");
        }

        _connected = true;
        Log?.Invoke("CfAPI callback channel connected.");
    }

    public void CreateOrUpdatePlaceholders()
    {
        ThrowIfDisposed();

        if (!_connected)
        {
            throw new InvalidOperationException("Connect the CfAPI provider before creating placeholders.");
        }

        if (_cloudProvider is null)
        {
            throw new InvalidOperationException(
                "Metadata placeholders are created through ICloudFilesPlatform for this connection.");
        }

        // Items are processed in order; the first failure throws, and the remaining items are left
        // untouched.
        foreach (MockCloudItem item in _cloudProvider.Items)
        {
            CreateOrUpdatePlaceholder(item);
        }
    }

    public PlaceholderInspection Inspect(string fileName)
    {
        string path = GetPlaceholderPath(fileName);
        FileInfo info = new(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Placeholder does not exist.", path);
        }

        // GetCompressedFileSize returns the low 32 bits and writes the high 32 bits to the out
        // parameter.
        uint low = CfNative.GetCompressedFileSize(path, out uint high);
        // Combines the halves, e.g. high 1 and low 0 give 4,294,967,296; the record carries this
        // on-disk size alongside the logical Length.
        long compressed = checked((long)(((ulong)high << 32) | low));
        return new PlaceholderInspection(path, info.Length, compressed, info.Attributes);
    }

    public void Dehydrate(string fileName)
    {
        ThrowIfDisposed();

        if (!_connected)
        {
            throw new InvalidOperationException("Connect the CfAPI provider before dehydration.");
        }

        string path = GetPlaceholderPath(fileName);
        // An exclusive, write-access oplock handle is opened first, and the using block closes it
        // after dehydration, including when that call throws.
        ThrowIfFailed(
            CfNative.CfOpenFileWithOplock(
                path,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE | CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS,
                out CfCloseHandleSafeHandle handle),
            "CfOpenFileWithOplock");

        using (handle)
        {
            // Offset 0 with length -1 asks the platform to dehydrate from the start of the file to
            // its end.
            ThrowIfFailed(
                CfNative.CfDehydratePlaceholder(
                    handle,
                    0,
                    -1,
                    CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE),
                "CfDehydratePlaceholder");
        }

        Log?.Invoke("Placeholder dehydrated: " + fileName);
    }

    public void Unregister()
    {
        ThrowIfDisposed();
        // Disconnect runs first; if the root is not registered afterwards, the method returns
        // without calling the platform.
        Disconnect();

        if (!IsRegistered())
        {
            return;
        }

        ThrowIfFailed(CfNative.CfUnregisterSyncRoot(SyncRootPath), "CfUnregisterSyncRoot");
        Log?.Invoke("Sync root unregistered: " + SyncRootPath);
    }

    public void Disconnect()
    {
        if (!_connected)
        {
            return;
        }

        // In-flight workers are cancelled before disconnecting. Their catch blocks report the
        // cancellation, and their finally blocks remove the entries.
        foreach (CancellationTokenSource transfer in _activeTransfers.Values)
        {
            transfer.Cancel();
        }

        // The result is held while state is cleared and the handle freed, so a failed disconnect
        // still leaves the instance disconnected before the exception is thrown.
        HRESULT result = CfNative.CfDisconnectSyncRoot(_connectionKey);
        _connected = false;

        if (_callbackContext.IsAllocated)
        {
            _callbackContext.Free();
        }

        ThrowIfFailed(result, "CfDisconnectSyncRoot");
        Log?.Invoke("CfAPI callback channel disconnected.");
    }

    public string GetPlaceholderPath(string fileName)
    {
        // With root C:\Sync, "..\x" resolves to C:\x and fails the check. An empty name resolves
        // to C:\Sync itself, which also fails because the prefix ends in a separator. The appended
        // separator also rejects siblings such as C:\SyncOther\a. The comparison ignores case.
        string fullPath = Path.GetFullPath(Path.Combine(SyncRootPath, fileName));
        string root = Path.EndsInDirectorySeparator(SyncRootPath)
            ? SyncRootPath
            : SyncRootPath + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("File name escapes the sync root.", nameof(fileName));
        }

        return fullPath;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // _disposed is set in finally, so a Disconnect that throws still marks the instance
        // disposed, and a second Dispose returns without retrying.
        try
        {
            Disconnect();
        }
        finally
        {
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    private unsafe void CreateOrUpdatePlaceholder(MockCloudItem item)
    {
        if (_cloudProvider is null)
        {
            throw new InvalidOperationException("Mock placeholder creation requires a mock provider.");
        }

        // Provider id and remote id are serialised into the placeholder's file identity. The
        // platform hands these bytes back in FETCH_DATA, and ProcessFetchAsync deserialises them
        // to find the item.
        PlaceholderIdentity identity = new(_cloudProvider.ProviderId, item.RemoteId);
        byte[] serializedIdentity = identity.Serialize();

        fixed (char* relativeName = item.Name)
        fixed (byte* fileIdentity = serializedIdentity)
        {
            // The array holds a single entry whose pointers are valid only inside the fixed block,
            // so the create call must stay inside it.
            CF_PLACEHOLDER_CREATE_INFO[] placeholders =
            [
                new CF_PLACEHOLDER_CREATE_INFO
                {
                    // The name is relative to SyncRootPath, which is passed to
                    // CfCreatePlaceholders below; the access, write and change times all come from
                    // ModifiedUtc.
                    RelativeFileName = relativeName,
                    FsMetadata = new CF_FS_METADATA
                    {
                        BasicInfo = new FILE_BASIC_INFO
                        {
                            CreationTime = item.CreatedUtc.ToFileTimeUtc(),
                            LastAccessTime = item.ModifiedUtc.ToFileTimeUtc(),
                            LastWriteTime = item.ModifiedUtc.ToFileTimeUtc(),
                            ChangeTime = item.ModifiedUtc.ToFileTimeUtc(),
                            FileAttributes = (uint)FileAttributes.Normal
                        },
                        FileSize = item.LogicalSize
                    },
                    FileIdentity = fileIdentity,
                    FileIdentityLength = checked((uint)serializedIdentity.Length),
                    Flags =
                        CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC |
                        CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE
                }
            ];

            // STOP_ON_ERROR makes the platform stop at the first failing entry; with one entry
            // this only affects what Result reports.
            ThrowIfFailed(
                CfNative.CfCreatePlaceholders(
                    SyncRootPath,
                    placeholders,
                    CF_CREATE_FLAGS.CF_CREATE_FLAG_STOP_ON_ERROR,
                    out uint entriesProcessed),
                "CfCreatePlaceholders");

            // The call can succeed overall while the entry itself fails, so the processed count
            // and the per-entry Result are both checked.
            if (entriesProcessed != 1 || placeholders[0].Result.Failed)
            {
                throw new CfApiException("CfCreatePlaceholders", placeholders[0].Result.Value);
            }
        }

        Log?.Invoke($"Placeholder ready: {item.Name} ({item.LogicalSize:N0} logical bytes)");
    }

    /// <summary>
    /// Called on the platform's callback thread and returns at once. When the transfer key is
    /// already in flight, TryAdd fails and the new request receives a failure status instead of a
    /// second worker.
    /// </summary>
    private void QueueFetch(FetchRequest request)
    {
        CancellationTokenSource cancellation = new();
        if (!_activeTransfers.TryAdd(request.TransferKey, cancellation))
        {
            cancellation.Dispose();
            SendFailure(request);
            return;
        }

        // The task is not awaited; ProcessFetchAsync catches its own exceptions and cleans up in
        // its finally block.
        _ = Task.Run(() => ProcessFetchAsync(request, cancellation));
    }

    private async Task ProcessFetchAsync(FetchRequest request, CancellationTokenSource cancellation)
    {
        try
        {
            // A malformed identity throws here and is handled by the general catch, which reports
            // failure.
            PlaceholderIdentity identity = PlaceholderIdentity.Deserialize(request.FileIdentity);
            Log?.Invoke(string.Format("FETCH_DATA: {0}, offset {1:N0}, length {2:N0}", identity.RemoteId, request.Offset, request.Length));

            await using Stream source = await _hydrationSource.OpenReadRangeAsync(
                identity.ProviderId,
                identity.RemoteId,
                request.Offset,
                request.Length,
                cancellation.Token).ConfigureAwait(false);

            // Each chunk is pushed synchronously through CfExecute, using the offset the pump
            // passes. A CfExecute error throws out of the pump into the failure path below.
            await HydrationStreamPump.TransferAsync(
                source,
                request.Offset,
                request.Length,
                (data, offset, _) =>
                {
                    TransferData(request, data.Span, offset);
                    return ValueTask.CompletedTask;
                },
                cancellation.Token).ConfigureAwait(false);

            // A failed completion notice is only logged and does not turn a finished transfer into
            // a failure.
            await NotifyCompletedSafelyAsync(identity, request).ConfigureAwait(false);
            Log?.Invoke("Hydration complete: " + identity.RemoteId);
        }
        catch (OperationCanceledException)
        {
            // On cancellation only the hydration source is told; no failure status is sent to the
            // platform.
            Log?.Invoke($"Hydration cancelled for transfer {request.TransferKey}.");
            await NotifyCancelledSafelyAsync(request.FileIdentity).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log?.Invoke("Hydration failed: " + exception.Message);
            // The source is notified first, then the platform receives a failure for the whole
            // requested range.
            await NotifyFailedSafelyAsync(request.FileIdentity).ConfigureAwait(false);
            SendFailure(request);
        }
        finally
        {
            // Removal and disposal happen on every path, so a later cancel callback for this key
            // finds nothing.
            _activeTransfers.TryRemove(request.TransferKey, out _);
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Uses CancellationToken.None so the notice is still sent after the transfer's own token was
    /// cancelled; any exception is logged rather than rethrown.
    /// </summary>
    private async Task NotifyCompletedSafelyAsync(PlaceholderIdentity identity, FetchRequest request)
    {
        try
        {
            await _hydrationSource.NotifyCompletedAsync(
                identity.ProviderId,
                identity.RemoteId,
                request.Offset,
                request.Length,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log?.Invoke("Hydration state update failed: " + exception.Message);
        }
    }

    private async Task NotifyFailedSafelyAsync(byte[] serializedIdentity)
    {
        try
        {
            PlaceholderIdentity identity = PlaceholderIdentity.Deserialize(serializedIdentity);
            await _hydrationSource.NotifyFailedAsync(
                identity.ProviderId,
                identity.RemoteId,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log?.Invoke("Hydration failure state update failed: " + exception.Message);
        }
    }

    private async Task NotifyCancelledSafelyAsync(byte[] serializedIdentity)
    {
        try
        {
            PlaceholderIdentity identity = PlaceholderIdentity.Deserialize(serializedIdentity);
            await _hydrationSource.NotifyCancelledAsync(
                identity.ProviderId,
                identity.RemoteId,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log?.Invoke("Hydration cancellation state update failed: " + exception.Message);
        }
    }

    /// <summary>
    /// The span stays pinned only for the CfExecute call; the operation echoes the request's keys
    /// with this chunk's offset and length.
    /// </summary>
    private static unsafe void TransferData(FetchRequest request, ReadOnlySpan<byte> data, long offset)
    {
        fixed (byte* buffer = &data.GetPinnableReference())
        {
            CF_OPERATION_INFO operationInfo = CreateOperationInfo(request);
            CF_OPERATION_PARAMETERS parameters = new()
            {
                ParamSize = TransferDataParameterSize
            };
            parameters.TransferData.Flags = CF_OPERATION_TRANSFER_DATA_FLAGS.CF_OPERATION_TRANSFER_DATA_FLAG_NONE;
            parameters.TransferData.CompletionStatus = default;
            parameters.TransferData.Buffer = buffer;
            parameters.TransferData.Offset = offset;
            parameters.TransferData.Length = data.Length;

            ThrowIfFailed(CfNative.CfExecute(operationInfo, ref parameters), "CfExecute");
        }
    }

    /// <summary>
    /// Reports STATUS_CLOUD_FILE_UNSUCCESSFUL for the entire requested range with no buffer. Any
    /// error is ignored, since this runs on failure paths and on the callback thread.
    /// </summary>
    private static void SendFailure(FetchRequest request)
    {
        try
        {
            CF_OPERATION_INFO operationInfo = CreateOperationInfo(request);
            CF_OPERATION_PARAMETERS parameters = new()
            {
                ParamSize = TransferDataParameterSize
            };
            parameters.TransferData.Flags = CF_OPERATION_TRANSFER_DATA_FLAGS.CF_OPERATION_TRANSFER_DATA_FLAG_NONE;
            parameters.TransferData.CompletionStatus = NTSTATUS.STATUS_CLOUD_FILE_UNSUCCESSFUL;
            parameters.TransferData.Offset = request.Offset;
            parameters.TransferData.Length = request.Length;

            _ = CfNative.CfExecute(operationInfo, ref parameters);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The connection, transfer and request keys are copied from the original callback, so the
    /// platform can match this operation to its fetch.
    /// </summary>
    private static CF_OPERATION_INFO CreateOperationInfo(FetchRequest request) => new()
    {
        StructSize = checked((uint)Unsafe.SizeOf<CF_OPERATION_INFO>()),
        Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
        ConnectionKey = request.ConnectionKey,
        TransferKey = request.TransferKey,
        RequestKey = request.RequestKey
    };

    /// <summary>
    /// Invoked by the platform on its own thread through the pinned function-pointer table. An
    /// unresolved context or null parameters return without queueing or responding.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe void FetchDataCallback(
        CF_CALLBACK_INFO* callbackInfo,
        CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        if (!TryGetProvider(callbackInfo, out CfApiSyncProvider? provider) || (nint)callbackParameters == 0)
        {
            return;
        }

        try
        {
            // A request without a file identity cannot be mapped to an item and is dropped without
            // a response.
            if ((nint)callbackInfo->FileIdentity == 0 || callbackInfo->FileIdentityLength == 0)
            {
                return;
            }

            // The identity is copied into a managed array so the request outlives the callback; a
            // length above int.MaxValue throws OverflowException, which the catch swallows.
            byte[] identity = GC.AllocateUninitializedArray<byte>(checked((int)callbackInfo->FileIdentityLength));
            Marshal.Copy((nint)callbackInfo->FileIdentity, identity, 0, identity.Length);
            FetchRequest request = new(
                callbackInfo->ConnectionKey,
                callbackInfo->TransferKey,
                callbackInfo->RequestKey,
                callbackParameters->Anonymous.FetchData.RequiredFileOffset,
                callbackParameters->Anonymous.FetchData.RequiredLength,
                identity);

            // Only queues the work; data reaches the platform later from the thread pool.
            provider!.QueueFetch(request);
        }
        catch
        {
            // Never let managed exceptions cross the native callback boundary.
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe void CancelFetchDataCallback(
        CF_CALLBACK_INFO* callbackInfo,
        CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        // A cancel for a transfer key that is not, or no longer, in the table is ignored; the
        // worker's finally block may already have removed and disposed it.
        if (TryGetProvider(callbackInfo, out CfApiSyncProvider? provider)
            && provider!._activeTransfers.TryGetValue(callbackInfo->TransferKey, out CancellationTokenSource? transfer))
        {
            // The worker may dispose the source between the lookup and this call, in which case
            // Cancel throws ObjectDisposedException.
            try
            {
                transfer.Cancel();
            }
            catch
            {
                // Never let managed exceptions cross the native callback boundary.
            }
        }
    }

    private static unsafe CF_CALLBACK_REGISTRATION[] CreateCallbackTable()
    {
        // Function pointers to the static UnmanagedCallersOnly methods are stored, so no delegates
        // have to be kept alive.
        CF_CALLBACK_REGISTRATION[] table = GC.AllocateArray<CF_CALLBACK_REGISTRATION>(3, pinned: true);
        table[0] = new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, Callback = &FetchDataCallback };
        table[1] = new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA, Callback = &CancelFetchDataCallback };
        table[2] = new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE };
        return table;
    }

    /// <summary>
    /// Returns false for a null info pointer or context. It also returns false when the handle
    /// cannot be resolved or does not point to a provider, and exceptions from FromIntPtr become
    /// false as well.
    /// </summary>
    private static unsafe bool TryGetProvider(CF_CALLBACK_INFO* callbackInfo, out CfApiSyncProvider? provider)
    {
        provider = null;
        if ((nint)callbackInfo == 0 || (nint)callbackInfo->CallbackContext == 0)
        {
            return false;
        }

        try
        {
            GCHandle handle = GCHandle.FromIntPtr((nint)callbackInfo->CallbackContext);
            if (handle.Target is CfApiSyncProvider value)
            {
                provider = value;
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Wraps the failing HRESULT value and the operation name in a CfApiException.
    /// </summary>
    private static void ThrowIfFailed(HRESULT result, string operation)
    {
        if (result.Failed)
        {
            throw new CfApiException(operation, result.Value);
        }
    }

    private static void ThrowIfNotWindows()
    {
        // The version check also fails on non-Windows systems, so one guard covers both cases; the
        // minimum is build 16299 of 10.0.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299))
        {
            throw new PlatformNotSupportedException("CfAPI requires Windows 10 version 1709 or newer.");
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Immutable snapshot of one FETCH_DATA callback; Offset and Length are the range the platform
    /// requires.
    /// </summary>
    private sealed record FetchRequest(
        CF_CONNECTION_KEY ConnectionKey,
        long TransferKey,
        long RequestKey,
        long Offset,
        long Length,
        byte[] FileIdentity);
}

/// <summary>
/// Copied field by field from CF_PLATFORM_INFO by GetPlatformInfo.
/// </summary>
public sealed record CloudFilesPlatformInfo(
    uint BuildNumber,
    uint RevisionNumber,
    uint IntegrationNumber);
