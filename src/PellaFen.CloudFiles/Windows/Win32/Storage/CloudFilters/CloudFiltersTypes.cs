using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

// Written by hand beside the generated files: the Cloud Filter types they use and do not hold,
// with only the members this project calls. Layouts match the native (x64) structs.
namespace Windows.Win32.Storage.CloudFilters;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly partial struct CF_CONNECTION_KEY
{
internal readonly long Value;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_OPERATION_TYPE
{
CF_OPERATION_TYPE_TRANSFER_DATA = 0,
}

[Flags]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_UPDATE_FLAGS
{
CF_UPDATE_FLAG_VERIFY_IN_SYNC = 0x1,
CF_UPDATE_FLAG_MARK_IN_SYNC = 0x2,
CF_UPDATE_FLAG_DEHYDRATE = 0x4,
CF_UPDATE_FLAG_ALLOW_PARTIAL = 0x400,
}

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct CF_SYNC_POLICIES
{
internal uint StructSize;
internal CF_HYDRATION_POLICY Hydration;
internal CF_POPULATION_POLICY Population;
internal CF_INSYNC_POLICY InSync;
internal CF_HARDLINK_POLICY HardLink;
internal CF_PLACEHOLDER_MANAGEMENT_POLICY PlaceholderManagement;
}

/// <summary>
/// The native struct ends in a one-byte array that the identity blob overruns; SizeOf gives the
/// buffer size for an identity of the given length.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal unsafe partial struct CF_PLACEHOLDER_STANDARD_INFO
{
internal long OnDiskDataSize;
internal long ValidatedDataSize;
internal long ModifiedDataSize;
internal long PropertiesSize;
internal CF_PIN_STATE PinState;
internal CF_IN_SYNC_STATE InSyncState;
internal long FileId;
internal long SyncRootFileId;
internal uint FileIdentityLength;
internal fixed byte FileIdentity[1];

internal static int SizeOf(int identityLength)
{
ArgumentOutOfRangeException.ThrowIfNegative(identityLength);
return sizeof(CF_PLACEHOLDER_STANDARD_INFO) - 1 + Math.Max(identityLength, 1);
}
}

internal partial struct CF_OPERATION_PARAMETERS
{
internal ref _Anonymous_e__Union._TransferData_e__Struct TransferData
{
[UnscopedRef]
get => ref Anonymous.TransferData;
}
}
