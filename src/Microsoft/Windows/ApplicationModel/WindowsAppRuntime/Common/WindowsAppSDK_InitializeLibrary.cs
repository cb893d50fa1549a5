/*
 * When the module loads, stores the app's base directory and process ID in environment variables,
 * then asks the Windows App Runtime to ensure it is loaded, so the runtime is in place before
 * WinRT types are used.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // The process ID is formatted with the invariant culture so it is plain digits in any
            // locale; both variables are set before the load call that follows.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
