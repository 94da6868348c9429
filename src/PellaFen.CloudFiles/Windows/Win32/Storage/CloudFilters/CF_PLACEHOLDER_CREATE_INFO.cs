using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Storage.CloudFilters;

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct CF_PLACEHOLDER_CREATE_INFO
{
internal PCWSTR RelativeFileName;
internal CF_FS_METADATA FsMetadata;
internal unsafe void* FileIdentity;
internal uint FileIdentityLength;
internal CF_PLACEHOLDER_CREATE_FLAGS Flags;
internal HRESULT Result;
internal long CreateUsn;
}
