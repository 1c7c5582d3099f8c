/*
 * The constructor wires the kernel to the native manager. It creates the interfaces wrapper over
 * the manager, the tray notifier, the licence validator and the disk-space checker. A manual-reset
 * event lets any thread request a close while Main waits on it. The component list keeps
 * registration order and skips repeats.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BelsaTra.Tormera;
using ManagedInterfaces;
using TormeraComponents;

namespace SyvoNix
{
    public partial class ManagedKernel
    {
        internal readonly TormeraComponentsList tormeraComponentsList = new TormeraComponentsList();
        internal MainWnd tormeraWpfWindow;
        /// <summary>
        /// Manual-reset, so once it is set it stays set and every later wait returns at once.
        /// </summary>
        internal readonly ManualResetEventSlim closeRequested = new ManualResetEventSlim();
        private int m_ticksAtStartup;
        /// <summary>
        /// Kept as a field so the delegate lives as long as the kernel. The checker holds only a
        /// function pointer to it, which does not keep the delegate alive.
        /// </summary>
        private readonly OnDiskSpaceNotificationDelegate m_onDiskSpaceNotification = message => Trace.TraceWarning(message);

        internal unsafe ManagedKernel(TormeraManagerImpl* manager)
        {
            tormeraInterfacesImpl = new TormeraInterfaces(manager);
            tormeraTrayNotifier = new TormeraTray.TormeraTrayNotifier();
            featuresValidatorImpl = new FeaturesValidator();
            m_pTormeraDiskSpaceChecker = CTormeraDiskSpaceChecker.Create(m_onDiskSpaceNotification);
        }

        /// <summary>Asks the application to close.</summary>
        public void invokeCloseApplication()
        {
            closeRequested.Set();
        }

        public void OnLicenseChanged()
        {
            updatePelmerelRegistrationStatus();
        }
    }

    internal class TormeraInterfaces : ITormeraInterfaces, InterfacesCollector
    {
        internal readonly unsafe TormeraManagerImpl* m_pTormeraManagerImpl;

        internal unsafe TormeraInterfaces(TormeraManagerImpl* manager)
        {
            m_pTormeraManagerImpl = manager;
        }
    }

    /// <summary>The kernel's components in registration order.</summary>
    internal class TormeraComponentsList : List<ITormeraComponent>
    {
        /// <summary>Skips null and a component that is already in the list.</summary>
        public void AddComponent(ITormeraComponent component)
        {
            // Contains uses Equals, so objects that compare equal count as one; adding A, null and
            // A again leaves just [A].
            if (component != null && !Contains(component))
            {
                Add(component);
            }
        }
    }
}
