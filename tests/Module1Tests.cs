/*
 * Tests for Module1's functions over native memory layouts. Each test builds raw blocks with Alloc
 * and writes fields at fixed byte offsets, with 4-byte pointers, so the tests only hold in a
 * 32-bit process. The helpers build the shapes the tests need: a string whose reference count can
 * be watched, a shared-pointer count block, an archive over a stream, and a linked list of
 * listeners. The manager tests work on the shared Manager from Started, either directly or through
 * At, which points at a given offset inside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SyvoNix;
using TormeraComponents;
using Xunit;
using static Started;

public unsafe class Module1Tests
{
    /// <summary>
    /// Getter and Setter let the slot table below pair each manager accessor with the offset of the
    /// field it reads and writes.
    /// </summary>
    private delegate IntPtr Getter(TormeraManagerImpl* manager);
    private delegate void Setter(TormeraManagerImpl* manager, IntPtr service);

    /// <summary>
    /// Points offset bytes into the shared Manager, typed as a manager pointer. At(4) and At(8)
    /// stand for the interfaces that sit 4 and 8 bytes in, which is how the setters and the
    /// critical-operation calls are reached.
    /// </summary>
    private static TormeraManagerImpl* At(int offset) => (TormeraManagerImpl*)((byte*)Manager + offset);

    /// <summary>A string in the slot that another owner shares, so its count shows a release.</summary>
    private static int* SharedString(byte* slot)
    {
        // CStringCreate puts a pointer to the character data in the slot. The test takes the int 8
        // bytes before that data as the reference count and sets it to 2. A release then leaves 1
        // instead of freeing the string, so the count can still be read afterwards.
        Module1.CStringCreate((ATL.CStringW*)slot, "shared");
        int* refs = (int*)(*(byte**)slot - 8);
        *refs = 2;
        return refs;
    }

    private static byte* CountBlock(int uses)
    {
        // A 16-byte count block: the use count at +4, a second count at +8 set to 1, and at +12 a
        // pointer to a fresh 4-byte block.
        byte* counted = Alloc(16);
        *(int*)(counted + 4) = uses;
        *(int*)(counted + 8) = 1;
        *(byte**)(counted + 12) = Alloc(4);
        return counted;
    }

    /// <summary>
    /// Builds a 28-byte CArchive over the stream. Mode 0 stores and mode 1 loads, as with MFC's
    /// store and load.
    /// </summary>
    private static CArchive* Archive(MemoryStream buffer, int mode) => Module1.CArchive_Construct((CArchive*)Alloc(28), buffer, mode);

    /// <summary>A listener list whose nodes hold the values, in one block.</summary>
    private static JobSectionListenerList* ListOf(params int[] values)
    {
        // The list's fields sit at these offsets: head at +4, tail at +8, count at +12 and the
        // node block at +20. The block has 4 bytes in front, then 12-byte nodes holding next at
        // +0, previous at +4 and the value at +8. For example, ListOf(7, 9, 7) gives nodes at
        // block+4, block+16 and block+28, with head block+4 and tail block+28.
        byte* list = Alloc(28);
        byte* block = Alloc(4 + 12 * values.Length);
        for (int i = 0; i < values.Length; i++)
        {
            byte* node = block + 4 + 12 * i;
            *(byte**)node = i + 1 < values.Length ? node + 12 : null;
            *(byte**)(node + 4) = i > 0 ? node - 12 : null;
            *(IntPtr*)(node + 8) = (IntPtr)values[i];
        }
        *(byte**)(list + 4) = block + 4;
        *(byte**)(list + 8) = block + 4 + 12 * (values.Length - 1);
        *(int*)(list + 12) = values.Length;
        *(byte**)(list + 20) = block;
        return (JobSectionListenerList*)list;
    }

    [Fact]
    public void StartJoinsManagerAndKernel_AndACloseRequestEndsTheWait()
    {
        // The kernel root lies at +200 in the manager and already leads to the shared Kernel.
        // CloseApplication is expected to set closeRequested, which Wait(0) reads without
        // blocking.
        Assert.Same(Kernel, Module1.ManagedKernelRoot_Arrow((GcRootManagedKernel*)At(200)));
        Assert.False(Kernel.closeRequested.IsSet);
        Module1.Manager_CloseApplication(Manager);
        Assert.True(Kernel.closeRequested.Wait(0));
    }

    [Fact]
    public void SettersThroughTheSecondaryInterfaceFillTheSlotsTheGettersRead()
    {
        // Each entry gives the byte offset of a service pointer in the manager, together with the
        // getter and setter for it.
        var slots = new (int Offset, Getter Get, Setter Set)[]
        {
            (96, m => (IntPtr)Module1.Manager_GetConverter(m), (m, s) => Module1.Manager_SetConverter(m, (IConverter*)s)),
            (100, m => (IntPtr)Module1.Manager_GetScreenCapture(m), (m, s) => Module1.Manager_SetScreenCapture(m, (IScreenCapture*)s)),
            (104, m => (IntPtr)Module1.Manager_GetHookingVideoRecorder(m), (m, s) => Module1.Manager_SetHookingVideoRecorder(m, (IHookingVideoRecorder*)s)),
            (108, m => (IntPtr)Module1.Manager_GetConverterOptionsHelper(m), (m, s) => Module1.Manager_SetConverterOptionsHelper(m, (IConverterOptionsHelper*)s)),
            (112, m => (IntPtr)Module1.Manager_GetDVDRecorder(m), (m, s) => Module1.Manager_SetDVDRecorder(m, (IDVDRecorder*)s)),
            (116, m => (IntPtr)Module1.Manager_GetPodcast(m), (m, s) => Module1.Manager_SetPodcast(m, (IPodcast*)s)),
            (120, m => (IntPtr)Module1.Manager_GetMusicOrganizer(m), (m, s) => Module1.Manager_SetMusicOrganizer(m, (IMusicOrganizerNative*)s)),
            (124, m => (IntPtr)Module1.Manager_GetPostProcessingQueue(m), (m, s) => Module1.Manager_SetPostProcessingQueue(m, (IPostProcessingQueue*)s)),
            (128, m => (IntPtr)Module1.Manager_GetEncoderFactory(m), (m, s) => Module1.Manager_SetEncoderFactory(m, (IEncoderFactory*)s)),
            (132, m => (IntPtr)Module1.Manager_GetEncodingProfiles(m), (m, s) => Module1.Manager_SetEncodingProfiles(m, (IEncodingProfiles*)s)),
            (136, m => (IntPtr)Module1.Manager_GetNegativeFilter(m), (m, s) => Module1.Manager_SetNegativeFilter(m, (INegativeFilter*)s)),
            (140, m => (IntPtr)Module1.Manager_GetAutotagger(m), (m, s) => Module1.Manager_SetAutotagger(m, (ITormeraAutotagger*)s)),
            (144, m => (IntPtr)Module1.Manager_GetGlobalPlayer(m), (m, s) => Module1.Manager_SetGlobalPlayer(m, (IGlobalPlayer*)s)),
            (148, m => (IntPtr)Module1.Manager_GetJobSectionManager(m), (m, s) => Module1.Manager_SetJobSectionManager(m, (IJobSectionManager*)s)),
            (152, m => (IntPtr)Module1.Manager_GetCOMediator(m), (m, s) => Module1.Manager_SetCOMediator(m, (ICOMediator*)s)),
            (172, m => (IntPtr)Module1.Manager_GetCaptureCore(m), (m, s) => Module1.Manager_SetCaptureCore(m, (ICaptureCore*)s)),
            (176, m => (IntPtr)Module1.Manager_GetHookEngine(m), (m, s) => Module1.Manager_SetHookEngine(m, (IHookEngine*)s)),
            (180, m => (IntPtr)Module1.Manager_GetHelp(m), (m, s) => Module1.Manager_SetHelp(m, (ITormeraHelp*)s)),
            (184, m => (IntPtr)Module1.Manager_GetFingerprintManager(m), (m, s) => Module1.Manager_SetFingerprintManager(m, (IFingerprintManager*)s)),
            (188, m => (IntPtr)Module1.Manager_GetDriverOnDemandManager(m), (m, s) => Module1.Manager_SetDriverOnDemandManager(m, (IDriverOnDemandManager*)s)),
            (192, m => (IntPtr)Module1.Manager_GetSystemDefaultPlaybackDevice(m), (m, s) => Module1.Manager_SetSystemDefaultPlaybackDevice(m, (ISystemDefaultPlaybackDevice*)s)),
            (196, m => (IntPtr)Module1.Manager_GetSystemPlaybackDeviceEnabler(m), (m, s) => Module1.Manager_SetSystemPlaybackDeviceEnabler(m, (ISystemPlaybackDeviceEnabler*)s)),
        };
        foreach (var slot in slots)
        {
            // Each slot gets its own fake pointer, 0x10000 plus its offset, for example 0x10060
            // for the converter at 96. A setter that wrote the wrong slot would therefore leave a
            // value that fails the check.
            IntPtr service = (IntPtr)(0x10000 + slot.Offset);
            // Setters are called through the interface at +4, yet must write at the offset counted
            // from the manager's start. The getters are called with Manager itself.
            slot.Set(At(4), service);
            Assert.Equal(service, *(IntPtr*)At(slot.Offset));
            Assert.Equal(service, slot.Get(Manager));
        }
        // Options are not a pointer slot: the getter answers the address of the options embedded
        // at +216.
        Assert.Equal((IntPtr)At(216), (IntPtr)Module1.Manager_GetOptions(Manager));
    }

    [Fact]
    public void WithoutConversionTheConverterAndItsOptionsHelperAreIgnored()
    {
        *(IntPtr*)At(96) = IntPtr.Zero;
        *(IntPtr*)At(108) = IntPtr.Zero;
        TormeraInfo.Instance.HasConvert = false;
        try
        {
            Module1.Manager_SetConverter(At(4), (IConverter*)0x100);
            Module1.Manager_SetConverterOptionsHelper(At(4), (IConverterOptionsHelper*)0x200);
        }
        finally
        {
            TormeraInfo.Instance.HasConvert = true;
        }
        Assert.True(Module1.Manager_GetConverter(Manager) == null);
        Assert.True(Module1.Manager_GetConverterOptionsHelper(Manager) == null);
    }

    [Fact]
    public void MainWindowCommandsReachTheWindow()
    {
        Module1.Manager_MinimizeOrRestoreMainWnd(Manager, true);
        Assert.True(Window.minimized);
        Module1.Manager_MoveMainWndToBottomRight(Manager);
        Assert.True(Window.movedToBottomRight);
        Module1.Manager_SwitchTab(Manager, 3);
        Assert.Equal(3, (int)Window.currentTab);
        // The critical-operation calls go through the interface at +8. Start raises the window's
        // pause depth to 1 and Finished lowers it to 0, so the pause is counted rather than
        // switched.
        Module1.Manager_OnCriticalOperationStarted(At(8), default);
        Assert.Equal(1, Window.backgroundsPauseDepth);
        Module1.Manager_OnCriticalOperationFinished(At(8), default);
        Assert.Equal(0, Window.backgroundsPauseDepth);
        Assert.False(Module1.Manager_VetoCriticalOperation(Manager, default));
        Assert.Equal(Window.Handle, (IntPtr)Module1.Manager_GetMainWindowHandle(Manager));
    }

    [Fact]
    public void SplashSubTextAndAppIcon()
    {
        byte* text = Alloc(4);
        // The text goes into a 4-byte CStringW slot first, because the manager takes a CStringW
        // pointer.
        Module1.CStringCreate((ATL.CStringW*)text, "Loading skins");
        Module1.Manager_SetSplashSubText(Manager, (ATL.CStringW*)text);
        Assert.Equal("Loading skins", TormeraComponents.Utils.SplashScreenHelper.Instance.SubText);
        Assert.True(Module1.Manager_GetAppIcon(Manager) != null);
    }

    /// <summary>
    /// An empty implementation, used only as an object for the job-limit root to hold.
    /// </summary>
    private class JobLimitLogic : JobLimit.IJobLimitBussinessLogic
    {
    }

    [Fact]
    public void RootsHoldTheirTargetsUntilDestroyed()
    {
        // Four 4-byte roots share one block. Each holds a GCHandle as an IntPtr, which is how the
        // test reads their targets below.
        byte* roots = Alloc(16);
        var kernelRoot = (GcRootManagedKernel*)roots;
        var windowRoot = (GcRootMainWnd*)(roots + 4);
        var jobLimitRoot = (GcRootJobLimitLogic*)(roots + 8);
        Module1.ManagedKernelRoot_Construct(kernelRoot);
        Module1.MainWndRoot_Construct(windowRoot);
        Module1.JobLimitLogicRoot_Construct(jobLimitRoot);
        *(IntPtr*)(roots + 12) = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        // A constructed window root that has not been assigned reads as null.
        Assert.Null(Module1.MainWndRoot_Value(windowRoot));

        Module1.ManagedKernelRoot_Assign(kernelRoot, Kernel);
        Module1.MainWndRoot_Assign(windowRoot, Window);
        Module1.JobLimitLogicRoot_Assign(jobLimitRoot, new JobLimitLogic());
        Module1.LicenseListenerRoot_Assign((GcRootLicenseListener*)(roots + 12), Kernel);
        Assert.Same(Kernel, Module1.ManagedKernelRoot_Arrow(kernelRoot));
        Assert.Same(Window, Module1.MainWndRoot_Arrow(windowRoot));
        Assert.Same(Window, Module1.MainWndRoot_Value(windowRoot));
        Assert.IsType<JobLimitLogic>(GCHandle.FromIntPtr(*(IntPtr*)jobLimitRoot).Target);
        Assert.Same(Kernel, GCHandle.FromIntPtr(*(IntPtr*)(roots + 12)).Target);

        Module1.ManagedKernelRoot_Destroy(kernelRoot);
        Module1.MainWndRoot_Destroy(windowRoot);
        Module1.JobLimitLogicRoot_Destroy(jobLimitRoot);
        // After Destroy, each of the three destroyed roots holds zero.
        Assert.Equal(new IntPtr[3], new[] { *(IntPtr*)roots, *(IntPtr*)(roots + 4), *(IntPtr*)(roots + 8) });
    }

    [Fact]
    public void FindStepsThroughEveryMatch()
    {
        // Find takes a pointer to the sought value and a start position, and searches after that
        // position. With 7, 9, 7: starting from null gives the head, starting from the head gives
        // the tail, and starting from the tail gives null.
        JobSectionListenerList* list = ListOf(7, 9, 7);
        IntPtr seven = (IntPtr)7;
        var search = (IJobSectionListener**)&seven;
        __POSITION* first = Module1.JobSectionListenerList_Find(list, search, null);
        __POSITION* second = Module1.JobSectionListenerList_Find(list, search, first);
        Assert.Equal(*(IntPtr*)((byte*)list + 4), (IntPtr)first);
        Assert.Equal(*(IntPtr*)((byte*)list + 8), (IntPtr)second);
        Assert.True(Module1.JobSectionListenerList_Find(list, search, second) == null);
    }

    [Fact]
    public void FreeNodeKeepsTheBlocksUntilTheLastNode()
    {
        // Freeing the head drops the count from 2 to 1, puts the freed node at +16, and keeps the
        // block at +20. Freeing the tail as well leaves all five fields at zero.
        JobSectionListenerList* list = ListOf(1, 2);
        byte* l = (byte*)list;
        var head = *(JobSectionListenerList.CNode**)(l + 4);
        Module1.JobSectionListenerList_FreeNode(list, head);
        Assert.Equal(1, *(int*)(l + 12));
        Assert.Equal((IntPtr)head, *(IntPtr*)(l + 16));
        Assert.NotEqual(IntPtr.Zero, *(IntPtr*)(l + 20));

        Module1.JobSectionListenerList_FreeNode(list, *(JobSectionListenerList.CNode**)(l + 8));
        Assert.Equal(new IntPtr[5], new[] { *(IntPtr*)(l + 4), *(IntPtr*)(l + 8), *(IntPtr*)(l + 12), *(IntPtr*)(l + 16), *(IntPtr*)(l + 20) });
    }

    [Fact]
    public void CompareMatchesByIdentity_AndNullThrows()
    {
        // a and b are distinct variables holding equal values, so a result of 1 shows that Compare
        // matches the listener pointers themselves, not where they are stored. Unequal values give
        // 0, and a null second argument throws ArgumentException.
        IntPtr a = (IntPtr)5, b = (IntPtr)5, c = (IntPtr)6;
        var pa = (IJobSectionListener**)&a;
        Assert.Equal(1, Module1.CompareJobSectionListeners(pa, (IJobSectionListener**)&b));
        Assert.Equal(0, Module1.CompareJobSectionListeners(pa, (IJobSectionListener**)&c));
        Assert.Throws<ArgumentException>(() => Module1.CompareJobSectionListeners(pa, null));
    }

    [Fact]
    public void ArchivesStoreAndLoadListenersAndCommandLines()
    {
        var stored = new MemoryStream();
        // Two listeners are written first, then a three-entry command-line array whose middle
        // entry is left unset. Both go into one stream and are loaded back in the same order.
        IntPtr* listeners = stackalloc IntPtr[] { (IntPtr)11, (IntPtr)22 };
        Module1.SerializeJobSectionListeners(Archive(stored, 0), (IJobSectionListener**)listeners, 2);
        var lines = (CommandLineArray*)Alloc(20);
        // SetSize to 3 with a grow-by of -1. The array keeps its data pointer at +4 and its size
        // at +8.
        Module1.CommandLineArray_SetSize(lines, 3, -1);
        IntPtr* data = *(IntPtr**)((byte*)lines + 4);
        data[0] = (IntPtr)1;
        data[2] = (IntPtr)3;
        Module1.CommandLineArray_Serialize(lines, Archive(stored, 0));

        var load = new MemoryStream(stored.ToArray());
        IntPtr* loaded = stackalloc IntPtr[2];
        Module1.SerializeJobSectionListeners(Archive(load, 1), (IJobSectionListener**)loaded, 2);
        var loadedLines = (CommandLineArray*)Alloc(20);
        Module1.CommandLineArray_Serialize(loadedLines, Archive(load, 1));
        IntPtr* loadedData = *(IntPtr**)((byte*)loadedLines + 4);
        Assert.Equal(new[] { (IntPtr)11, (IntPtr)22 }, new[] { loaded[0], loaded[1] });
        Assert.Equal(3, *(int*)((byte*)loadedLines + 8));
        Assert.Equal(new[] { (IntPtr)1, IntPtr.Zero, (IntPtr)3 }, new[] { loadedData[0], loadedData[1], loadedData[2] });
    }

    [Fact]
    public void AShortArchiveThrowsCause3_AndANullArrayWithACountThrows()
    {
        IntPtr* two = stackalloc IntPtr[2];
        // Six bytes cannot hold two 4-byte entries, so loading fails with cause 3, MFC's
        // end-of-file cause.
        CArchive* shortArchive = Archive(new MemoryStream(new byte[6]), 1);
        var thrown = Assert.Throws<CArchiveException>(() => Module1.SerializeCommandLines(shortArchive, (CTormeraCmdLineParser.CommandLine**)two, 2));
        Assert.Equal(3, thrown.Cause);
        // A null array with a count of 1 throws ArgumentException. The next line shows that a null
        // array with a count of 0 is accepted.
        Assert.Throws<ArgumentException>(() => Module1.SerializeJobSectionListeners(Archive(new MemoryStream(), 0), null, 1));
        Module1.SerializeCommandLines(Archive(new MemoryStream(), 1), null, 0);
    }

    [Fact]
    public void DestroyingASharedPointerDropsOneUse()
    {
        // The use count starts at 5. Each of the four destroy calls drops it by one, so it ends at
        // 1, and the second count stays at 1 because the use count never reached zero.
        byte* counted = CountBlock(5);
        byte* pointer = Alloc(8);
        *(byte**)(pointer + 4) = counted;
        Module1.SharedPtrPrimary_Destroy((boost.SharedPtrPrimary*)pointer);
        Module1.SharedPtrSecondary_Destroy((boost.SharedPtrSecondary*)pointer);
        Module1.SharedPtrListed_Destroy((boost.SharedPtrListed*)pointer);
        Module1.SharedCount_Destroy((boost.detail.shared_count*)(pointer + 4));
        Assert.Equal(1, *(int*)(counted + 4));
        Assert.Equal(1, *(int*)(counted + 8));
        // A count over a freshly allocated 4-byte block; the test only expects the call not to
        // throw.
        Module1.SharedCount_Destroy((boost.detail.shared_count*)Alloc(4));
    }

    [Fact]
    public void LicenseVectorReleasesItsEntriesAndStorage()
    {
        // Three 24-byte entries, with the first entry's string at +4 and the second entry's string
        // at +20. The last pointer at +48 marks two entries in use, and +72 marks the end of
        // storage. Destroy must release both strings, taking each count from 2 to 1, and zero all
        // three pointers. Tidy on the emptied vector is then expected not to throw.
        byte* storage = Alloc(3 * 24);
        int* first = SharedString(storage + 4);
        int* second = SharedString(storage + 24 + 20);
        byte* vector = Alloc(12);
        *(byte**)vector = storage;
        *(byte**)(vector + 4) = storage + 48;
        *(byte**)(vector + 8) = storage + 72;
        Module1.LicenseInfoVector_Destroy((std.LicenseInfoVector*)vector);
        Assert.Equal(new[] { 1, 1 }, new[] { *first, *second });
        Assert.Equal(new IntPtr[3], new[] { *(IntPtr*)vector, *(IntPtr*)(vector + 4), *(IntPtr*)(vector + 8) });
        Module1.LicenseInfoVector_Tidy((std.LicenseInfoVector*)vector);
    }

    /// <summary>
    /// A 24-byte map node whose left link (+0) and right link (+8) both point at the nil node.
    /// </summary>
    private static byte* MapNode(byte* nil)
    {
        byte* node = Alloc(24);
        *(byte**)node = nil;
        *(byte**)(node + 8) = nil;
        return node;
    }

    [Fact]
    public void ListsMapsAndVectorsWalkFromTheirHeads()
    {
        // Construct allocates a sentinel head, which End returns, and sets the count at +4 to 0.
        byte* list = Alloc(8);
        Module1.SharedPtrListVal_Construct((std.SharedPtrListVal*)list);
        IntPtr head = *(IntPtr*)list;
        IntPtr end;
        Module1.SharedPtrList_End((std.SharedPtrList*)list, (std.SharedPtrListIterator*)&end);
        Assert.NotEqual(IntPtr.Zero, head);
        Assert.Equal(head, end);
        Assert.Equal(0, *(int*)(list + 4));
        byte* counted = CountBlock(2);
        // The shared pointer's count block sits at +12 of the node, so FreeNode drops its use
        // count from 2 to 1.
        byte* node = Alloc(16);
        *(byte**)(node + 12) = counted;
        Module1.SharedPtrListAlloc_FreeNode((std.SharedPtrListAlloc*)list, (std.SharedPtrListNode*)node);
        Assert.Equal(1, *(int*)(counted + 4));
        Module1.SharedPtrListAlloc_FreeHead((std.SharedPtrListAlloc*)list);

        byte* nil = Alloc(24);
        // Byte 13 marks the nil node. The root has two child nodes, and the keys' strings sit at
        // +20, inside the pair that starts at +16.
        nil[13] = 1;
        byte* root = MapNode(nil);
        *(byte**)root = MapNode(nil);
        *(byte**)(root + 8) = MapNode(nil);
        int* rootKey = SharedString(root + 20);
        int* rightKey = SharedString(*(byte**)(root + 8) + 20);
        byte* tree = Alloc(8);
        *(byte**)tree = nil;
        Module1.StringMapTree_End((std.StringMapTree*)tree, (std.StringMapIterator*)&end);
        Assert.Equal((IntPtr)nil, end);
        // The tree's head at +0 is nil, so End answers nil. Erasing the root releases the root's
        // key and the right child's key, taking each count from 2 to 1.
        Module1.StringMapTree_Erase((std.StringMapTree*)tree, (std.StringMapNode*)root);
        Assert.Equal(new[] { 1, 1 }, new[] { *rootKey, *rightKey });
        Module1.StringMapAlloc_FreeHead((std.StringMapAlloc*)tree);

        byte* pointers = Alloc(8);
        *(byte**)pointers = Alloc(12);
        Module1.PointerList_End((std.PointerList*)pointers, (std.PointerListIterator*)&end);
        Assert.Equal(*(IntPtr*)pointers, end);
        Module1.PointerListAlloc_FreeHead((std.PointerListAlloc*)pointers);

        // The vector is read as three pointers: first, last and end of storage. Begin answers
        // first and End answers last.
        IntPtr* entries = stackalloc IntPtr[] { (IntPtr)0x100, (IntPtr)0x108, (IntPtr)0x110 };
        Module1.EntryVector_Begin((std.EntryVector*)entries, (std.EntryVectorIterator*)&end);
        Assert.Equal((IntPtr)0x100, end);
        Module1.EntryVector_End((std.EntryVector*)entries, (std.EntryVectorIterator*)&end);
        Assert.Equal((IntPtr)0x108, end);
    }

    [Fact]
    public void RegKeySetsAStringValue_Answers13ForNull_AndCloses()
    {
        // The CRegKey holds the HKEY handle at +0; +4 is set to 1 here. Close is expected to zero
        // both fields.
        byte* key = Alloc(8);
        *(IntPtr*)key = GCHandle.ToIntPtr(GCHandle.Alloc(Registry.CurrentUser.CreateSubKey(@"Software\Tormera\Tests")));
        *(IntPtr*)(key + 4) = (IntPtr)1;
        fixed (char* name = "Folder", value = "abc")
        {
            // A null value answers 13, the Win32 ERROR_INVALID_DATA code; a real value answers 0
            // and is read back after Close.
            Assert.Equal(13, Module1.RegKey_SetStringValue((ATL.CRegKey*)key, name, null, 1u));
            Assert.Equal(0, Module1.RegKey_SetStringValue((ATL.CRegKey*)key, name, value, 1u));
        }
        Module1.RegKey_Close((ATL.CRegKey*)key);
        Assert.Equal(new IntPtr[2], new[] { *(IntPtr*)key, *(IntPtr*)(key + 4) });
        using (RegistryKey reread = Registry.CurrentUser.OpenSubKey(@"Software\Tormera\Tests"))
        {
            Assert.Equal("abc", reread.GetValue("Folder"));
        }
    }

    [Fact]
    public void AirplayTakesEqualizedAudio_ButNotAnEmptyBuffer()
    {
        byte* data = stackalloc byte[] { 1, 2, 3 };
        // No manager is needed. A three-byte buffer is accepted and queued, while a zero length is
        // refused.
        Assert.True(Module1.EqualizersManager_ProcessAirplayBuffer(null, data, 3));
        Assert.False(Module1.EqualizersManager_ProcessAirplayBuffer(null, data, 0));
        Assert.Contains(AirplayBusinessLogic.Instance.pendingBuffers, buffer => buffer.SequenceEqual(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void ProcessInfoReadsTheCurrentProcess()
    {
        // A 24-byte ProcessInfo filled from the current process. The int at +16 is expected to be
        // positive.
        var info = (ManagedUtilLib.ProcessInfo*)Alloc(24);
        Module1.ProcessInfo_Construct(info);
        Assert.True(Module1.ProcessInfo_GetVirtualMemoryKb(info) > 0);
        Assert.True(Module1.ProcessInfo_GetPrivateMemoryKb(info) >= 0);
        Assert.True(Module1.ProcessInfo_GetWorkingSetKb(info) > 0);
        Assert.True(Module1.ProcessInfo_GetPeakWorkingSetKb(info) >= Module1.ProcessInfo_GetWorkingSetKb(info));
        Assert.True(*(int*)((byte*)info + 16) > 0);
    }

    [Fact]
    public void WmiAnswersNAForABadNameWithoutAQuery_AndForAFailedQuery()
    {
        using (var log = new TraceRecorder())
        {
            // A name containing a quote, and a null name, both answer N/A with nothing logged, so
            // neither reaches a query.
            Assert.Equal("N/A", Module1.QueryWmiProperty("Win32_Process'", "Name"));
            Assert.Equal("N/A", Module1.QueryWmiProperty(null, "Name"));
            Assert.Empty(log.Lines);
            // Mono's System.Management answers every query with an exception, which is logged.
            Assert.Equal("N/A", Module1.QueryWmiProperty("Win32_OperatingSystem", "Caption"));
            Assert.NotEmpty(log.Lines);
        }
    }

    [Fact]
    public void SettingsKeepABoolPerKey()
    {
        byte* key = Alloc(4);
        Module1.CStringCreate((ATL.CStringW*)key, "ShowTrayIcon");
        // Each key keeps one bool, and the later write wins. A key that was never set reads as
        // false.
        Module1.Config_SetBool((ATL.CStringW*)key, true);
        Assert.True(Module1.Config_IsSet((ATL.CStringW*)key));
        Module1.Config_SetBool((ATL.CStringW*)key, false);
        Assert.False(Module1.Config_IsSet((ATL.CStringW*)key));
        Module1.CStringCreate((ATL.CStringW*)key, "NeverSet");
        Assert.False(Module1.Config_IsSet((ATL.CStringW*)key));
    }

    [Fact]
    public void PostDllMainRecordsTheInstanceWhenLoadedAsALibrary()
    {
        // Construct is expected to set +0 to 1 and store the instance handle both at +4 and in
        // s_currentInstance.
        byte* post = Alloc(8);
        Module1.PostDllMain_Construct((PostDllMain*)post);
        Assert.Equal(1, *(int*)post);
        Assert.Equal((IntPtr)Module1.AfxGetInstanceHandleHelper(), *(IntPtr*)(post + 4));
        Assert.Equal(*(IntPtr*)(post + 4), (IntPtr)Module1.s_currentInstance);
    }

    [Fact]
    public void CodecFeaturesAre700To799()
    {
        // The range is inclusive: 700 and 799 are codec features, while 699 and 800 are not.
        Assert.Equal(new[] { false, true, true, false }, new[] { 699, 700, 799, 800 }.Select(f => Module1.isCodecFeature((ManagedInterfaces.EnumTormeraFeatures)f)));
    }

    [Fact]
    public void CompatibilityCheckboxFollowsTheFlagByte()
    {
        byte* dialog = Alloc(160);
        // Any nonzero flag byte at +156, here 7, checks item 101 (state 1); zero unchecks it. The
        // result is read from the stub task dialog's state table.
        dialog[156] = 7;
        Module1.CompatibilityModeDlg_UpdateCheckbox((CCompatibilityModeDlg*)dialog);
        Assert.Equal(1, Module1.s_taskDialogItemStates[((IntPtr)dialog, 101)]);
        dialog[156] = 0;
        Module1.CompatibilityModeDlg_UpdateCheckbox((CCompatibilityModeDlg*)dialog);
        Assert.Equal(0, Module1.s_taskDialogItemStates[((IntPtr)dialog, 101)]);
    }

    [Fact]
    public void StaticCleanupRunsAtExitAndFreesTheStaticManager()
    {
        // A separate manager with its kernel and window roots constructed, so that the cleanup can
        // free it in place of the shared one.
        TormeraManagerImpl* own = (TormeraManagerImpl*)Alloc(sizeof(TormeraManagerImpl));
        Module1.ManagedKernelRoot_Construct((GcRootManagedKernel*)((byte*)own + 200));
        Module1.MainWndRoot_Construct((GcRootMainWnd*)((byte*)own + 204));
        Module1.s_manager = own;
        try
        {
            Module1.RegisterStaticCleanup();
            // RunExitFunctions pops and runs every function registered so far, not only this
            // cleanup. The finally block restores Manager and registers the cleanup again, so
            // process exit still frees the shared manager.
            Module1.RunExitFunctions();
            Assert.True(Module1.s_manager == null);
        }
        finally
        {
            Module1.s_manager = Manager;
            Module1.RegisterStaticCleanup();
        }
    }

    [Fact]
    public void ResStringReleasesItsString()
    {
        // The CResString's string sits at +0, so Destroy must take its count from 2 to 1.
        byte* resString = Alloc(4);
        int* refs = SharedString(resString);
        Module1.ResString_Destroy((CResString*)resString);
        Assert.Equal(1, *refs);
    }
}
