/*
 * Connects managed components to native objects held as raw pointers. The public overrides mostly
 * forward to one held object: the WPF window, the tray notifier, the features validator or the
 * native manager reached through tormeraInterfacesImpl. Window and tray calls check for null and
 * do nothing when it is absent, but validator and native-pointer calls do not, so those objects
 * must be set first. SetMainEnteredTime must run before StartShowDialogInitProfiling, because it
 * creates the profiling helper. SetupCrashHandlerManagedWrapper passes crash-handler setup and the
 * shutdown state on to static release-build code.
 */
using TormeraComponents;
using TormeraComponents.AutoRipContext;
using TormeraComponents.Classes;
using ManagedInterfaces;
using BelsaTra.Tormera;
using BelsaTra.Utils;
using RSControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Interop;

namespace SyvoNix
{
    public partial class ManagedKernel : SyvoNixBase, IRSManagedLicenseManagerListener
    {
        private bool m_tormeraExitInvokedForFailedCertificate;
        private static bool certificateValidationFailedStatisticSent = false;

        #region Managed stuff
        /// <summary>
        /// The same instance is returned as both ITormeraInterfaces and InterfacesCollector. Its
        /// m_pTormeraManagerImpl is the native manager pointer used for language and skin-parser
        /// access, so it must be assigned before those methods run.
        /// </summary>
        TormeraInterfaces tormeraInterfacesImpl = null;
        /// <summary>
        /// Every notifier method checks this for null, so without a tray notifier they do nothing
        /// and IsTormeraNotifierRunning reports false.
        /// </summary>
        TormeraTray.TormeraTrayNotifier tormeraTrayNotifier = null;
        /// <summary>
        /// The license methods call this without a null check, so it must be set before any of
        /// them.
        /// </summary>
        FeaturesValidator featuresValidatorImpl;

        /// <summary>
        /// This is created only by SetMainEnteredTime, which must therefore run before
        /// StartShowDialogInitProfiling.
        /// </summary>
        private ProfilingHelper m_profilingHelper;

        /// <summary>
        /// This stays null in the TV player build, because AddComponentDlls does not create the
        /// plugins manager there.
        /// </summary>
        PluginsManager.PluginsManagerComponent pluginsManagerComponent;
        EncodingProfiles.EncodingProfilesComponent encodingProfilesComponent;
        #endregion

        #region unmanaged members

        /// <summary>
        /// These native pointers are dereferenced directly, with no null checks, so each must be
        /// valid before the callback that uses it runs.
        /// </summary>
        unsafe CTormeraDiskSpaceChecker* m_pTormeraDiskSpaceChecker;
        unsafe CKernelConfigListener* m_pKernelConfigListener;
        unsafe CTormeraWpfWrapper* m_pWpfWrapper;
        unsafe HWND__* tormeraWpfWindowHwnd;
        unsafe CTormeraCmdLineParser* m_pCommandLine;
        unsafe CTormeraHelp* m_pTormeraHelp;
        unsafe CAutotagger* m_pAutotagger;
        unsafe CCOMediator* m_pCOMediator;
        unsafe CDriverOnDemandManager* m_pDriverOnDemandManager;
        unsafe CFingerprintManager* m_pFingerprintManager;
        unsafe CJobSectionManager* m_pJobSectionManager;
        unsafe CLanguageSupport* m_pLanguageSupport;
        unsafe CSystemWideFlag* m_pAppRunning;
        unsafe boost.shared_ptr* m_pGlobalDownloaderSP;

        unsafe ATL.CString* invalidTempFolder;

        bool showSplashScreen = true;
        bool checkForCompatibilityMode = false;
        #endregion

        /// <summary>
        /// This replaces any earlier profiling helper and stores the startup tick count next to the
        /// wall-clock entry time.
        /// </summary>
        public void SetMainEnteredTime(DateTime mainEnteredDateTime, int mainEnteredTicks)
        {
            m_profilingHelper = new ProfilingHelper(mainEnteredDateTime);
            m_ticksAtStartup = mainEnteredTicks;
        }

        public void InitDPISettings()
        {
            // XP-style scaling is used only when running on Windows XP.
            GUIUtils.useWinXpStyleScaling = GUIUtils.IsWinXp();
        }


        /// <summary>
        /// Built-in components come first, then the caller's DLLs in enumeration order. With two
        /// DLLs a normal build registers five components, and the TV player registers four.
        /// </summary>
        public void AddComponentDlls(ICollection<ITormeraComponent> componentDlls)
        {
            // fixed list of components, in specific order
            tormeraComponentsList.AddComponent(new CaptureCore.CaptureCoreComponent());
            tormeraComponentsList.AddComponent(new EncodingProfiles.EncodingProfilesComponent());
            if (!TormeraInfo.Instance.IsTormeraTVPlayer)
            {
                pluginsManagerComponent = new PluginsManager.PluginsManagerComponent();
                tormeraComponentsList.AddComponent(pluginsManagerComponent);
            }

            //managed components
            foreach (var component in componentDlls)
            {
                tormeraComponentsList.AddComponent(component);
            }
        }

        #region Unmanaged callbacks from SyvoNixUtils

        unsafe public void onFoldersListChange()
        {
            // This passes a native folder-list change on to the disk space checker so it can
            // update what it tracks.
            m_pTormeraDiskSpaceChecker->OnFolderListChange();
        }
        #endregion

        #region event profiling methods
        public void StartShowDialogInitProfiling()
        {
            m_profilingHelper.StartShowDialogProfiling();
        }
        #endregion

