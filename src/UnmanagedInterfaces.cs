/*
 * Declares types used at the managed-native boundary: an equalizer logic class holding a data
 * model, a registry-change callback, and delegates for disk-space messages, player commands, the
 * update dialog and shutdown.
 */
using TormeraComponents;
using System.Collections.Concurrent;

internal class EqualizerBusinessLogic : IEqualizerBusinessLogic
{
    private EqualizerDataModel dataModel;
}
public interface ITormeraNotifierRegistryMonitorCallback
{
    void OnRegistryValueChanged();
}
/// <summary>
/// The bool return is marshalled as a single byte.
/// </summary>
[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
internal delegate bool InvokeFeatureActivationOnMainThreadDelegate(long data);
internal delegate void OnDiskSpaceNotificationDelegate(string message);
internal delegate void OnPlayerCommandDelegate(uint commandParamSize);
internal delegate void OnShowUpdateDialogDelegate();
internal delegate void OnShutdownDelegate();
