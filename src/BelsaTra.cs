/*
 * Holds the program's small shared services: a per-user on/off settings store in the registry, a
 * full-version flag, a crash logger that reports whether the program was running or shut down, a
 * licence validator that shows the licence dialog and then tells its listeners, and trace helpers
 * for ping problems and start-up timing. The crash logger reads the state field only when an
 * exception fires, so the log shows whatever value was last assigned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using TormeraComponents;

namespace BelsaTra.BaseServicesNet
{
    /// <summary>The user's settings, kept in the registry under HKCU\Software\Tormera.</summary>
    public class Config
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so each Windows user has separate settings.
        /// </summary>
        private const string KeyPath = @"Software\Tormera";

        /// <summary>
        /// Config holds no state, so each call below opens the key afresh.
        /// </summary>
        public static Config Instance { get; } = new Config();

        public void Set(string key, bool value)
        {
            // CreateSubKey opens the key or creates it when absent, so the first write on a new
            // profile still works; the key is closed after each write.
            using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                // Stored as a DWORD 1 or 0, which Is converts back with Convert.ToInt32.
                settings.SetValue(key, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>False for a key that was never set.</summary>
        public bool Is(string key)
        {
            using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                // OpenSubKey gives null when the key was never created, and an absent value falls
                // back to 0, so both read as false; a stored 1 gives true.
                return settings != null && Convert.ToInt32(settings.GetValue(key, 0)) != 0;
            }
        }
    }
}

namespace BelsaTra.Tormera
{
    public static class Pelmerel
    {
        /// <summary>
        /// Nothing here assigns it, so it stays false until other code sets it.
        /// </summary>
        public static bool IsFullVersion;
    }

    public enum TormeraState
    {
        stRunning,
        stShutdowned,
    }

    public static class SetupCrashHandlerForRelease
    {
        /// <summary>
        /// The handler reads this when an exception fires, so setting it to stShutdowned before
        /// shutdown work changes what later crash lines report.
        /// </summary>
        internal static TormeraState state = TormeraState.stRunning;

        /// <summary>An unhandled exception goes to the log with the state the program was in.</summary>
        public static void InstallCrashHandlers()
        {
            // Each call adds another handler, so two calls log every crash twice. The handler only
            // logs; the runtime still ends the process after an unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                Trace.TraceError($"Unhandled exception in state {state}: {e.ExceptionObject}");
        }
    }

    public class FeaturesValidator
    {
        /// <summary>
        /// Kept in registration order; a listener added twice is told twice.
        /// </summary>
        private readonly List<IRSManagedLicenseManagerListener> licenseChangeListeners = new List<IRSManagedLicenseManagerListener>();

        public void registerLicenseChangeListener(IRSManagedLicenseManagerListener listener)
        {
            licenseChangeListeners.Add(listener);
        }

        /// <summary>Shows the start or the exit variant of the licence dialog, then tells each listener.</summary>
        public void ShowLicenseDialogOnAppStartOrExit(bool onAppStart)
        {
            LicenseDialog.Show(onAppStart);
            // Listeners run only after LicenseDialog.Show returns, in registration order; an
            // exception from one stops the rest.
            foreach (IRSManagedLicenseManagerListener listener in licenseChangeListeners)
            {
                listener.OnLicenseChanged();
            }
        }
    }
}

namespace BelsaTra.Utils
{
    public static class GeneralUtils
    {
        public static void OnPingWarning()
        {
            Trace.TraceWarning("The server's ping is slow.");
        }

        public static void OnPingError()
        {
            Trace.TraceError("The server does not answer the ping.");
        }
    }

    public class ProfilingHelper
    {
        /// <summary>
        /// Supplied by the caller; every measurement is taken from this moment.
        /// </summary>
        private readonly DateTime m_mainEnteredTime;

        public ProfilingHelper(DateTime mainEnteredTime)
        {
            m_mainEnteredTime = mainEnteredTime;
        }

        public void StartShowDialogProfiling()
        {
            // Wall-clock difference rounded to whole milliseconds, so a call 1234.6 ms after entry
            // writes 1235.
            Trace.WriteLine($"Dialog set-up started {(DateTime.Now - m_mainEnteredTime).TotalMilliseconds:F0} ms after main was entered.");
        }
    }
}
