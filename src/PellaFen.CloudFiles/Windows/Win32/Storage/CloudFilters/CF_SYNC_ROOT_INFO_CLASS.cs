using System.CodeDom.Compiler;

namespace Windows.Win32.Storage.CloudFilters;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_SYNC_ROOT_INFO_CLASS
{
CF_SYNC_ROOT_INFO_BASIC = 0,
CF_SYNC_ROOT_INFO_STANDARD = 1,
CF_SYNC_ROOT_INFO_PROVIDER = 2,
}
