using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.CorrelationVector;

// Written by hand beside the generated struct: the fixed 129-character vector it holds.
internal unsafe partial struct CORRELATION_VECTOR
{
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
[InlineArray(129)]
internal struct __CHAR_129
{
private CHAR _element0;
}
}
