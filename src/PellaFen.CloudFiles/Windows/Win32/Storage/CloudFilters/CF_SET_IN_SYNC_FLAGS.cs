using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.Storage.CloudFilters;

[Flags]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_SET_IN_SYNC_FLAGS
{
CF_SET_IN_SYNC_FLAG_NONE = 0,
}
