/*
 * Binds the WindowsAppRuntime_EnsureIsLoaded export of Microsoft.WindowsAppRuntime.dll through
 * P/Invoke, returning its Int32 result.
 */
using System;
using System.Runtime.InteropServices;
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS {
    static class NativeMethods {
        /// <summary>
        /// ExactSpelling makes the runtime look up only this exact export name, with no A or W
        /// suffixed variants.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true)]
        internal static extern Int32 WindowsAppRuntime_EnsureIsLoaded();
    }
}
