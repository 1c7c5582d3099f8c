/*
 * Starts the program once for all tests through static field initializers, exposes its kernel,
 * manager pointer and window, and hands out zeroed unmanaged buffers. TraceRecorder captures trace
 * messages while registered, and disabling parallel tests keeps them from sharing this state
 * concurrently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SyvoNix;
using TormeraComponents;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The program's own set-up, made once for all tests.</summary>
internal static unsafe class Started
{
    /// <summary>
    /// Static initializers run in textual order, so Program.Start has run before Manager reads
    /// Module1.s_manager.
    /// </summary>
    internal static readonly ManagedKernel Kernel = Program.Start();
    internal static readonly TormeraManagerImpl* Manager = Module1.s_manager;

    static Started()
    {
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => Kernel.StopTormeraNotifier();
    }

    internal static MainWnd Window => Kernel.tormeraWpfWindow;

    internal static byte* Alloc(int size)
    {
        // AllocHGlobal does not zero memory, so the loop clears each byte; nothing here frees it.
        byte* memory = (byte*)Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++)
        {
            memory[i] = 0;
        }
        return memory;
    }
}

/// <summary>Records what the program writes to its log while it is open.</summary>
internal sealed class TraceRecorder : TraceListener
{
    internal readonly List<string> Lines = new List<string>();

    internal TraceRecorder()
    {
        // Recording begins at construction and ends when Dispose removes the listener.
        Trace.Listeners.Add(this);
    }

    /// <summary>
    /// Write and WriteLine each add a separate entry, so a Write fragment appears as its own line
    /// here.
    /// </summary>
    internal string All => string.Join("\n", Lines);

    public override void Write(string message) => Lines.Add(message);

    public override void WriteLine(string message) => Lines.Add(message);

    protected override void Dispose(bool disposing) => Trace.Listeners.Remove(this);
}
