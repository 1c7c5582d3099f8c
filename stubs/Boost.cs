// Stand-in for boost's shared pointers in their 32-bit layout: the stored pointer at +0 and the
// count block at +4; a count block holds the use count (+4), the weak count (+8) and the owned
// block (+12).
using System;
using System.Runtime.InteropServices;

namespace boost
{
    namespace detail
    {
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        internal struct shared_count { }

        [StructLayout(LayoutKind.Sequential, Size = 16)]
        internal struct sp_counted_base { }
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SharedPtrPrimary { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SharedPtrSecondary { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SharedPtrListed { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct shared_ptr { }
}

internal partial class Module1
{
    /// <summary>
    /// Drops one use; the last use frees the owned block and drops the weak count, and the last
    /// weak count frees the count block.
    /// </summary>
    internal static unsafe void ReleaseCountedBase(boost.detail.sp_counted_base* counted)
    {
        int* uses = (int*)((byte*)counted + 4);
        int* weaks = (int*)((byte*)counted + 8);
        if (--*uses == 0)
        {
            Marshal.FreeHGlobal(*(IntPtr*)((byte*)counted + 12));
            if (--*weaks == 0)
            {
                Marshal.FreeHGlobal((IntPtr)counted);
            }
        }
    }
}
