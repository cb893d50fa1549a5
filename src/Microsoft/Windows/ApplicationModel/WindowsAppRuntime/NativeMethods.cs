/*
 * The Windows App Runtime entry point that the module initializer calls.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime
{
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
