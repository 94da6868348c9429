using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32.Storage.CloudFilters;

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct CF_OPERATION_PARAMETERS
{
internal uint ParamSize;
internal _Anonymous_e__Union Anonymous;
[StructLayout(LayoutKind.Explicit)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _Anonymous_e__Union
{
[FieldOffset(0)]
internal _TransferData_e__Struct TransferData;
[FieldOffset(0)]
internal _RetrieveData_e__Struct RetrieveData;
[FieldOffset(0)]
internal _AckData_e__Struct AckData;
[FieldOffset(0)]
internal _RestartHydration_e__Struct RestartHydration;
[FieldOffset(0)]
internal _TransferPlaceholders_e__Struct TransferPlaceholders;
[FieldOffset(0)]
internal _AckDehydrate_e__Struct AckDehydrate;
[FieldOffset(0)]
internal _AckRename_e__Struct AckRename;
[FieldOffset(0)]
internal _AckDelete_e__Struct AckDelete;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _AckData_e__Struct
{
internal CF_OPERATION_ACK_DATA_FLAGS Flags;
internal NTSTATUS CompletionStatus;
internal long Offset;
internal long Length;
}
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _AckDehydrate_e__Struct
{
internal CF_OPERATION_ACK_DEHYDRATE_FLAGS Flags;
internal NTSTATUS CompletionStatus;
internal unsafe void* FileIdentity;
internal uint FileIdentityLength;
}
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _AckDelete_e__Struct
{
internal CF_OPERATION_ACK_DELETE_FLAGS Flags;
internal NTSTATUS CompletionStatus;
}
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _AckRename_e__Struct
{
internal CF_OPERATION_ACK_RENAME_FLAGS Flags;
internal NTSTATUS CompletionStatus;
}
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _RestartHydration_e__Struct
{
internal CF_OPERATION_RESTART_HYDRATION_FLAGS Flags;
internal unsafe CF_FS_METADATA* FsMetadata;
internal unsafe void* FileIdentity;
internal uint FileIdentityLength;
}
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _RetrieveData_e__Struct
{
internal CF_OPERATION_RETRIEVE_DATA_FLAGS Flags;
internal unsafe void* Buffer;
internal long Offset;
internal long Length;
internal long ReturnedLength;
}
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _TransferData_e__Struct
{
internal CF_OPERATION_TRANSFER_DATA_FLAGS Flags;
internal NTSTATUS CompletionStatus;
internal unsafe void* Buffer;
internal long Offset;
internal long Length;
}
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct _TransferPlaceholders_e__Struct
{
internal CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS Flags;
internal NTSTATUS CompletionStatus;
internal long PlaceholderTotalCount;
internal unsafe CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray;
internal uint PlaceholderCount;
internal uint EntriesProcessed;
}
}
}
