using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Storage.CloudFilters;

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct CF_SYNC_REGISTRATION
{
internal uint StructSize;
internal PCWSTR ProviderName;
internal PCWSTR ProviderVersion;
internal unsafe void* SyncRootIdentity;
internal uint SyncRootIdentityLength;
internal unsafe void* FileIdentity;
internal uint FileIdentityLength;
internal global::System.Guid ProviderId;
}
