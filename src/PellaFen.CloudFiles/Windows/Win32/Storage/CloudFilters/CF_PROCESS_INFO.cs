using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Storage.CloudFilters;

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct CF_PROCESS_INFO
{
internal uint StructSize;
internal uint ProcessId;
internal PCWSTR ImagePath;
internal PCWSTR PackageName;
internal PCWSTR ApplicationId;
internal PCWSTR CommandLine;
internal uint SessionId;
}
