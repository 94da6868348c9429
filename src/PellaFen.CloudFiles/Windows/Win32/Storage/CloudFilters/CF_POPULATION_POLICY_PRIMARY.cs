using System.CodeDom.Compiler;

namespace Windows.Win32.Storage.CloudFilters;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum CF_POPULATION_POLICY_PRIMARY : ushort
{
CF_POPULATION_POLICY_PARTIAL = 0,
CF_POPULATION_POLICY_FULL = 2,
CF_POPULATION_POLICY_ALWAYS_FULL = 3,
}
