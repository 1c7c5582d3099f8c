using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>The manager that the program's start created; StaticCleanup frees it at exit.</summary>
    internal static unsafe TormeraManagerImpl* s_manager;

    internal static void LogException(Exception ex)
    {
        Trace.TraceError(ex.ToString());
    }

    /// <summary>Destroys the static manager's kernel and main-window roots and frees the manager.</summary>
    internal static unsafe void StaticCleanup()
    {
        TormeraManagerImpl* manager = s_manager;
        if (manager == null)
        {
            return;
        }
        s_manager = null;
        ManagedKernelRoot_Destroy((GcRootManagedKernel*)((byte*)manager + 200));
        MainWndRoot_Destroy((GcRootMainWnd*)((byte*)manager + 204));
        Marshal.FreeHGlobal((IntPtr)manager);
    }

    /// <summary>
    /// Releases the entry's six strings. Bit 0 of the flags also frees the entry's memory; with 0
    /// it stays with the vector that holds it.
    /// </summary>
    internal static unsafe void LicenseInfo_Destroy(SRSLicenseInfo* info, uint flags)
    {
        for (int offset = 0; offset < 24; offset += 4)
        {
            CStringDestroy((ATL.CStringW*)((byte*)info + offset));
        }
        if ((flags & 1u) != 0)
        {
            Marshal.FreeHGlobal((IntPtr)info);
        }
    }

    /// <summary>Fills +8 and +12 with the process's working set and its peak, in KB.</summary>
    internal static unsafe void ProcessInfo_UpdateCounters(ManagedUtilLib.ProcessInfo* info)
    {
        using (Process process = Process.GetCurrentProcess())
        {
            *(int*)((byte*)info + 8) = (int)(process.WorkingSet64 / 1024L);
            *(int*)((byte*)info + 12) = (int)(process.PeakWorkingSet64 / 1024L);
        }
    }
}
