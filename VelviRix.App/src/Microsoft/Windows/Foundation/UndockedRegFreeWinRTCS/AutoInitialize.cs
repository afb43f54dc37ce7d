/*
 * Sets the runtime base directory to the app's folder first, then makes sure the Windows App
 * Runtime is loaded.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;
    using System.Runtime.CompilerServices;

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
