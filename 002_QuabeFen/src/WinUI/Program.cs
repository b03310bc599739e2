/*
 * Process entry point for the WinUI head. Main checks the process's XAML requirements, initializes
 * the COM wrappers used for WinRT interop, and then starts the XAML application. On the UI thread,
 * the callback installs a DispatcherQueue-based synchronization context and then constructs App.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using WinRT;

namespace QuabeFen.WinUI
{
    /// <summary>
    /// Program class.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// XamlCheckProcessRequirements.
        /// </summary>
        [DllImport(
            "Microsoft.ui.xaml.dll",
            EntryPoint = "XamlCheckProcessRequirements")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern void XamlCheckProcessRequirements();

        // Entry Point.
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2408")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [STAThread]
        private static void Main(string[] args)
        {
            XamlCheckProcessRequirements();

            WinRT.ComWrappersSupport.InitializeComWrappers();
            Microsoft.UI.Xaml.Application.Start((p) =>
            {
                var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                // This must come before new App() so that awaits during startup resume on the UI
                // thread's dispatcher queue.
                SynchronizationContext.SetSynchronizationContext(context);
                new QuabeFen.WinUI.App();
            });
        }
    }
}
