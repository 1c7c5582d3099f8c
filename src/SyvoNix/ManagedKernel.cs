using AudialsComponents;
using AudialsComponents.AutoRipContext;
using AudialsComponents.Classes;
using SyvoNix.Loaders;
using SyvoNix.Service;
using Driver;
using ManagedInterfaces;
using BelsaTra.Audials;
using BelsaTra.Audials.FeaturesValidator;
using BelsaTra.InfoCenter.Windows;
using BelsaTra.Utils;
using BelsaTra.VirtualDevice;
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
        /// <summary>
        /// Set once the application exit has been requested because certificate validation failed.
        /// </summary>
        private bool m_audialsExitInvokedForFailedCertificate;
        /// <summary>
        /// Static, so it covers every kernel instance in the process, and the failure statistic is
        /// sent at most once.
        /// </summary>
        private static bool certificateValidationFailedStatistiscSend = false;

        #region Managed stuff
        AudialsInterfaces audialsInterfacesImpl = null;
        AudialsTray.AudialsTrayNotifier audialsTrayNotifier = null;
        FeaturesValidator featuresValidatorImpl;

        private ProfilingHelper m_profilingHelper;

        PluginsManager.PluginsManagerComponent pluginsManagerComponent;
        EncodingProfiles.EncodingProfilesComponent encodingProfilesComponent;
        #endregion

        #region unmanaged members

        unsafe CAudialsDiskSpaceChecker* m_pAudialsDiskSpaceChecker;
        unsafe CKernelConfigListener* m_pKernelConfigListener;
        unsafe CAudialsWpfWrapper* m_pWpfWrapper;
        unsafe HWND__* audialsWpfWindowHwnd;
        unsafe CAudialsCmdLineParser* m_pCommandLine;
        unsafe CAudialsHelp* m_pAudialsHelp;
        unsafe CAutotagger* m_pAutotagger;
        unsafe CCOMediator* m_pCOMediator;
        unsafe CDriverOnDemandManager* m_pDriverOnDemandManager;
        unsafe CFingerprintManager* m_pFingerprintManager;
        unsafe CJobSectionManager* m_pJobSectionManager;
        unsafe CLanguageSupport* m_pLanguageSupport;
        unsafe CSystemWideFlag* m_pAppRunning;
        unsafe boost.shared_ptr* m_pGlobalDownloaderSP;

        /// <summary>
        /// Holds the path of a temp folder that proved unusable.
        /// </summary>
        unsafe ATL.CString* invalidTempFolder;

        bool showSplashScreen = true;
        bool checkForCompatibilityMode = false;
        #endregion

        /// <summary>
        /// Call this before any profiling method: m_profilingHelper stays null until it runs, and
        /// StartShowDialogInitProfiling would then throw.
        /// </summary>
        public void SetMainEnteredTime(DateTime mainEnteredDateTime, int mainEnteredTicks)
        {
            m_profilingHelper = new ProfilingHelper(mainEnteredDateTime);
            m_ticksAtStartup = mainEnteredTicks;
        }

        public void InitDPISettings()
        {
            // On Windows XP the scaling switches to the XP style; on every other system the flag
            // is reset to false.
            GUIUtils.useWinXpStyleScaling = GUIUtils.IsWinXp();
        }


        /// <summary>
        /// Registration order is load order. CaptureCore always comes first and EncodingProfiles
        /// second, then the plug-in manager, then the caller's components in their enumeration
        /// order.
        /// </summary>
        public void AddComponentDlls(ICollection<IAudialsComponent> componentDlls)
        {
            // fixed list of components, in specific order
            audialsComponentsList.AddComponent(new CaptureCore.CaptureCoreComponent());
            audialsComponentsList.AddComponent(new EncodingProfiles.EncodingProfilesComponent());
            // The TV player build never gets a plug-in manager, so pluginsManagerComponent stays
            // null there and any use of it must check for null.
            if (!AudialsInfo.Instance.IsAudialsTVPlayer)
            {
                pluginsManagerComponent = new PluginsManager.PluginsManagerComponent();
                audialsComponentsList.AddComponent(pluginsManagerComponent);
            }

            //managed components
            foreach (var component in componentDlls)
            {
                // Duplicates or null entries in componentDlls are passed on unchanged;
                // AddComponent decides what happens to them.
                audialsComponentsList.AddComponent(component);
            }
        }

        #region Unmanaged callbacks from SyvoNixUtils

        /// <summary>
        /// Dereferences the disk space checker with no null check, so it must only be called after
        /// that checker has been created.
        /// </summary>
        unsafe public void onFoldersListChange()
        {
            m_pAudialsDiskSpaceChecker->OnFolderListChange();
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
            // moduleId is handed to the manager, which applies the language to every loaded DLL,
            // not just one.
            audialsInterfacesImpl.m_pAudialsManagerImpl->SetLanguageInAllDlls(moduleId);
        }

        private unsafe CSkinParsersManager* GetSPManager()
        {
            // Returns the address of a field inside the manager object, so the pointer is only
            // valid while that manager is alive.
            CSkinParsersManager* pSPManager =  &(GetAudialsManager()->m_SPManager);
            return pSPManager;
        }

        private unsafe AudialsManagerImpl* GetAudialsManager()
        {
            AudialsManagerImpl* pAudialsManager = audialsInterfacesImpl.m_pAudialsManagerImpl;
            return pAudialsManager;
        }

        /// <summary>
        /// Does nothing while the WPF window does not exist, for example before start-up completes
        /// or after shutdown.
        /// </summary>
        public override void ShowRadioStationsRestrictionsDialog()
        {
            if (audialsWpfWindow == null) return;
            audialsWpfWindow.showStationsRestrictionsDialog();
        }

 

        public override List<SkinFrameStrings> getAvailableSkinList()
        {
            var skinList = AudialsView.Instance.getAvailableSkinList();
            return skinList;
        }

        public override List<ZoomFactorStrings> getZoomFactorList()
        {
            // Callers must handle null, which comes back whenever there is no WPF window.
            if (audialsWpfWindow == null) return null;
            var factorList = audialsWpfWindow.getZoomFactorList();
            return factorList;
        }

        public override IAudialsInterfaces GetAudialsInterfaces()
        {
            return audialsInterfacesImpl;
        }

        /// <summary>
        /// Both accessors return the same object, which implements both interfaces.
        /// </summary>
        public override InterfacesCollector GetAudialsInterfacesCollector()
        {
            return audialsInterfacesImpl;
        }

        public override void ShowFilterSettingsAdvancedDialog()
        {
            if (null != audialsWpfWindow)
                audialsWpfWindow.showFilterSettingsAdvancedDialog();
        }

        #region IAudialsNotifierInterface
        /// <summary>
        /// Reports false, not an error, when no tray notifier was created.
        /// </summary>
        public override bool IsAudialsNotifierRunning()
        {
            if (audialsTrayNotifier == null) return false;
            return audialsTrayNotifier.IsRunning();
        }
        public override void StartAudialsNotifier()
        {
            // Every notifier call becomes a no-op when the tray notifier is null.
            if (audialsTrayNotifier != null)
                audialsTrayNotifier.StartAudialsTray(false);
        }
        public override void OnAudialsNotifierReady(IntPtr hWnd)
        {
            if (audialsTrayNotifier != null)
                audialsTrayNotifier.OnAudialsNotifierReady(hWnd);
        }
        public override void StopAudialsNotifier()
        {
            if (audialsTrayNotifier != null)
                audialsTrayNotifier.StopAudialsTray();
        }
        public override void addAudialsNotifierListener(IAudialsNotifierListener listener)
        {
            if (audialsTrayNotifier != null)
                audialsTrayNotifier.addListener(listener);
        }
        public override void removeAudialsNotifierListener(IAudialsNotifierListener listener)
        {
            if (audialsTrayNotifier != null)
                audialsTrayNotifier.removeListener(listener);
        }

        #endregion
       

        #region Crash handling callbacks
        /// <summary>
        /// Marks the state as shut down, so a crash during teardown can be told apart from a crash
        /// while running.
        /// </summary>
        public override void setAudialsStateForCrashHandlerOnShutdown() 
        {
            BelsaTra.Audials.SetupCrashHandlerManagedWrapper.SetAudialsStateForCrashHandler(AudialsState.stShutdowned);
        }
        #endregion



        #region IRSManagedLicenseManagerListener
        public override void registerLicenseManagerListener()
        {
            // Registers this kernel through its IRSManagedLicenseManagerListener implementation.
            // featuresValidatorImpl must exist by then.
            featuresValidatorImpl.registerLicenseChangeListener(this);
        }
        public override void showLicenseDialogOnAppStart()
        {
            // true selects the start-up variant of the dialog and false the exit variant.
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

        /// <summary>
        /// Shows the same start-up licence dialog as showLicenseDialogOnAppStart.
        /// </summary>
        public override void showAppStartDialog_FromDialogAPI()
        {
            featuresValidatorImpl.ShowLicenseDialogOnAppStartOrExit(true);
        }

        public override void DumpHeapAllocs(string header)
        {
        }

        #region test

        public override void Test()
        {
            RTBusinessLogic logic = null;
            logic = AutoRip.AutoRipAudialsComponent.Instance().GetBussinessLogic() as RTBusinessLogic;
            logic.TestReplaceSuggestion();
       }
        #endregion

        private void updatePelmerelRegistrationStatus()
        {
            // Any non-zero result counts as the full version.
            Pelmerel.IsFullVersion = ainet_RegistrationManagerIsFullVersion() != 0;
        }
    }




    #region SetupCrashHandler
    public class SetupCrashHandlerManagedWrapper
    {
        public static void InstallCrashHandlers()
        {
            SetupCrashHandlerForRelease.InstallCrashHandlers();
        }
    }
    #endregion
}



namespace SyvoNix
{
    class RSTagLibUtils {
       }
}
