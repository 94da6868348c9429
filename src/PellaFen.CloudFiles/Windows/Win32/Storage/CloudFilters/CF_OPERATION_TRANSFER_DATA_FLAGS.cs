using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.Storage.CloudFilters;

[Flags]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_OPERATION_TRANSFER_DATA_FLAGS
{
CF_OPERATION_TRANSFER_DATA_FLAG_NONE = 0,
}
