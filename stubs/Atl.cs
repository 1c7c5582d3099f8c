// Stand-in for the ATL strings and registry key that Module1 calls. A string holds the pointer to
// its characters at +0; before the characters sits a header with the reference count (+0) and the
// length (+4).
using System;
using System.Runtime.InteropServices;

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CSimpleStringW { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CStringW { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CString { }

    /// <summary>The HKEY at +0, the transaction manager at +4.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CRegKey { }
}

internal partial class Module1
{
    private const int CStringHeaderSize = 8;

    internal static unsafe ATL.CStringW* CStringCreate(ATL.CStringW* str, string value)
    {
        byte* header = (byte*)Marshal.AllocHGlobal(CStringHeaderSize + (value.Length + 1) * 2);
        *(int*)header = 1;
        *(int*)(header + 4) = value.Length;
        char* chars = (char*)(header + CStringHeaderSize);
        for (int i = 0; i < value.Length; i++)
        {
            chars[i] = value[i];
        }
        chars[value.Length] = '\0';
        *(char**)str = chars;
        return str;
    }

    internal static unsafe char* CStringGetString(ATL.CSimpleStringW* str)
    {
        return *(char**)str;
    }

    /// <summary>Drops the string's reference; the last one frees the characters.</summary>
    internal static unsafe void CStringDestroy(ATL.CStringW* str)
    {
        char* chars = *(char**)str;
        if (chars == null)
        {
            return;
        }
        byte* header = (byte*)chars - CStringHeaderSize;
        if (--*(int*)header == 0)
        {
            Marshal.FreeHGlobal((IntPtr)header);
        }
        *(char**)str = null;
    }
}
