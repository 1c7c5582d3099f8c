/*
 * xUnit tests for the managed kernel, mostly run against the shared Kernel, Manager and Window
 * brought in from Started, so later tests see what earlier ones left behind. Where a test needs a
 * kernel with no window or no notifier, it builds a fresh ManagedKernel over the same Manager.
 * Tests that change static settings put the old values back in finally blocks. Tests that check
 * logging wrap the call in a TraceRecorder and look for words in its text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BelsaTra.Tormera;
using ManagedInterfaces;
using RSControls;
using SyvoNix;
using TormeraComponents;
using TormeraComponents.AutoRipContext;
using Xunit;
using static Started;

public unsafe class KernelTests
{
    /// <summary>
    /// Records each window handle passed to OnNotifierReady, so a test can check which ready calls
    /// reached this listener and which did not.
    /// </summary>
    private class NotifierListener : ITormeraNotifierListener
    {
        internal readonly List<IntPtr> readyWindows = new List<IntPtr>();

        public void OnNotifierReady(IntPtr hWnd) => readyWindows.Add(hWnd);
    }

    [Fact]
    public void ProfilingLogsWhenTheDialogSetUpStarts()
    {
        using (var log = new TraceRecorder())
        {
            // Sets the time main was entered first, so that StartShowDialogInitProfiling has a
            // start to report the elapsed milliseconds from.
            Kernel.SetMainEnteredTime(DateTime.Now, Environment.TickCount);
            Kernel.StartShowDialogInitProfiling();
            Assert.Contains("ms after main was entered", log.All);
        }
    }

    [Fact]
    public void DpiSettingsUseXpScalingOnlyOnXp()
    {
        // The flag starts out true, so reading false afterwards shows that InitDPISettings cleared
        // it on this machine.
        GUIUtils.useWinXpStyleScaling = true;
        Kernel.InitDPISettings();
        Assert.False(GUIUtils.useWinXpStyleScaling);
    }

    [Fact]
    public void StartRegistersTheFixedComponentsInOrder()
    {
        // Only the type of each entry is compared, and in order: the shared kernel is expected to
        // hold exactly these three components, in this sequence.
        Assert.Equal(new[] { typeof(CaptureCore.CaptureCoreComponent), typeof(EncodingProfiles.EncodingProfilesComponent), typeof(PluginsManager.PluginsManagerComponent) },
            Kernel.tormeraComponentsList.Select(component => component.GetType()));
    }

    [Fact]
    public void TheTvPlayerHasNoPluginManager_AndCallersComponentsComeOnceWithoutNull()
    {
        var kernel = new ManagedKernel(Manager);
        var autoRip = AutoRip.AutoRipTormeraComponent.Instance();
        // TV-player mode is switched on only for the AddComponentDlls call and switched off in
        // finally. The expected list shows three rules: the plugin manager is left out in this
        // mode, the null entry is dropped, and autoRip, passed twice, is added once.
        TormeraInfo.Instance.IsTormeraTVPlayer = true;
        try
        {
            kernel.AddComponentDlls(new ITormeraComponent[] { autoRip, null, autoRip });
        }
        finally
        {
            TormeraInfo.Instance.IsTormeraTVPlayer = false;
        }
        Assert.Equal(new[] { typeof(CaptureCore.CaptureCoreComponent), typeof(EncodingProfiles.EncodingProfilesComponent), typeof(AutoRip.AutoRipTormeraComponent) },
            kernel.tormeraComponentsList.Select(component => component.GetType()));
    }

    [Fact]
    public void LowDiskSpaceIsReportedToTheLog()
    {
        long threshold = CTormeraDiskSpaceChecker.s_lowSpaceThreshold;
        // With the threshold at long.MaxValue, any real amount of free space counts as low, so
        // onFoldersListChange must write the warning. The old threshold comes back in finally.
        CTormeraDiskSpaceChecker.s_lowSpaceThreshold = long.MaxValue;
        try
        {
            using (var log = new TraceRecorder())
            {
                Kernel.onFoldersListChange();
                Assert.Contains("Low disk space", log.All);
            }
        }
        finally
        {
            CTormeraDiskSpaceChecker.s_lowSpaceThreshold = threshold;
        }
    }

    [Fact]
    public void WindowCallsReachTheWindow()
    {
        Kernel.ShowRadioStationsRestrictionsDialog();
        Kernel.ShowFilterSettingsAdvancedDialog();
        // Only the last two entries are checked, because Window is shared and earlier tests may
        // already have shown other dialogs.
        Assert.Equal(new[] { "showStationsRestrictionsDialog", "showFilterSettingsAdvancedDialog" }, Window.shownDialogs.Skip(Window.shownDialogs.Count - 2));
        // The kernel hands on the window's zoom list. The two lists are compared by the Factor of
        // each entry.
        Assert.Equal(Window.getZoomFactorList().Select(zoom => zoom.Factor), Kernel.getZoomFactorList().Select(zoom => zoom.Factor));
    }

    [Fact]
    public void WindowCallsWithoutAWindowDoNothing()
    {
        var kernel = new ManagedKernel(Manager);
        kernel.ShowRadioStationsRestrictionsDialog();
        kernel.ShowFilterSettingsAdvancedDialog();
        Assert.Null(kernel.getZoomFactorList());
        // A manager block of TormeraManagerImpl's size, whose main-window root at +204 is
        // constructed but never assigned. SwitchTab on it is expected to return without a window
        // to reach.
        byte* manager = Alloc(sizeof(TormeraManagerImpl));
        Module1.MainWndRoot_Construct((GcRootMainWnd*)(manager + 204));
        Module1.Manager_SwitchTab((TormeraManagerImpl*)manager, 3);
    }

    [Fact]
    public void SkinsAreTheFoldersUnderSkins()
    {
        // Skins lies next to the test assembly. The folder is deleted in finally, and the list is
        // empty again afterwards, so the test assumes no Skins folder existed before it ran.
        string skins = Path.Combine(Path.GetDirectoryName(typeof(Module1).Assembly.Location), "Skins");
        Directory.CreateDirectory(Path.Combine(skins, "Night"));
        try
        {
            Assert.Equal(new[] { "Night" }, Kernel.getAvailableSkinList().Select(skin => skin.Name));
        }
        finally
        {
            Directory.Delete(skins, true);
        }
        Assert.Empty(Kernel.getAvailableSkinList());
    }

    [Fact]
    public void InterfacesAndCollectorAreOneObjectOverTheManager()
    {
        Assert.Same(Kernel.GetTormeraInterfaces(), Kernel.GetTormeraInterfacesCollector());
        // The single interfaces object carries the shared Manager pointer in
        // m_pTormeraManagerImpl.
        Assert.Equal((IntPtr)Manager, (IntPtr)((TormeraInterfaces)Kernel.GetTormeraInterfaces()).m_pTormeraManagerImpl);
    }

    [Fact]
    public void TheStartedNotifierRunsTellsListenersAndStops()
    {
        var listener = new NotifierListener();
        // The shared kernel's notifier is expected to be running already. The ready call for 43
        // comes after the listener is removed, so only 42 is recorded.
        Assert.True(Kernel.IsTormeraNotifierRunning());
        Kernel.addTormeraNotifierListener(listener);
        Kernel.OnTormeraNotifierReady((IntPtr)42);
        Kernel.removeTormeraNotifierListener(listener);
        Kernel.OnTormeraNotifierReady((IntPtr)43);
        Assert.Equal(new[] { (IntPtr)42 }, listener.readyWindows);
        Kernel.StopTormeraNotifier();
        Assert.False(Kernel.IsTormeraNotifierRunning());
    }

    [Fact]
    public void NotifierCallsWithoutANotifierAreHarmless()
    {
        var kernel = new ManagedKernel(Manager);
        // Reflection clears the private tormeraTrayNotifier field, so every notifier call below
        // meets a null notifier and must neither throw nor notify the listener.
        typeof(ManagedKernel).GetField("tormeraTrayNotifier", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(kernel, null);
        var listener = new NotifierListener();
        kernel.StartTormeraNotifier();
        kernel.addTormeraNotifierListener(listener);
        kernel.OnTormeraNotifierReady((IntPtr)42);
        kernel.removeTormeraNotifierListener(listener);
        kernel.StopTormeraNotifier();
        Assert.False(kernel.IsTormeraNotifierRunning());
        Assert.Empty(listener.readyWindows);
    }

    [Fact]
    public void ShutdownStateIsSetForTheCrashHandler()
    {
        // Crash handlers are installed before the state is read. The state is set back to
        // stRunning for later tests, though not in a finally block.
        SetupCrashHandlerManagedWrapper.InstallCrashHandlers();
        Kernel.setTormeraStateForCrashHandlerOnShutdown();
        Assert.Equal(TormeraState.stShutdowned, SetupCrashHandlerForRelease.state);
        SetupCrashHandlerForRelease.state = TormeraState.stRunning;
    }

    [Fact]
    public void EveryLicenceDialogLeavesTheRegistrationAtNotFull()
    {
        // IsFullVersion is set true before each dialog, so each of the three must set it false on
        // its own rather than relying on an earlier one.
        foreach (Action show in new Action[] { Kernel.showLicenseDialogOnAppStart, Kernel.showLicenseDialogOnAppEnd, Kernel.showAppStartDialog_FromDialogAPI })
        {
            Pelmerel.IsFullVersion = true;
            show();
            Assert.False(Pelmerel.IsFullVersion);
        }
    }

    [Fact]
    public void PingWarningsAndErrorsAreLogged()
    {
        using (var log = new TraceRecorder())
        {
            // Both calls run under one recorder, so the warning and the error must both appear in
            // the same text.
            Kernel.OnPingWarning();
            Kernel.OnPingError();
            Assert.Contains("Warning", log.All);
            Assert.Contains("Error", log.All);
        }
    }

    [Fact]
    public void TestRaisesOneReplaceSuggestion()
    {
        // The count is taken first because the logic is a shared instance that earlier tests may
        // have filled. Test must add exactly one suggestion.
        var logic = (RTBusinessLogic)AutoRip.AutoRipTormeraComponent.Instance().GetBussinessLogic();
        int before = logic.pendingReplaceSuggestions.Count;
        Kernel.Test();
        Assert.Equal(before + 1, logic.pendingReplaceSuggestions.Count);
    }
}
