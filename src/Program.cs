/*
 * Runs the program as a console process. Main sets up tracing and crash logging, then Start builds
 * the native manager, the kernel and the main window and runs the start-up calls. Main then blocks
 * until a close is requested; after that it shows the exit licence dialog, stops the notifier and
 * marks the crash state as shut down. Ctrl+C becomes that close request instead of ending the
 * process, so the shutdown steps still run.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SyvoNix;
using TormeraComponents;

internal static class Program
{
    private static int Main()
    {
        Trace.Listeners.Add(new ConsoleTraceListener());
        // Each trace line is written at once, so output is not lost if the process dies.
        Trace.AutoFlush = true;
        // Installed before Start so that a crash during start-up is logged too.
        SetupCrashHandlerManagedWrapper.InstallCrashHandlers();
        ManagedKernel kernel = Start();
        Console.CancelKeyPress += (sender, e) =>
        {
            // Cancelling keeps the process alive. The handler only signals, and Main's thread does
            // the shutdown work.
            e.Cancel = true;
            kernel.invokeCloseApplication();
        };
        Trace.WriteLine("Tormera is up; Ctrl+C closes it.");
        // Blocks until invokeCloseApplication sets the event.
        kernel.closeRequested.Wait();
        kernel.showLicenseDialogOnAppEnd();
        kernel.StopTormeraNotifier();
        kernel.setTormeraStateForCrashHandlerOnShutdown();
        Trace.WriteLine("Tormera has shut down.");
        return 0;
    }

    /// <summary>
    /// Creates the native manager, the kernel and the main window, joins them, and runs the
    /// kernel's start-up calls. The manager becomes the module's static one, freed at exit.
    /// </summary>
    internal static unsafe ManagedKernel Start()
    {
        TormeraManagerImpl* manager = (TormeraManagerImpl*)Marshal.AllocHGlobal(sizeof(TormeraManagerImpl));
        *manager = default;
        GcRootManagedKernel* kernelRoot = Module1.ManagedKernelRoot_Construct((GcRootManagedKernel*)((byte*)manager + 200));
        GcRootMainWnd* mainWndRoot = Module1.MainWndRoot_Construct((GcRootMainWnd*)((byte*)manager + 204));
        // Stored before RegisterStaticCleanup so that the cleanup finds the manager to free.
        Module1.s_manager = manager;
        Module1.RegisterStaticCleanup();

        ManagedKernel kernel = new ManagedKernel(manager);
        Module1.ManagedKernelRoot_Assign(kernelRoot, kernel);
        MainWnd mainWnd = new MainWnd();
        kernel.tormeraWpfWindow = mainWnd;
        Module1.MainWndRoot_Assign(mainWndRoot, mainWnd);
        *(IntPtr*)((byte*)manager + 208) = mainWnd.Handle;

        kernel.SetMainEnteredTime(DateTime.Now, Environment.TickCount);
        kernel.InitDPISettings();
        kernel.AddComponentDlls(new ITormeraComponent[0]);
        kernel.StartShowDialogInitProfiling();
        kernel.registerLicenseManagerListener();
        kernel.showLicenseDialogOnAppStart();
        kernel.StartTormeraNotifier();
        return kernel;
    }
}
