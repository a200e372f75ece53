/*
 * Runs when the module loads, before other code in it, and triggers the native Windows App runtime
 * setup.
 */
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

internal class AutoInitialize
{
    [ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
        global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
    }
}
