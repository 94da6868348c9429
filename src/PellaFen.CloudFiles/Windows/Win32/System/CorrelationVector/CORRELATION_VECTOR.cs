using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.CorrelationVector;

[StructLayout(LayoutKind.Sequential)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal unsafe partial struct CORRELATION_VECTOR
{
internal CHAR Version;
internal __CHAR_129 Vector;
}
