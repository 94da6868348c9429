using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Storage.CloudFilters;

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct CF_SYNC_STATUS
{
internal uint StructSize;
internal uint Code;
internal uint DescriptionOffset;
internal uint DescriptionLength;
internal uint DeviceIdOffset;
internal uint DeviceIdLength;
}
