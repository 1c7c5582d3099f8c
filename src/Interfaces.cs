/*
 * Declares shared contracts: enums without members, marker interfaces, and a listener callback
 * that receives the notifier's window handle.
 */
using System;

namespace ManagedInterfaces
{
    public enum TormeraTabViews { }

    public enum EnumTormeraFeatures { }

    public interface ITormeraInterfaces
    {
    }

    public interface InterfacesCollector
    {
    }

    public interface ITormeraNotifierListener
    {
        void OnNotifierReady(IntPtr hWnd);
    }
}

namespace JobLimit
{
    public interface IJobLimitBussinessLogic
    {
    }
}

namespace CriticalOperations
{
    public enum EType { }
}
