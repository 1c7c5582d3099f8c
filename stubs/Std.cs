// Stand-in for the C++ library's containers that Module1 calls, in their 32-bit layouts: lists and
// maps start with a sentinel head node at +0, vectors hold first, last and end of storage.
using System;
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SharedPtrList { }

    /// <summary>The sentinel head at +0, the count at +4.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SharedPtrListVal { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SharedPtrListAlloc { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct SharedPtrListIterator { }

    /// <summary>Next at +0, previous at +4, the shared pointer at +8.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct SharedPtrListNode { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StringMapTree { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StringMapAlloc { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct StringMapIterator { }

    /// <summary>Left at +0, parent at +4, right at +8, the is-nil byte at +13, the pair at +16.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct StringMapNode { }

    /// <summary>The key at +0, its CStringW at +4.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct StringMapPair { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct PointerList { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct PointerListAlloc { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct PointerListIterator { }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct PointerListNode { }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct EntryVector { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct EntryVectorIterator { }

    internal struct EntryVectorValue { }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct LicenseInfoVector { }
}

internal partial class Module1
{
    /// <summary>A new 16-byte list node with the given links and an empty shared pointer.</summary>
    internal static unsafe std.SharedPtrListNode* BuyListNode(std.SharedPtrListVal* val, std.SharedPtrListNode* next, std.SharedPtrListNode* prev)
    {
        std.SharedPtrListNode* node = (std.SharedPtrListNode*)Marshal.AllocHGlobal(16);
        *node = default;
        *(std.SharedPtrListNode**)node = next;
        *(std.SharedPtrListNode**)((byte*)node + 4) = prev;
        return node;
    }

    internal static unsafe void Deallocate(void* memory, uint count, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)memory);
    }
}
