using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.Storage.CloudFilters;

[Flags]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_REGISTER_FLAGS
{
CF_REGISTER_FLAG_NONE = 0,
CF_REGISTER_FLAG_UPDATE = 0x1,
CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x2,
CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x4,
}
