// Stand-in for the Win32 handles, registry calls and C runtime exit list that Module1 calls. An
// HKEY is the GCHandle of a Microsoft.Win32.RegistryKey, which Mono keeps in files.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>
/// Imitates Win32 handle types, two registry calls and the C runtime exit list, where each HKEY
/// holds a GCHandle to a RegistryKey.
/// </summary>
internal struct HWND__ { }

internal struct HKEY__ { }

internal struct HICON__ { }

internal struct HINSTANCE__ { }

internal partial class Module1
{
    private const uint RegSz = 1u;
    private static readonly Stack<IntPtr> s_exitFunctions = new Stack<IntPtr>();
    private static bool s_exitListHooked;

    internal static unsafe int RegSetValueExW(HKEY__* key, char* valueName, uint reserved, uint type, byte* data, uint size)
    {
        RegistryKey registryKey = (RegistryKey)GCHandle.FromIntPtr((IntPtr)key).Target;
        string name = valueName == null ? null : new string(valueName);
        if (type == RegSz)
        {
            registryKey.SetValue(name, new string((char*)data, 0, (int)size / 2).TrimEnd('\0'), RegistryValueKind.String);
        }
        else
        {
            byte[] bytes = new byte[size];
            Marshal.Copy((IntPtr)data, bytes, 0, bytes.Length);
            registryKey.SetValue(name, bytes, RegistryValueKind.Binary);
        }
        // Always answers 0, unlike RegSetValueExW, which answers an error code when a write fails;
        // here a failed SetValue throws instead.
        return 0;
    }

    internal static unsafe int RegCloseKey(HKEY__* key)
    {
        GCHandle handle = GCHandle.FromIntPtr((IntPtr)key);
        ((RegistryKey)handle.Target).Close();
        handle.Free();
        return 0;
    }

    /// <summary>Registers a function to run at process exit; the last registered runs first.</summary>
    internal static unsafe int _atexit_m(delegate*<void> function)
    {
        lock (s_exitFunctions)
        {
            if (!s_exitListHooked)
            {
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => RunExitFunctions();
                s_exitListHooked = true;
            }
            s_exitFunctions.Push((IntPtr)function);
        }
        return 0;
    }

    internal static unsafe void RunExitFunctions()
    {
        while (true)
        {
            IntPtr function;
            lock (s_exitFunctions)
            {
                if (s_exitFunctions.Count == 0)
                {
                    return;
                }
                function = s_exitFunctions.Pop();
            }
            ((delegate*<void>)function)();
        }
    }
}
