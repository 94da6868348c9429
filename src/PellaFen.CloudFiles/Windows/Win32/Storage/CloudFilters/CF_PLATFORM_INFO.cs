using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.Storage.CloudFilters;

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct CF_PLATFORM_INFO
{
internal uint BuildNumber;
internal uint RevisionNumber;
internal uint IntegrationNumber;
}
