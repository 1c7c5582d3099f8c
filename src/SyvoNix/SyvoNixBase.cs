/*
 * Lists, as abstract members, the calls the native side makes on the kernel. They cover dialogs,
 * the skin and zoom lists, access to the interfaces object, the tray notifier's life cycle and its
 * listeners, and the licence dialogs at start and at exit. They also cover crash-state marking,
 * ping reports and diagnostics. A subclass must implement every one; the base has no state or
 * logic of its own.
 */
using System;
using System.Collections.Generic;
using ManagedInterfaces;
using TormeraComponents.Classes;

namespace SyvoNix
{
    /// <summary>The kernel's calls that the native side makes.</summary>
    public abstract class SyvoNixBase
    {
        public abstract void ShowRadioStationsRestrictionsDialog();
        public abstract List<SkinFrameStrings> getAvailableSkinList();
        public abstract List<ZoomFactorStrings> getZoomFactorList();
        public abstract ITormeraInterfaces GetTormeraInterfaces();
        public abstract InterfacesCollector GetTormeraInterfacesCollector();
        public abstract void ShowFilterSettingsAdvancedDialog();
        public abstract bool IsTormeraNotifierRunning();
        public abstract void StartTormeraNotifier();
        public abstract void OnTormeraNotifierReady(IntPtr hWnd);
        public abstract void StopTormeraNotifier();
        public abstract void addTormeraNotifierListener(ITormeraNotifierListener listener);
        public abstract void removeTormeraNotifierListener(ITormeraNotifierListener listener);
        public abstract void setTormeraStateForCrashHandlerOnShutdown();
        public abstract void registerLicenseManagerListener();
        public abstract void showLicenseDialogOnAppStart();
        public abstract void showLicenseDialogOnAppEnd();
        public abstract void OnPingWarning();
        public abstract void OnPingError();
        public abstract void showAppStartDialog_FromDialogAPI();
        public abstract void DumpHeapAllocs(string header);
        public abstract void Test();
    }
}
