using System.CodeDom.Compiler;

namespace Windows.Win32.Storage.FileSystem;

// Written by hand beside the generated files; the class is only passed through.
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal enum FILE_INFO_BY_HANDLE_CLASS
{
}
