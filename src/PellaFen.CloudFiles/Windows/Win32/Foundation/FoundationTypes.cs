using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

// Written by hand beside the generated files: the Win32 foundation types they use, with only the
// members this project calls. Layouts match the native types.
namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly partial struct HRESULT
{
internal readonly int Value;
internal HRESULT(int value) => Value = value;
internal bool Succeeded => Value >= 0;
internal bool Failed => Value < 0;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly partial struct NTSTATUS
{
internal readonly int Value;
internal NTSTATUS(int value) => Value = value;
internal static readonly NTSTATUS STATUS_CLOUD_FILE_UNSUCCESSFUL = new(unchecked((int)0xC000CF12));
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly partial struct HANDLE
{
internal readonly nint Value;
internal HANDLE(nint value) => Value = value;
internal bool IsNull => Value == default;
public static explicit operator HANDLE(nint value) => new(value);
public static explicit operator nint(HANDLE value) => value.Value;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly unsafe partial struct PCWSTR
{
internal readonly char* Value;
internal PCWSTR(char* value) => Value = value;
public static implicit operator PCWSTR(char* value) => new(value);
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly partial struct BOOLEAN
{
internal readonly byte Value;
public static implicit operator bool(BOOLEAN value) => value.Value != 0;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly partial struct BOOL
{
internal readonly int Value;
public static implicit operator bool(BOOL value) => value.Value != 0;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal readonly partial struct CHAR
{
internal readonly byte Value;
}
