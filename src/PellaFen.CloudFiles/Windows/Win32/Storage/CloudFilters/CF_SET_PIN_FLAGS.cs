using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.Storage.CloudFilters;

[Flags]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_SET_PIN_FLAGS
{
CF_SET_PIN_FLAG_NONE = 0,
CF_SET_PIN_FLAG_RECURSE = 0x1,
CF_SET_PIN_FLAG_RECURSE_ONLY = 0x2,
CF_SET_PIN_FLAG_RECURSE_STOP_ON_ERROR = 0x4,
}
