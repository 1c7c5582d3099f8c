// Stand-in for the parts of MFC that Module1 calls: an archive over a memory buffer, the block
// chains of MFC's collections, CArray::SetSize, the exceptions MFC throws and the module start-up.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// An archive over a memory buffer: the GCHandle of its MemoryStream at +0, the mode flags at +24
/// (bit 0 set means loading).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct CArchive { }

/// <summary>A block of an MFC collection: the next block at +0, the nodes after it.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct CPlex { }

internal struct __POSITION { }

/// <summary>The exception MFC throws when an archive fails; Cause 3 means the data ended early.</summary>
internal class CArchiveException : Exception
{
    internal int Cause { get; }

    internal CArchiveException(int cause, string fileName)
        : base($"Archive exception {cause} on {fileName ?? "a memory archive"}.")
    {
        Cause = cause;
    }
}

internal partial class Module1
{
    private const ushort ArchiveBigCount = 0xFFFF;
    internal static unsafe HINSTANCE__* s_currentInstance;

    internal static unsafe CArchive* CArchive_Construct(CArchive* ar, MemoryStream buffer, int mode)
    {
        *(IntPtr*)ar = GCHandle.ToIntPtr(GCHandle.Alloc(buffer));
        *(int*)((byte*)ar + 24) = mode;
        return ar;
    }

    private static unsafe Stream ArchiveStream(CArchive* ar)
    {
        return (Stream)GCHandle.FromIntPtr(*(IntPtr*)ar).Target;
    }

    internal static unsafe void ArchiveWrite(CArchive* ar, void* data, uint size)
    {
        byte[] bytes = new byte[size];
        Marshal.Copy((IntPtr)data, bytes, 0, (int)size);
        ArchiveStream(ar).Write(bytes, 0, bytes.Length);
    }

    /// <summary>Returns the bytes read, fewer than asked for at the end of the data.</summary>
    internal static unsafe uint ArchiveRead(CArchive* ar, void* data, uint size)
    {
        byte[] bytes = new byte[size];
        int read = ArchiveStream(ar).Read(bytes, 0, bytes.Length);
        Marshal.Copy(bytes, 0, (IntPtr)data, read);
        return (uint)read;
    }

    /// <summary>A count below 0xFFFF goes out as a WORD; a larger one as 0xFFFF and a DWORD.</summary>
    internal static unsafe void ArchiveWriteCount(CArchive* ar, uint count)
    {
        ushort word = count < ArchiveBigCount ? (ushort)count : ArchiveBigCount;
        ArchiveWrite(ar, &word, 2u);
        if (word == ArchiveBigCount)
        {
            ArchiveWrite(ar, &count, 4u);
        }
    }

    internal static unsafe uint ArchiveReadCount(CArchive* ar)
    {
        ushort word = 0;
        uint count = 0;
        if (ArchiveRead(ar, &word, 2u) != 2u || word == ArchiveBigCount && ArchiveRead(ar, &count, 4u) != 4u)
        {
            AfxThrowArchiveException(ArchiveEndOfFile, null);
        }
        return word == ArchiveBigCount ? count : word;
    }

    internal static unsafe void FreeDataChain(CPlex* block)
    {
        while (block != null)
        {
            CPlex* next = *(CPlex**)block;
            Marshal.FreeHGlobal((IntPtr)block);
            block = next;
        }
    }

    internal static void AfxThrowInvalidArgException()
    {
        throw new ArgumentException("Invalid argument.");
    }

    internal static void AfxThrowArchiveException(int cause, string fileName)
    {
        throw new CArchiveException(cause, fileName);
    }

    /// <summary>
    /// CArray::SetSize: grows or shrinks to newSize, keeping the elements and zeroing new ones.
    /// A grow-by of -1 leaves the array's grow-by as it is.
    /// </summary>
    internal static unsafe void CommandLineArray_SetSize(CommandLineArray* array, int newSize, int growBy)
    {
        void*** data = (void***)((byte*)array + 4);
        int* size = (int*)((byte*)array + 8);
        int* capacity = (int*)((byte*)array + 12);
        if (growBy >= 0)
        {
            *(int*)((byte*)array + 16) = growBy;
        }
        if (newSize > *capacity)
        {
            int step = *(int*)((byte*)array + 16);
            int grownCapacity = Math.Max(newSize, *capacity + (step > 0 ? step : Math.Max(4, *size / 8)));
            void** grown = (void**)Marshal.AllocHGlobal(grownCapacity * 4);
            Buffer.MemoryCopy(*data, grown, grownCapacity * 4L, *size * 4L);
            Marshal.FreeHGlobal((IntPtr)(*data));
            *data = grown;
            *capacity = grownCapacity;
        }
        for (int i = *size; i < newSize; i++)
        {
            (*data)[i] = null;
        }
        *size = newSize;
    }

    /// <summary>1 when this module was loaded as a library rather than started as the program.</summary>
    internal static int AfxIsModuleDll()
    {
        return Assembly.GetEntryAssembly() == typeof(Module1).Assembly ? 0 : 1;
    }

    internal static unsafe HINSTANCE__* AfxGetInstanceHandleHelper()
    {
        return (HINSTANCE__*)Marshal.GetHINSTANCE(typeof(Module1).Module);
    }

    internal static unsafe int InternalDllMain(HINSTANCE__* instance, uint reason, void* reserved)
    {
        if (reason == DllProcessAttach)
        {
            s_currentInstance = instance;
        }
        return 1;
    }
}
