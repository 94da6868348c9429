using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal static class CfNative
    {
        /// <summary>Registers the specified sync root with the Cloud Filter API.</summary>
        /// <param name="SyncRootPath">
        /// <para>Type: <c>[in] LPCWSTR</c> The path to the sync root to register.</para>
        /// </param>
        /// <param name="Registration">
        /// <para>Type: <c>[in] CF_SYNC_REGISTRATION*</c> A <c>CF_SYNC_REGISTRATION</c> object that contains metadata about the sync provider and root.</para>
        /// </param>
        /// <param name="Policies">
        /// <para>Type: <c>[in] CF_SYNC_POLICIES*</c> Default platform policies that control how the Cloud Filter API interacts with the sync provider.</para>
        /// </param>
        /// <param name="RegisterFlags">
        /// <para>Type: <c>[in] CF_REGISTER_FLAGS</c> Flags that control how the sync root is registered.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// <para>
        /// For state transitions and change processing logic to work correctly, the sync provider must first register its sync root folder with the filter by calling
        /// <c>CfRegisterSyncRoot</c>. This is generally performed as part of a sync provider's installation logic.
        /// </para>
        /// <para>
        /// Thread safety: <c>CfRegisterSyncRoot</c> and
        /// <see href="https://docs.microsoft.com/windows/desktop/api/cfapi/nf-cfapi-cfunregistersyncroot">CfUnregisterSyncRoot</see> may not occur in parallel.
        /// </para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfRegisterSyncRoot(PCWSTR SyncRootPath, CF_SYNC_REGISTRATION* Registration, CF_SYNC_POLICIES* Policies, CF_REGISTER_FLAGS RegisterFlags);

        /// <summary>Unregisters the specified sync root from the Cloud Filter API.</summary>
        /// <param name="SyncRootPath">
        /// <para>Type: <c>LPCWSTR</c> The path to the sync root to unregister.</para>
        /// </param>
        /// <returns>
        /// <para>
        /// Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.
        /// </para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// <para>
        /// Thread safety: <c>CfUnregisterSyncRoot</c> and
        /// <see href="https://docs.microsoft.com/windows/desktop/api/cfapi/nf-cfapi-cfregistersyncroot">CfRegisterSyncRoot</see> may not occur in parallel.
        /// </para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern HRESULT CfUnregisterSyncRoot(PCWSTR SyncRootPath);

        /// <summary>Disconnects the sync root callback table.</summary>
        /// <param name="ConnectionKey">
        /// <para>Type: <c>CF_CONNECTION_KEY</c> The <c>CF_CONNECTION_KEY</c> returned from the call to <c>CfConnectSyncRoot</c>.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// <para>
        /// After calling <c>CfDisconnectSyncRoot</c>, the <c>CF_CONNECTION_KEY</c> will be invalid. Do not call filter functions with an invalid
        /// <c>CF_CONNECTION_KEY</c>.
        /// </para>
        /// <para>
        /// Do not call <c>CfDisconnectSyncRoot</c> from a filter callback function. Doing so might result in a deadlock.
        /// </para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey);

        /// <summary>
        /// <para>
        /// Connects to the sync root callback table for the specified sync root. Sync filters call this function to begin receiving callbacks and sending data to the platform from the
        /// specified sync root.
        /// </para>
        /// </summary>
        /// <param name="SyncRootPath">
        /// <para>Type: <c>LPCWSTR</c> The path to the sync root provider root to connect to.</para>
        /// </param>
        /// <param name="CallbackTable">
        /// <para>Type: <c>CF_CALLBACK_REGISTRATION*</c> The sync filter callback table to associate with the sync root.</para>
        /// </param>
        /// <param name="CallbackContext">
        /// <para>Type: <c>const VOID*</c> Optional. Context that will be passed into each callback function.</para>
        /// </param>
        /// <param name="ConnectFlags">
        /// <para>Type: <c>CF_CONNECT_FLAGS</c> Flags that control connection behavior.</para>
        /// </param>
        /// <param name="ConnectionKey">
        /// <para>Type: <c>CF_CONNECTION_KEY*</c> The opaque connection key that was created.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// <para>
        /// To use this function, the sync root at <c>SyncRootPath</c> must already be registered by a sync provider. To do this, see
        /// <see href="https://docs.microsoft.com/windows/desktop/api/cfapi/nf-cfapi-cfregistersyncroot">CfRegisterSyncRoot</see>.
        /// </para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfConnectSyncRoot(PCWSTR SyncRootPath, CF_CALLBACK_REGISTRATION* CallbackTable, [Optional] void* CallbackContext, CF_CONNECT_FLAGS ConnectFlags, CF_CONNECTION_KEY* ConnectionKey);

        /// <summary>Creates one or more placeholders in the directory pointed to by <c>BaseDirectoryPath</c>.</summary>
        /// <param name="BaseDirectoryPath">
        /// <para>Type: <c>[in] LPCWSTR</c> The path to the directory where the placeholders are created.</para>
        /// </param>
        /// <param name="PlaceholderArray">
        /// <para>Type: <c>[in] CF_PLACEHOLDER_CREATE_INFO*</c> Placeholder information to create.</para>
        /// </param>
        /// <param name="PlaceholderCount">
        /// <para>Type: <c>[in] DWORD</c> Number of <c>CF_PLACEHOLDER_CREATE_INFO</c> structures in <c>PlaceholderArray</c>.</para>
        /// </param>
        /// <param name="CreateFlags">
        /// <para>Type: <c>[in] CF_CREATE_FLAGS</c> Flags that control the placeholders that are created.</para>
        /// </param>
        /// <param name="EntriesProcessed">
        /// <para>Type: <c>[out, optional] DWORD*</c> Number of <c>CF_PLACEHOLDER_CREATE_INFO</c> structures that were successfully processed.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfCreatePlaceholders(PCWSTR BaseDirectoryPath, CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray, uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags, [Optional] uint* EntriesProcessed);

        /// <summary>Converts a normal file or directory to a placeholder file or directory.</summary>
        /// <param name="FileHandle">
        /// <para>Type: <c>[in] HANDLE</c> The handle to the file or directory to be converted.</para>
        /// </param>
        /// <param name="FileIdentity">
        /// <para>Type: <c>[in, optional] LPCVOID</c> A user-provided identity blob for the file. The identity is limited to 4 KB in size.</para>
        /// </param>
        /// <param name="FileIdentityLength">
        /// <para>Type: <c>[in] DWORD</c> The length, in bytes, of the <c>FileIdentity</c> blob.</para>
        /// </param>
        /// <param name="ConvertFlags">
        /// <para>Type: <c>[in] CF_CONVERT_FLAGS</c> Flags controlling the conversion of the file into a placeholder.</para>
        /// </param>
        /// <param name="ConvertUsn">
        /// <para>Type: <c>[out, optional] USN*</c> The USN of the file after the conversion.</para>
        /// </param>
        /// <param name="Overlapped">
        /// <para>Type: <c>[in, out, optional] LPOVERLAPPED</c> The overlapped I/O structure, which allows the conversion to complete asynchronously when combined with an asynchronous file handle.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfConvertToPlaceholder(HANDLE FileHandle, [Optional] void* FileIdentity, uint FileIdentityLength, CF_CONVERT_FLAGS ConvertFlags, [Optional] long* ConvertUsn, [Optional] NativeOverlapped* Overlapped);

        /// <summary>Apply updated metadata and dehydrate or hydrate ranges of a placeholder.</summary>
        /// <param name="FileHandle">
        /// <para>Type: <c>[in] HANDLE</c> The handle to the placeholder file to update.</para>
        /// </param>
        /// <param name="FsMetadata">
        /// <para>Type: <c>[in, optional] const CF_FS_METADATA*</c> The updated metadata to apply to the placeholder file.</para>
        /// </param>
        /// <param name="FileIdentity">
        /// <para>Type: <c>[in, optional] const VOID*</c> A client-provided file identity blob that is limited in size to 4 KB. To maintain the current identity, set this to <c>NULL</c>. To clear out the identity, both <c>FileIdentity</c> and <c>FileIdentityLength</c> must be set to <c>0</c>.</para>
        /// </param>
        /// <param name="FileIdentityLength">
        /// <para>Type: <c>[in] DWORD</c> The length, in bytes, of the <c>FileIdentity</c>.</para>
        /// </param>
        /// <param name="DehydrateRangeArray">
        /// <para>Type: <c>[in, optional] const CF_FILE_RANGE*</c> An array of file ranges to dehydrate.</para>
        /// </param>
        /// <param name="DehydrateRangeCount">
        /// <para>Type: <c>[in] DWORD</c> The number of ranges specified in <c>DehydrateRangeArray</c>.</para>
        /// </param>
        /// <param name="UpdateFlags">
        /// <para>Type: <c>[in] CF_UPDATE_FLAGS</c> Flags that control the placeholder update behavior.</para>
        /// </param>
        /// <param name="UpdateUsn">
        /// <para>Type: <c>[in, out, optional] USN*</c> The update sequence number of the change.</para>
        /// </param>
        /// <param name="Overlapped">
        /// <para>Type: <c>[in, out, optional] LPOVERLAPPED</c> The overlapped I/O structure, which allows the update to complete asynchronously when combined with an asynchronous file handle.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfUpdatePlaceholder(HANDLE FileHandle, [Optional] CF_FS_METADATA* FsMetadata, [Optional] void* FileIdentity, uint FileIdentityLength, [Optional] CF_FILE_RANGE* DehydrateRangeArray, uint DehydrateRangeCount, CF_UPDATE_FLAGS UpdateFlags, [Optional] long* UpdateUsn, [Optional] NativeOverlapped* Overlapped);

        /// <summary>
        /// <para>Executes an operation on behalf of the sync provider, such as transferring data or placeholders in response to a callback.</para>
        /// </summary>
        /// <param name="OpInfo">
        /// <para>Type: <c>CF_OPERATION_INFO*</c> Information about the operation.</para>
        /// </param>
        /// <param name="OpParams">
        /// <para>Type: <c>CF_OPERATION_PARAMETERS*</c> Parameters for the execution.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// <para>
        /// Call this function from a sync engine in the CF_CALLBACK_TYPE_FETCH_DATA callback to download a file.
        /// </para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfExecute(CF_OPERATION_INFO* OpInfo, CF_OPERATION_PARAMETERS* OpParams);

        /// <summary>Dehydrates a placeholder file, from a starting offset for a given number of bytes.</summary>
        /// <param name="FileHandle">
        /// <para>Type: <c>[in] HANDLE</c> The handle to the file to dehydrate.</para>
        /// </param>
        /// <param name="StartingOffset">
        /// <para>
        /// Type: <c>[in] LONGLONG</c> The offset into the file where dehydration is to begin.
        /// </para>
        /// </param>
        /// <param name="Length">
        /// <para>
        /// Type: <c>[in] LONGLONG</c> The byte length of the range to dehydrate. A value of <c>-1</c> indicates the end of the file.
        /// </para>
        /// </param>
        /// <param name="DehydrateFlags">
        /// <para>Type: <c>[in] CF_DEHYDRATE_FLAGS</c> Flags that control the dehydration.</para>
        /// </param>
        /// <param name="Overlapped">
        /// <para>Type: <c>[in, out] LPOVERLAPPED</c> Optional. The overlapped I/O structure.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns S_OK. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003, Windows Vista, Windows Server 2008</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe HRESULT CfDehydratePlaceholder(HANDLE FileHandle, long StartingOffset, long Length, CF_DEHYDRATE_FLAGS DehydrateFlags, [Optional] NativeOverlapped* Overlapped);

        /// <summary>Closes the protected handle.</summary>
        /// <param name="FileHandle">
        /// <para>Type: <c>[in] HANDLE</c> The protected handle to close.</para>
        /// </param>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern void CfCloseHandle(HANDLE FileHandle);

        /// <summary>Opens a placeholder file for oplock access and returns a protected handle.</summary>
        /// <param name="FilePath">
        /// <para>Type: <c>[in, string] LPCWSTR</c> The path to the file to open for oplock access.</para>
        /// </param>
        /// <param name="Flags">
        /// <para>Type: <c>[in] CF_OPEN_FILE_FLAGS</c> Flags that control the file opening behavior.</para>
        /// </param>
        /// <param name="ProtectedHandle">
        /// <para>Type: <c>[out] HANDLE*</c> The protected handle that was opened.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns S_OK. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfOpenFileWithOplock(PCWSTR FilePath, CF_OPEN_FILE_FLAGS Flags, HANDLE* ProtectedHandle);

        /// <summary>Determines the placeholder state of a directory or file.</summary>
        /// <param name="InfoBuffer">
        /// <para>Type: <c>[in] const VOID*</c> A pointer to the buffer that contains the file information for the target object.</para>
        /// </param>
        /// <param name="InfoClass">
        /// <para>Type: <c>[in] FILE_INFO_BY_HANDLE_CLASS</c> A <c>FILE_INFO_BY_HANDLE_CLASS</c> value that indicates the type of information in <c>InfoBuffer</c>.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>CF_PLACEHOLDER_STATE</c> The placeholder state of the file.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// <para>Use GetFileInformationByHandleEx to get <c>InfoBuffer</c> and<c>InfoClass</c> parameters.</para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe CF_PLACEHOLDER_STATE CfGetPlaceholderStateFromFileInfo(void* InfoBuffer, FILE_INFO_BY_HANDLE_CLASS InfoClass);

        /// <summary>Retrieves information about a placeholder.</summary>
        /// <param name="FileHandle">
        /// <para>Type: <c>[in] HANDLE</c> The handle of the target file.</para>
        /// </param>
        /// <param name="InfoClass">
        /// <para>Type: <c>[in] CF_PLACEHOLDER_INFO_CLASS</c> The type of information to retrieve.</para>
        /// </param>
        /// <param name="InfoBuffer">
        /// <para>Type: <c>[out] VOID*</c> A pointer to a buffer that receives the data.</para>
        /// </param>
        /// <param name="InfoBufferLength">
        /// <para>Type: <c>[in] DWORD</c> The size, in bytes, of <c>InfoBuffer</c>.</para>
        /// </param>
        /// <param name="ReturnedLength">
        /// <para>Type: <c>[out, optional] DWORD*</c> The number of bytes returned.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns S_OK. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfGetPlaceholderInfo(HANDLE FileHandle, CF_PLACEHOLDER_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, [Optional] uint* ReturnedLength);

        /// <summary>Modifies the pin state of a placeholder file; either sets a file to be always available locally on the device or permitted to be dehydrated when needed.</summary>
        /// <param name="FileHandle">
        /// <para>Type: <c>[in] HANDLE</c> The handle to the placeholder file to modify.</para>
        /// </param>
        /// <param name="PinState">
        /// <para>Type: <c>[in] CF_PIN_STATE</c> The pin state to set on the file and possibly recursively on all of its children.</para>
        /// </param>
        /// <param name="PinFlags">
        /// <para>Type: <c>[in] CF_SET_PIN_FLAGS</c> Flags that control the behavior of <c>CfSetPinState</c>.</para>
        /// </param>
        /// <param name="Overlapped">
        /// <para>Type: <c>[in, out, optional] LPOVERLAPPED</c> The overlapped I/O structure, which allows the operation to complete asynchronously when combined with an asynchronous file handle.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfSetPinState(HANDLE FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags, [Optional] NativeOverlapped* Overlapped);

        /// <summary>Increments the reference count of the protected handle.</summary>
        /// <param name="ProtectedHandle">
        /// <para>Type: <c>[in] HANDLE</c> The protected handle to get a reference to.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>BOOLEAN</c> If this function succeeds, it returns TRUE. Otherwise, it returns FALSE.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern BOOLEAN CfReferenceProtectedHandle(HANDLE ProtectedHandle);

        /// <summary>Retrieves a Win32 file handle associated with a protected handle.</summary>
        /// <param name="ProtectedHandle">
        /// <para>Type: <c>[in] HANDLE</c> The protected handle.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HANDLE</c> The Win32 file handle. If the function fails, it returns NULL.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern HANDLE CfGetWin32HandleFromProtectedHandle(HANDLE ProtectedHandle);

        /// <summary>Decrements the reference count of the protected handle.</summary>
        /// <param name="ProtectedHandle">
        /// <para>Type: <c>[in] HANDLE</c> The protected handle to release a reference to.</para>
        /// </param>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern void CfReleaseProtectedHandle(HANDLE ProtectedHandle);

        /// <summary>Retrieves information about the sync root registered for the specified path.</summary>
        /// <param name="FilePath">
        /// <para>Type: <c>[in] LPCWSTR</c> The path to the file or directory to retrieve information for.</para>
        /// </param>
        /// <param name="InfoClass">
        /// <para>Type: <c>[in] CF_SYNC_ROOT_INFO_CLASS</c> The type of information to retrieve.</para>
        /// </param>
        /// <param name="InfoBuffer">
        /// <para>Type: <c>[out] VOID*</c> A pointer to a buffer that receives the data.</para>
        /// </param>
        /// <param name="InfoBufferLength">
        /// <para>Type: <c>[in] DWORD</c> The size, in bytes, of <c>InfoBuffer</c>.</para>
        /// </param>
        /// <param name="ReturnedLength">
        /// <para>Type: <c>[out, optional] DWORD*</c> The number of bytes returned.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns S_OK. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfGetSyncRootInfoByPath(PCWSTR FilePath, CF_SYNC_ROOT_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, [Optional] uint* ReturnedLength);

        /// <summary>Retrieves the version of the Cloud Filter API provided by the Windows operating system.</summary>
        /// <param name="PlatformVersion">
        /// <para>Type: <c>[out] CF_PLATFORM_INFO*</c> A pointer to a <c>CF_PLATFORM_INFO</c> structure that is used to retrieve the value of the Cloud Filter API version.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfGetPlatformInfo(CF_PLATFORM_INFO* PlatformVersion);

        /// <summary>Sets the in-sync state for a placeholder file or directory.</summary>
        /// <param name="FileHandle">
        /// <para>Type: <c>[in] HANDLE</c> The handle of the file to set in-sync state.</para>
        /// </param>
        /// <param name="InSyncState">
        /// <para>Type: <c>[in] CF_IN_SYNC_STATE</c> A <c>CF_IN_SYNC_STATE</c> value that specifies the in-sync state to set.</para>
        /// </param>
        /// <param name="InSyncFlags">
        /// <para>Type: <c>[in] CF_SET_IN_SYNC_FLAGS</c> A combination of <c>CF_SET_IN_SYNC_FLAGS</c> values that control the operation.</para>
        /// </param>
        /// <param name="InSyncUsn">
        /// <para>Type: <c>[in, out, optional] USN*</c> The USN of the file.</para>
        /// </param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this function succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        /// <remarks>
        /// <para>Not Supported on: <c>Windows XP, Windows Server 2003</c></para>
        /// </remarks>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows10.0.16299")]
        internal static extern unsafe HRESULT CfSetInSyncState(HANDLE FileHandle, CF_IN_SYNC_STATE InSyncState, CF_SET_IN_SYNC_FLAGS InSyncFlags, [Optional] long* InSyncUsn);

        [DllImport("KERNEL32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL CloseHandleNative(HANDLE hObject);

        [DllImport("KERNEL32.dll", EntryPoint = "GetCompressedFileSizeW", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe uint GetCompressedFileSizeNative(PCWSTR lpFileName, [Optional] uint* lpFileSizeHigh);

        /// <inheritdoc cref="CfRegisterSyncRoot"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfRegisterSyncRoot(string SyncRootPath, in CF_SYNC_REGISTRATION Registration, in CF_SYNC_POLICIES Policies, CF_REGISTER_FLAGS RegisterFlags)
        {
            fixed (CF_SYNC_POLICIES* pPolicies = &Policies)
            fixed (CF_SYNC_REGISTRATION* pRegistration = &Registration)
            fixed (char* pSyncRootPath = SyncRootPath)
                return CfRegisterSyncRoot(pSyncRootPath, pRegistration, pPolicies, RegisterFlags);
        }

        /// <inheritdoc cref="CfUnregisterSyncRoot(PCWSTR)"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfUnregisterSyncRoot(string SyncRootPath)
        {
            fixed (char* pSyncRootPath = SyncRootPath)
                return CfUnregisterSyncRoot(pSyncRootPath);
        }

        /// <inheritdoc cref="CfConnectSyncRoot"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfConnectSyncRoot(string SyncRootPath, ReadOnlySpan<CF_CALLBACK_REGISTRATION> CallbackTable, [Optional] void* CallbackContext, CF_CONNECT_FLAGS ConnectFlags, out CF_CONNECTION_KEY ConnectionKey)
        {
            fixed (CF_CONNECTION_KEY* pConnectionKey = &ConnectionKey)
            fixed (CF_CALLBACK_REGISTRATION* pCallbackTable = &CallbackTable.GetPinnableReference())
            fixed (char* pSyncRootPath = SyncRootPath)
                return CfConnectSyncRoot(pSyncRootPath, pCallbackTable, CallbackContext, ConnectFlags, pConnectionKey);
        }

        /// <inheritdoc cref="CfCreatePlaceholders(PCWSTR, CF_PLACEHOLDER_CREATE_INFO*, uint, CF_CREATE_FLAGS, uint*)"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfCreatePlaceholders(string BaseDirectoryPath, ReadOnlySpan<CF_PLACEHOLDER_CREATE_INFO> PlaceholderArray, CF_CREATE_FLAGS CreateFlags, out uint EntriesProcessed)
        {
            fixed (uint* pEntriesProcessed = &EntriesProcessed)
            fixed (CF_PLACEHOLDER_CREATE_INFO* pPlaceholderArray = &PlaceholderArray.GetPinnableReference())
            fixed (char* pBaseDirectoryPath = BaseDirectoryPath)
                return CfCreatePlaceholders(pBaseDirectoryPath, pPlaceholderArray, (uint)PlaceholderArray.Length, CreateFlags, pEntriesProcessed);
        }

        /// <inheritdoc cref="CfCreatePlaceholders(PCWSTR, CF_PLACEHOLDER_CREATE_INFO*, uint, CF_CREATE_FLAGS, uint*)"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfCreatePlaceholders(string BaseDirectoryPath, ReadOnlySpan<CF_PLACEHOLDER_CREATE_INFO> PlaceholderArray, CF_CREATE_FLAGS CreateFlags)
        {
            fixed (CF_PLACEHOLDER_CREATE_INFO* pPlaceholderArray = &PlaceholderArray.GetPinnableReference())
            fixed (char* pBaseDirectoryPath = BaseDirectoryPath)
                return CfCreatePlaceholders(pBaseDirectoryPath, pPlaceholderArray, (uint)PlaceholderArray.Length, CreateFlags, null);
        }

        /// <inheritdoc cref="CfConvertToPlaceholder(HANDLE, void*, uint, CF_CONVERT_FLAGS, long*, NativeOverlapped*)"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfConvertToPlaceholder(SafeHandle FileHandle, [Optional] ReadOnlySpan<byte> FileIdentity, CF_CONVERT_FLAGS ConvertFlags, out long ConvertUsn, ref NativeOverlapped Overlapped)
        {
            bool addRef = false;
            try
            {
                fixed (long* pConvertUsn = &ConvertUsn)
                fixed (byte* pFileIdentity = &FileIdentity.GetPinnableReference())
                fixed (NativeOverlapped* pOverlapped = &Overlapped)
                {
                    if (FileHandle is not null)
                    {
                        FileHandle.DangerousAddRef(ref addRef);
                        return CfConvertToPlaceholder((HANDLE)FileHandle.DangerousGetHandle(), pFileIdentity, (uint)FileIdentity.Length, ConvertFlags, pConvertUsn, pOverlapped);
                    }
                    else
                        throw new ArgumentNullException(nameof(FileHandle));
                }
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfConvertToPlaceholder(HANDLE, void*, uint, CF_CONVERT_FLAGS, long*, NativeOverlapped*)"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfConvertToPlaceholder(SafeHandle FileHandle, [Optional] ReadOnlySpan<byte> FileIdentity, CF_CONVERT_FLAGS ConvertFlags)
        {
            bool addRef = false;
            try
            {
                fixed (byte* pFileIdentity = &FileIdentity.GetPinnableReference())
                {
                    if (FileHandle is not null)
                    {
                        FileHandle.DangerousAddRef(ref addRef);
                        return CfConvertToPlaceholder((HANDLE)FileHandle.DangerousGetHandle(), pFileIdentity, (uint)FileIdentity.Length, ConvertFlags, null, null);
                    }
                    else
                        throw new ArgumentNullException(nameof(FileHandle));
                }
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfExecute"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfExecute(in CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams)
        {
            fixed (CF_OPERATION_PARAMETERS* pOpParams = &OpParams)
            fixed (CF_OPERATION_INFO* pOpInfo = &OpInfo)
                return CfExecute(pOpInfo, pOpParams);
        }

        /// <inheritdoc cref="CfDehydratePlaceholder"/>
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfDehydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length, CF_DEHYDRATE_FLAGS DehydrateFlags, ref NativeOverlapped Overlapped)
        {
            bool addRef = false;
            try
            {
                fixed (NativeOverlapped* pOverlapped = &Overlapped)
                {
                    if (FileHandle is not null)
                    {
                        FileHandle.DangerousAddRef(ref addRef);
                        return CfDehydratePlaceholder((HANDLE)FileHandle.DangerousGetHandle(), StartingOffset, Length, DehydrateFlags, pOverlapped);
                    }
                    else
                        throw new ArgumentNullException(nameof(FileHandle));
                }
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfDehydratePlaceholder"/>
        internal static unsafe HRESULT CfDehydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length, CF_DEHYDRATE_FLAGS DehydrateFlags)
        {
            bool addRef = false;
            try
            {
                if (FileHandle is not null)
                {
                    FileHandle.DangerousAddRef(ref addRef);
                    return CfDehydratePlaceholder((HANDLE)FileHandle.DangerousGetHandle(), StartingOffset, Length, DehydrateFlags, null);
                }
                else
                    throw new ArgumentNullException(nameof(FileHandle));
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfCloseHandle"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static void CfCloseHandle(SafeHandle FileHandle)
        {
            bool addRef = false;
            try
            {
                if (FileHandle is not null)
                {
                    FileHandle.DangerousAddRef(ref addRef);
                    CfCloseHandle((HANDLE)FileHandle.DangerousGetHandle());
                }
                else
                    throw new ArgumentNullException(nameof(FileHandle));
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfOpenFileWithOplock"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfOpenFileWithOplock(string FilePath, CF_OPEN_FILE_FLAGS Flags, out CfCloseHandleSafeHandle ProtectedHandle)
        {
            fixed (char* pFilePath = FilePath)
            {
                ProtectedHandle = new CfCloseHandleSafeHandle(default, true);
                HANDLE local_ProtectedHandle;
                HRESULT __result = CfOpenFileWithOplock(pFilePath, Flags, &local_ProtectedHandle);
                Marshal.InitHandle(ProtectedHandle, (nint)local_ProtectedHandle);
                return __result;
            }
        }

        /// <inheritdoc cref="CfGetPlaceholderInfo"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfGetPlaceholderInfo(SafeHandle FileHandle, CF_PLACEHOLDER_INFO_CLASS InfoClass, Span<byte> InfoBuffer, out uint ReturnedLength)
        {
            bool addRef = false;
            try
            {
                fixed (byte* pInfoBuffer = &InfoBuffer.GetPinnableReference())
                fixed (uint* pReturnedLength = &ReturnedLength)
                {
                    if (FileHandle is not null)
                    {
                        FileHandle.DangerousAddRef(ref addRef);
                        return CfGetPlaceholderInfo((HANDLE)FileHandle.DangerousGetHandle(), InfoClass, pInfoBuffer, (uint)InfoBuffer.Length, pReturnedLength);
                    }
                    else
                        throw new ArgumentNullException(nameof(FileHandle));
                }
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfGetPlaceholderInfo"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfGetPlaceholderInfo(SafeHandle FileHandle, CF_PLACEHOLDER_INFO_CLASS InfoClass, Span<byte> InfoBuffer)
        {
            bool addRef = false;
            try
            {
                fixed (byte* pInfoBuffer = &InfoBuffer.GetPinnableReference())
                {
                    if (FileHandle is not null)
                    {
                        FileHandle.DangerousAddRef(ref addRef);
                        return CfGetPlaceholderInfo((HANDLE)FileHandle.DangerousGetHandle(), InfoClass, pInfoBuffer, (uint)InfoBuffer.Length, null);
                    }
                    else
                        throw new ArgumentNullException(nameof(FileHandle));
                }
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfSetPinState"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfSetPinState(SafeHandle FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags, ref NativeOverlapped Overlapped)
        {
            bool addRef = false;
            try
            {
                fixed (NativeOverlapped* pOverlapped = &Overlapped)
                {
                    if (FileHandle is not null)
                    {
                        FileHandle.DangerousAddRef(ref addRef);
                        return CfSetPinState((HANDLE)FileHandle.DangerousGetHandle(), PinState, PinFlags, pOverlapped);
                    }
                    else
                        throw new ArgumentNullException(nameof(FileHandle));
                }
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfSetPinState"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfSetPinState(SafeHandle FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags)
        {
            bool addRef = false;
            try
            {
                if (FileHandle is not null)
                {
                    FileHandle.DangerousAddRef(ref addRef);
                    return CfSetPinState((HANDLE)FileHandle.DangerousGetHandle(), PinState, PinFlags, null);
                }
                else
                    throw new ArgumentNullException(nameof(FileHandle));
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfReferenceProtectedHandle"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static BOOLEAN CfReferenceProtectedHandle(SafeHandle ProtectedHandle)
        {
            bool addRef = false;
            try
            {
                if (ProtectedHandle is not null)
                {
                    ProtectedHandle.DangerousAddRef(ref addRef);
                    return CfReferenceProtectedHandle((HANDLE)ProtectedHandle.DangerousGetHandle());
                }
                else
                    throw new ArgumentNullException(nameof(ProtectedHandle));
            }
            finally
            {
                if (addRef)
                    ProtectedHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfGetWin32HandleFromProtectedHandle"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static SafeFileHandle CfGetWin32HandleFromProtectedHandle(SafeHandle ProtectedHandle)
        {
            bool addRef = false;
            try
            {
                if (ProtectedHandle is not null)
                {
                    ProtectedHandle.DangerousAddRef(ref addRef);
                    var local_ProtectedHandle = new SafeFileHandle(default, true);
                    HANDLE __result = CfGetWin32HandleFromProtectedHandle((HANDLE)ProtectedHandle.DangerousGetHandle());
                    Marshal.InitHandle(local_ProtectedHandle, (nint)__result);
                    return local_ProtectedHandle;
                }
                else
                    throw new ArgumentNullException(nameof(ProtectedHandle));
            }
            finally
            {
                if (addRef)
                    ProtectedHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfReleaseProtectedHandle"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static void CfReleaseProtectedHandle(SafeHandle ProtectedHandle)
        {
            bool addRef = false;
            try
            {
                if (ProtectedHandle is not null)
                {
                    ProtectedHandle.DangerousAddRef(ref addRef);
                    CfReleaseProtectedHandle((HANDLE)ProtectedHandle.DangerousGetHandle());
                }
                else
                    throw new ArgumentNullException(nameof(ProtectedHandle));
            }
            finally
            {
                if (addRef)
                    ProtectedHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfGetSyncRootInfoByPath"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfGetSyncRootInfoByPath(string FilePath, CF_SYNC_ROOT_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, out uint ReturnedLength)
        {
            fixed (uint* pReturnedLength = &ReturnedLength)
            fixed (char* pFilePath = FilePath)
                return CfGetSyncRootInfoByPath(pFilePath, InfoClass, InfoBuffer, InfoBufferLength, pReturnedLength);
        }

        /// <inheritdoc cref="CfGetSyncRootInfoByPath"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfGetSyncRootInfoByPath(string FilePath, CF_SYNC_ROOT_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength)
        {
            fixed (char* pFilePath = FilePath)
                return CfGetSyncRootInfoByPath(pFilePath, InfoClass, InfoBuffer, InfoBufferLength, null);
        }

        /// <inheritdoc cref="CfGetPlatformInfo"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfGetPlatformInfo(out CF_PLATFORM_INFO PlatformVersion)
        {
            fixed (CF_PLATFORM_INFO* pPlatformVersion = &PlatformVersion)
                return CfGetPlatformInfo(pPlatformVersion);
        }

        /// <inheritdoc cref="CfSetInSyncState"/>
        [SupportedOSPlatform("windows10.0.16299")]
        [OverloadResolutionPriority(1)]
        internal static unsafe HRESULT CfSetInSyncState(SafeHandle FileHandle, CF_IN_SYNC_STATE InSyncState, CF_SET_IN_SYNC_FLAGS InSyncFlags, ref long InSyncUsn)
        {
            bool addRef = false;
            try
            {
                fixed (long* pInSyncUsn = &InSyncUsn)
                {
                    if (FileHandle is not null)
                    {
                        FileHandle.DangerousAddRef(ref addRef);
                        return CfSetInSyncState((HANDLE)FileHandle.DangerousGetHandle(), InSyncState, InSyncFlags, pInSyncUsn);
                    }
                    else
                        throw new ArgumentNullException(nameof(FileHandle));
                }
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        /// <inheritdoc cref="CfSetInSyncState"/>
        [SupportedOSPlatform("windows10.0.16299")]
        internal static unsafe HRESULT CfSetInSyncState(SafeHandle FileHandle, CF_IN_SYNC_STATE InSyncState, CF_SET_IN_SYNC_FLAGS InSyncFlags)
        {
            bool addRef = false;
            try
            {
                if (FileHandle is not null)
                {
                    FileHandle.DangerousAddRef(ref addRef);
                    return CfSetInSyncState((HANDLE)FileHandle.DangerousGetHandle(), InSyncState, InSyncFlags, null);
                }
                else
                    throw new ArgumentNullException(nameof(FileHandle));
            }
            finally
            {
                if (addRef)
                    FileHandle.DangerousRelease();
            }
        }

        [SupportedOSPlatform("windows5.0")]
        internal static Windows.Win32.Foundation.BOOL CloseHandle(Windows.Win32.Foundation.HANDLE hObject)
        {
            Marshal.SetLastSystemError(default);
            BOOL __result = CloseHandleNative(hObject);
            Marshal.SetLastPInvokeError(Marshal.GetLastSystemError());
            return __result;
        }

        /// <inheritdoc cref="GetCompressedFileSize(PCWSTR, uint*)"/>
        [SupportedOSPlatform("windows5.1.2600")]
        [OverloadResolutionPriority(1)]
        internal static unsafe uint GetCompressedFileSize(string lpFileName, out uint lpFileSizeHigh)
        {
            fixed (uint* pLpFileSizeHigh = &lpFileSizeHigh)
            fixed (char* pLpFileName = lpFileName)
                return GetCompressedFileSize(pLpFileName, pLpFileSizeHigh);
        }

        /// <inheritdoc cref="GetCompressedFileSize(PCWSTR, uint*)"/>
        [SupportedOSPlatform("windows5.1.2600")]
        internal static unsafe uint GetCompressedFileSize(string lpFileName)
        {
            fixed (char* pLpFileName = lpFileName)
                return GetCompressedFileSize(pLpFileName, null);
        }

        [SupportedOSPlatform("windows5.1.2600")]
        internal static unsafe uint GetCompressedFileSize(PCWSTR lpFileName, [Optional] uint* lpFileSizeHigh)
        {
            Marshal.SetLastSystemError(default);
            uint __result = GetCompressedFileSizeNative(lpFileName, lpFileSizeHigh);
            Marshal.SetLastPInvokeError(Marshal.GetLastSystemError());
            return __result;
        }
    }
}
