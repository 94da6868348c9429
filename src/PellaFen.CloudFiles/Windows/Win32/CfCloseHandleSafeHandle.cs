using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32;

/// <summary>
/// Written by hand beside the generated files: owns a protected handle from CfOpenFileWithOplock
/// and closes it with CfCloseHandle.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal sealed class CfCloseHandleSafeHandle : SafeHandle
{
internal CfCloseHandleSafeHandle()
    : base(default, true)
{
}

internal CfCloseHandleSafeHandle(nint preexistingHandle, bool ownsHandle = true)
    : base(default, ownsHandle)
{
SetHandle(preexistingHandle);
}

public override bool IsInvalid => handle == default;

protected override bool ReleaseHandle()
{
CfNative.CfCloseHandle((HANDLE)handle);
return true;
}
}
