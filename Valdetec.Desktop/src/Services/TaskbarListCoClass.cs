using System.Runtime.InteropServices;

namespace Valdetec.Desktop.Services;

public sealed partial class WindowsTaskbarProgress
{
    /// <summary>The shell's TaskbarList object, created through COM on Windows only.</summary>
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    private class TaskbarListCoClass
    {
    }
}
