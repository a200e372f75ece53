/*
 * Sets the app's base folder and process id as environment variables, then has native code load
 * the Windows App runtime.
 */
using System;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        // Set the environment expected by the init logic
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
        // Invariant culture keeps the id free of locale formatting.
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));

        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
