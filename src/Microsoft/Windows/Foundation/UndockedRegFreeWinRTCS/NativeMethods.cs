using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    /// <summary>Loads the Windows App SDK runtime that sits beside the app; returns an HRESULT.</summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