        private unsafe void SetLanguageInDll(int moduleId)
        {
            // This goes through the native manager, which applies the language to all loaded DLLs
            // for the given module.
            tormeraInterfacesImpl.m_pTormeraManagerImpl->SetLanguageInAllDlls(moduleId);
        }

        private unsafe CSkinParsersManager* GetSPManager()
        {
            // This returns the address of the skin-parser manager stored inside the native
            // manager, so the pointer is valid only while that manager exists.
            return &(GetTormeraManager()->m_SPManager);
        }

        private unsafe TormeraManagerImpl* GetTormeraManager()
        {
            return tormeraInterfacesImpl.m_pTormeraManagerImpl;
        }

        public override void ShowRadioStationsRestrictionsDialog()
        {
            // Without the WPF window the request is silently dropped.
            if (tormeraWpfWindow == null) return;
            tormeraWpfWindow.showStationsRestrictionsDialog();
        }

 

        public override List<SkinFrameStrings> getAvailableSkinList()
        {
            return TormeraView.Instance.getAvailableSkinList();
        }

        public override List<ZoomFactorStrings> getZoomFactorList()
        {
            // This returns null, not an empty list, when the window is absent, so callers must
            // handle null.
            if (tormeraWpfWindow == null) return null;
            return tormeraWpfWindow.getZoomFactorList();
        }

        public override ITormeraInterfaces GetTormeraInterfaces()
        {
            return tormeraInterfacesImpl;
        }

        public override InterfacesCollector GetTormeraInterfacesCollector()
        {
            return tormeraInterfacesImpl;
        }

        public override void ShowFilterSettingsAdvancedDialog()
        {
            if (null != tormeraWpfWindow)
                tormeraWpfWindow.showFilterSettingsAdvancedDialog();
        }

        #region ITormeraNotifierInterface
        public override bool IsTormeraNotifierRunning()
        {
            if (tormeraTrayNotifier == null) return false;
            return tormeraTrayNotifier.IsRunning();
        }
        public override void StartTormeraNotifier()
        {
            if (tormeraTrayNotifier != null)
                tormeraTrayNotifier.StartTormeraTray(false);
        }
        /// <summary>
        /// This passes on the notifier's window handle so the tray side can talk to it.
        /// </summary>
        public override void OnTormeraNotifierReady(IntPtr hWnd)
        {
            if (tormeraTrayNotifier != null)
                tormeraTrayNotifier.OnTormeraNotifierReady(hWnd);
        }
        public override void StopTormeraNotifier()
        {
            if (tormeraTrayNotifier != null)
                tormeraTrayNotifier.StopTormeraTray();
        }
        public override void addTormeraNotifierListener(ITormeraNotifierListener listener)
        {
            if (tormeraTrayNotifier != null)
                tormeraTrayNotifier.addListener(listener);
        }
        public override void removeTormeraNotifierListener(ITormeraNotifierListener listener)
        {
            if (tormeraTrayNotifier != null)
                tormeraTrayNotifier.removeListener(listener);
        }

        #endregion
       

        #region Crash handling callbacks
        /// <summary>
        /// This tells the release crash handler that the app is shutting down, so later faults are
        /// reported with the shutdown state.
        /// </summary>
        public override void setTormeraStateForCrashHandlerOnShutdown() 
        {
            SetupCrashHandlerManagedWrapper.SetTormeraStateForCrashHandler(TormeraState.stShutdowned);
        }
        #endregion



        #region IRSManagedLicenseManagerListener
        public override void registerLicenseManagerListener()
        {
            featuresValidatorImpl.registerLicenseChangeListener(this);
        }
        public override void showLicenseDialogOnAppStart()
        {
            // true selects the start-of-app dialog, and false, used below, selects the exit
            // dialog.
            featuresValidatorImpl.ShowLicenseDialogOnAppStartOrExit(true);
        }
        public override void showLicenseDialogOnAppEnd()
        {                 
            featuresValidatorImpl.ShowLicenseDialogOnAppStartOrExit(false);
        }
        #endregion





        public override void OnPingWarning()
        {
            GeneralUtils.OnPingWarning();
        }

        public override void OnPingError() 
        {
            GeneralUtils.OnPingError();
        }

        public override void showAppStartDialog_FromDialogAPI()
        {
            // This behaves the same as showLicenseDialogOnAppStart, but is reached through the
            // dialog API.
            featuresValidatorImpl.ShowLicenseDialogOnAppStartOrExit(true);
        }

        public override void DumpHeapAllocs(string header)
        {
        }

        #region test

        public override void Test()
        {
            // This gets the AutoRip business logic as RTBusinessLogic and runs its
            // replace-suggestion test.
            RTBusinessLogic logic = AutoRip.AutoRipTormeraComponent.Instance().GetBussinessLogic() as RTBusinessLogic;
            logic.TestReplaceSuggestion();
       }
        #endregion

        private void updatePelmerelRegistrationStatus()
        {
            // Any nonzero native result counts as the full version.
            Pelmerel.IsFullVersion = ainet_RegistrationManagerIsFullVersion() != 0;
        }
    }




    #region SetupCrashHandler
    /// <summary>
    /// These are static pass-throughs, so the crash handler state is shared by the whole process.
    /// </summary>
    public class SetupCrashHandlerManagedWrapper
    {
        public static void InstallCrashHandlers()
        {
            SetupCrashHandlerForRelease.InstallCrashHandlers();
        }

        public static void SetTormeraStateForCrashHandler(TormeraState state)
        {
            // This writes a static field, so the most recent call wins, wherever it was made from.
            SetupCrashHandlerForRelease.state = state;
        }
    }
    #endregion
}



namespace SyvoNix
{
    class RSTagLibUtils {
       }
}
