/*
 * Runs the tray notifier as a child process started from the assembly's folder. Start does nothing
 * when the notifier is already running, unless asked to restart it. Stop kills the process and
 * waits for it to end. The ready callback stores the notifier's window and passes it on to the
 * listeners. The process and the window are this object's only state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ManagedInterfaces;

namespace TormeraTray
{
    /// <summary>Starts and stops the notifier, a separate program beside this one.</summary>
    public class TormeraTrayNotifier
    {
        /// <summary>
        /// Fixed when the type loads, to a file beside this assembly, independent of the working
        /// directory.
        /// </summary>
        private static readonly string NotifierProgram = Path.Combine(Path.GetDirectoryName(typeof(TormeraTrayNotifier).Assembly.Location), "TormeraNotifier");

        private readonly List<ITormeraNotifierListener> listeners = new List<ITormeraNotifierListener>();
        private Process notifierProcess;
        private IntPtr notifierWindow;

        /// <summary>Starts the notifier unless it runs; restart ends a running one first.</summary>
        public void StartTormeraTray(bool restart)
        {
            // HasExited also catches a notifier that ended by itself, so it gets started again.
            if (IsRunning())
            {
                if (!restart)
                {
                    return;
                }
                StopTormeraTray();
            }
            // With UseShellExecute false the file is started directly, and Start throws if it
            // cannot be started.
            notifierProcess = Process.Start(new ProcessStartInfo(NotifierProgram) { UseShellExecute = false });
        }

        public bool IsRunning()
        {
            return notifierProcess != null && !notifierProcess.HasExited;
        }

        public void OnTormeraNotifierReady(IntPtr hWnd)
        {
            notifierWindow = hWnd;
            // Iterates a copy, so a listener may add or remove listeners during its callback
            // without breaking the loop.
            foreach (ITormeraNotifierListener listener in listeners.ToArray())
            {
                listener.OnNotifierReady(hWnd);
            }
        }

        public void addListener(ITormeraNotifierListener listener)
        {
            listeners.Add(listener);
        }

        public void removeListener(ITormeraNotifierListener listener)
        {
            listeners.Remove(listener);
        }

        public void StopTormeraTray()
        {
            if (IsRunning())
            {
                notifierProcess.Kill();
                // Waits so the old process has ended before a restart starts a new one.
                notifierProcess.WaitForExit();
            }
            // Cleared even when nothing was running, so IsRunning reports false until the next
            // start.
            notifierProcess = null;
        }
    }
}
