/*
 * Declares the native entry point that ensures the Windows App Runtime is loaded, returning its
 * Int32 status.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;
    using System.Runtime.InteropServices;
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern Int32 WindowsAppRuntime_EnsureIsLoaded();
    }
}
