/*
 * Connects native structures to managed components. Most methods take a raw pointer to a native
 * structure and read or write fields at fixed byte offsets, with pointer fields 4 bytes apart.
 * GCHandle-based root helpers let native memory hold references to managed objects such as the
 * main window, the kernel object and listener targets; a root must be constructed before it is
 * assigned or dereferenced, and destroyed to release its handle. Other helpers manage native list,
 * map and vector storage, serialize pointer arrays through an archive in bounded chunks, write
 * registry strings, report process memory figures and run single-property WMI queries.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;

internal partial class Module1
{
    /// <summary>
    /// Bit tested in the archive's flags word at byte 24: clear means the archive is storing, set
    /// means it is loading.
    /// </summary>
    private const int ArchiveLoadMode = 1;
    /// <summary>
    /// Cause code raised when an archive read returns fewer bytes than requested.
    /// </summary>
    private const int ArchiveEndOfFile = 3;
    /// <summary>
    /// Largest element count moved per archive call: 536870911 elements times 4 bytes is 2147483644
    /// bytes, just under the largest signed 32-bit value.
    /// </summary>
    private const uint MaxArchiveChunk = 536870911u;
    /// <summary>
    /// Returned by RegKey_SetStringValue instead of calling the registry when the value pointer is
    /// null.
    /// </summary>
    private const int ErrorInvalidData = 13;
    /// <summary>
    /// Reason code passed to InternalDllMain by PostDllMain_Construct.
    /// </summary>
    private const uint DllProcessAttach = 1u;
    /// <summary>
    /// Result of QueryWmiProperty when the class name is rejected, no object is found or the query
    /// throws.
    /// </summary>
    private const string WmiNotAvailable = "N/A";

    /// <summary>
    /// Reads the handle stored in the root's first pointer-sized slot and swaps its target in
    /// place, without allocating a new handle. The slot must already hold a handle from
    /// JobLimitLogicRoot_Construct. Returns the same root so calls can be chained.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe GcRootJobLimitLogic* JobLimitLogicRoot_Assign(GcRootJobLimitLogic* root, JobLimit.IJobLimitBussinessLogic target)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        handle.Target = target;
        return root;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot, so the managed target is no longer kept alive. The
    /// root must not be used again until it is reconstructed.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void JobLimitLogicRoot_Destroy(GcRootJobLimitLogic* root)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        handle.Free();
        *(IntPtr*)root = IntPtr.Zero;
    }

    /// <summary>
    /// Allocates a strong handle with a null target and stores its IntPtr in the root's first slot;
    /// the handle stays allocated until JobLimitLogicRoot_Destroy frees it.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe GcRootJobLimitLogic* JobLimitLogicRoot_Construct(GcRootJobLimitLogic* root)
    {
        *(IntPtr*)root = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return root;
    }

    /// <summary>
    /// Resets the list to empty. It clears the count at byte 12, the free-node chain at 16, the
    /// tail at 8 and the head at 4, then releases the block chain at byte 20 that holds every node.
    /// </summary>
    internal static unsafe void JobSectionListenerList_RemoveAll(JobSectionListenerList* list)
    {
        *(int*)((byte*)list + 12) = 0;
        *(JobSectionListenerList.CNode**)((byte*)list + 16) = null;
        *(JobSectionListenerList.CNode**)((byte*)list + 8) = null;
        *(JobSectionListenerList.CNode**)((byte*)list + 4) = null;
        // The blocks are freed only after every node pointer has been cleared, because all nodes,
        // including free ones, live inside these blocks.
        FreeDataChain(*(CPlex**)((byte*)list + 20));
        *(CPlex**)((byte*)list + 20) = null;
    }

    /// <summary>
    /// Linear search that returns the first node whose stored listener pointer equals the searched
    /// one, or null. Each node's first field is its next link and its value sits at byte 8.
    /// </summary>
    internal static unsafe __POSITION* JobSectionListenerList_Find(JobSectionListenerList* list, IJobSectionListener** searchValue, __POSITION* startAfter)
    {
        JobSectionListenerList.CNode* node = (JobSectionListenerList.CNode*)startAfter;
        if (node == null)
        {
            node = *(JobSectionListenerList.CNode**)((byte*)list + 4);
        }
        else
        {
            // A non-null start position begins the search at the node after it, so passing back a
            // previous result continues the search past that match.
            node = *(JobSectionListenerList.CNode**)node;
        }
        for (; node != null; node = *(JobSectionListenerList.CNode**)node)
        {
            // The comparer returns nonzero for equal pointers, and that node itself is returned as
            // the position.
            if (CompareJobSectionListeners((IJobSectionListener**)((byte*)node + 8), searchValue) != 0)
            {
                return (__POSITION*)node;
            }
        }
        return null;
    }

    /// <summary>
    /// Puts the node at the front of the free chain, reusing its next field as the chain link, and
    /// decrements the count at byte 12.
    /// </summary>
    internal static unsafe void JobSectionListenerList_FreeNode(JobSectionListenerList* list, JobSectionListenerList.CNode* node)
    {
        *(JobSectionListenerList.CNode**)node = *(JobSectionListenerList.CNode**)((byte*)list + 16);
        *(JobSectionListenerList.CNode**)((byte*)list + 16) = node;
        *(int*)((byte*)list + 12) = *(int*)((byte*)list + 12) - 1;
        // When the last node is freed, RemoveAll drops the free chain and releases all blocks at
        // once instead of keeping them for reuse.
        if (*(int*)((byte*)list + 12) == 0)
        {
            JobSectionListenerList_RemoveAll(list);
        }
    }

    /// <summary>
    /// Compares the two stored interface pointers by identity, not by object contents, and returns
    /// 1 for equal and 0 otherwise. Either argument being null throws before any dereference.
    /// </summary>
    internal static unsafe int CompareJobSectionListeners(IJobSectionListener** pElement1, IJobSectionListener** pElement2)
    {
        if (pElement1 == null || pElement2 == null)
        {
            AfxThrowInvalidArgException();
        }
        return *pElement1 == *pElement2 ? 1 : 0;
    }

    /// <summary>
    /// Copies the raw pointer values of nCount elements to or from the archive as bytes, 4 per
    /// element, in chunks of at most MaxArchiveChunk elements. A zero count moves nothing and
    /// allows a null array. For example, nCount 3 is one chunk of 12 bytes.
    /// </summary>
    internal static unsafe void SerializeJobSectionListeners(CArchive* ar, IJobSectionListener** pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }
        uint remaining = (uint)nCount;
        IJobSectionListener** current = pElements;
        // The archive direction is chosen once, and the whole array is then either written or
        // read.
        if ((*(int*)((byte*)ar + 24) & ArchiveLoadMode) == 0)
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < MaxArchiveChunk ? remaining : MaxArchiveChunk;
                ArchiveWrite(ar, current, chunk * 4u);
                remaining -= chunk;
                // Advances by the chunk's byte count so the next chunk starts where this one
                // ended.
                current = (IJobSectionListener**)((byte*)current + chunk * 4u);
            }
        }
        else
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < MaxArchiveChunk ? remaining : MaxArchiveChunk;
                uint bytes = chunk * 4u;
                // A short read means the archive ended early, so an end-of-file archive exception
                // is thrown instead of leaving part of the array unfilled.
                if (ArchiveRead(ar, current, bytes) != bytes)
                {
                    AfxThrowArchiveException(ArchiveEndOfFile, null);
                }
                remaining -= chunk;
                current = (IJobSectionListener**)((byte*)current + bytes);
            }
        }
    }

    /// <summary>
    /// Validation is empty, so every object passes.
    /// </summary>
    internal static unsafe void CObject_AssertValid(CObject* obj)
    {
    }

    /// <summary>
    /// Empty handler: configuration changes are ignored.
    /// </summary>
    internal static unsafe void DummyConfigListener_OnConfigChanged(CDummyRSConfigListener* listener, std.ConfigKeyList* changedKeys)
    {
    }

    /// <summary>
    /// The shared count's first field is the counted-base pointer. An empty count holds null and
    /// needs no release.
    /// </summary>
    internal static unsafe void SharedCount_Destroy(boost.detail.shared_count* count)
    {
        if (*(boost.detail.sp_counted_base**)count != null)
        {
            ReleaseCountedBase(*(boost.detail.sp_counted_base**)count);
        }
    }

    /// <summary>
    /// Returns the window handle stored at byte 208 of the manager.
    /// </summary>
    internal static unsafe HWND__* Manager_GetMainWindowHandle(TormeraManagerImpl* manager)
    {
        return *(HWND__**)((byte*)manager + 208);
    }

    /// <summary>
    /// The shared count sits 4 bytes past the stored object pointer. Only the counted base is
    /// released, and the object pointer field is left as it is.
    /// </summary>
    internal static unsafe void SharedPtrPrimary_Destroy(boost.SharedPtrPrimary* pointer)
    {
        boost.detail.shared_count* count = (boost.detail.shared_count*)((byte*)pointer + 4);
        if (*(boost.detail.sp_counted_base**)count != null)
        {
            ReleaseCountedBase(*(boost.detail.sp_counted_base**)count);
        }
    }

    /// <summary>
    /// Same release as SharedPtrPrimary_Destroy, with the count also at byte 4.
    /// </summary>
    internal static unsafe void SharedPtrSecondary_Destroy(boost.SharedPtrSecondary* pointer)
    {
        boost.detail.shared_count* count = (boost.detail.shared_count*)((byte*)pointer + 4);
        if (*(boost.detail.sp_counted_base**)count != null)
        {
            ReleaseCountedBase(*(boost.detail.sp_counted_base**)count);
        }
    }

    /// <summary>
    /// Every splash-screen call here goes through this shared singleton.
    /// </summary>
    internal static TormeraComponents.IRSSplashScreen GetSplashScreen()
    {
        return TormeraComponents.Utils.SplashScreenHelper.Instance;
    }

    internal static unsafe void Manager_SetSplashSubText(TormeraManagerImpl* manager, ATL.CStringW* subText)
    {
        // The native wide string is copied into a new managed string before it is handed to the
        // splash screen.
        GetSplashScreen().splashSubText(new string(CStringGetString((ATL.CSimpleStringW*)subText)));
    }

    internal static unsafe void Manager_CloseApplication(TormeraManagerImpl* manager)
    {
        // Dereferences the kernel root at byte 200, so the root must already be assigned a kernel
        // object or the call fails on a null target.
        ManagedKernelRoot_Arrow((GcRootManagedKernel*)((byte*)manager + 200)).invokeCloseApplication();
    }

    internal static unsafe void Manager_MinimizeOrRestoreMainWnd(TormeraManagerImpl* manager, [MarshalAs(UnmanagedType.U1)] bool bMinimize)
    {
        // The main-window root at byte 204 is dereferenced without a null check, unlike
        // Manager_SwitchTab. The window method named here is asynchronous.
        MainWndRoot_Arrow((GcRootMainWnd*)((byte*)manager + 204)).MinimizeOrRestoreMainWndAsync(bMinimize);
    }

    internal static unsafe void Manager_MoveMainWndToBottomRight(TormeraManagerImpl* manager)
    {
        MainWndRoot_Arrow((GcRootMainWnd*)((byte*)manager + 204)).MoveMainWndToBottomRightAsync();
    }

    /// <summary>
    /// Each component getter reads a pointer stored at a fixed byte offset. These slots run from 96
    /// to 152 and from 172 to 196 in steps of 4.
    /// </summary>
    internal static unsafe IConverter* Manager_GetConverter(TormeraManagerImpl* manager)
    {
        return *(IConverter**)((byte*)manager + 96);
    }

    /// <summary>
    /// The converter is stored only when the HasConvert flag on the info singleton is set;
    /// otherwise the call does nothing. Like every setter here, it writes at the slot offset minus
    /// 4, so the slot written is 4 bytes before the one Manager_GetConverter reads through the same
    /// pointer.
    /// </summary>
    internal static unsafe void Manager_SetConverter(TormeraManagerImpl* manager, IConverter* converter)
    {
        if (TormeraComponents.TormeraInfo.Instance.HasConvert)
        {
            *(IConverter**)((byte*)manager - 4 + 96) = converter;
        }
    }

    internal static unsafe IScreenCapture* Manager_GetScreenCapture(TormeraManagerImpl* manager)
    {
        return *(IScreenCapture**)((byte*)manager + 100);
    }

    /// <summary>
    /// Writes at manager + 96, which is 4 bytes before the slot Manager_GetScreenCapture reads
    /// through the same pointer.
    /// </summary>
    internal static unsafe void Manager_SetScreenCapture(TormeraManagerImpl* manager, IScreenCapture* screenCapture)
    {
        *(IScreenCapture**)((byte*)manager - 4 + 100) = screenCapture;
    }

    internal static unsafe IHookingVideoRecorder* Manager_GetHookingVideoRecorder(TormeraManagerImpl* manager)
    {
        return *(IHookingVideoRecorder**)((byte*)manager + 104);
    }

    internal static unsafe void Manager_SetHookingVideoRecorder(TormeraManagerImpl* manager, IHookingVideoRecorder* recorder)
    {
        *(IHookingVideoRecorder**)((byte*)manager - 4 + 104) = recorder;
    }

    internal static unsafe IConverterOptionsHelper* Manager_GetConverterOptionsHelper(TormeraManagerImpl* manager)
    {
        return *(IConverterOptionsHelper**)((byte*)manager + 108);
    }

    /// <summary>
    /// Like Manager_SetConverter, this does nothing unless the HasConvert flag is set.
    /// </summary>
    internal static unsafe void Manager_SetConverterOptionsHelper(TormeraManagerImpl* manager, IConverterOptionsHelper* helper)
    {
        if (TormeraComponents.TormeraInfo.Instance.HasConvert)
        {
            *(IConverterOptionsHelper**)((byte*)manager - 4 + 108) = helper;
        }
    }

    internal static unsafe IDVDRecorder* Manager_GetDVDRecorder(TormeraManagerImpl* manager)
    {
        return *(IDVDRecorder**)((byte*)manager + 112);
    }

    internal static unsafe void Manager_SetDVDRecorder(TormeraManagerImpl* manager, IDVDRecorder* pIDVDRecorder)
    {
        *(IDVDRecorder**)((byte*)manager - 4 + 112) = pIDVDRecorder;
    }

    internal static unsafe IPodcast* Manager_GetPodcast(TormeraManagerImpl* manager)
    {
        return *(IPodcast**)((byte*)manager + 116);
    }

    internal static unsafe void Manager_SetPodcast(TormeraManagerImpl* manager, IPodcast* podcast)
    {
        *(IPodcast**)((byte*)manager - 4 + 116) = podcast;
    }

    internal static unsafe IMusicOrganizerNative* Manager_GetMusicOrganizer(TormeraManagerImpl* manager)
    {
        return *(IMusicOrganizerNative**)((byte*)manager + 120);
    }

    internal static unsafe void Manager_SetMusicOrganizer(TormeraManagerImpl* manager, IMusicOrganizerNative* musicOrganizer)
    {
        *(IMusicOrganizerNative**)((byte*)manager - 4 + 120) = musicOrganizer;
    }

    internal static unsafe IPostProcessingQueue* Manager_GetPostProcessingQueue(TormeraManagerImpl* manager)
    {
        return *(IPostProcessingQueue**)((byte*)manager + 124);
    }

    internal static unsafe void Manager_SetPostProcessingQueue(TormeraManagerImpl* manager, IPostProcessingQueue* queue)
    {
        *(IPostProcessingQueue**)((byte*)manager - 4 + 124) = queue;
    }

    internal static unsafe IEncoderFactory* Manager_GetEncoderFactory(TormeraManagerImpl* manager)
    {
        return *(IEncoderFactory**)((byte*)manager + 128);
    }

    internal static unsafe void Manager_SetEncoderFactory(TormeraManagerImpl* manager, IEncoderFactory* encoderFactory)
    {
        *(IEncoderFactory**)((byte*)manager - 4 + 128) = encoderFactory;
    }

    internal static unsafe IEncodingProfiles* Manager_GetEncodingProfiles(TormeraManagerImpl* manager)
    {
        return *(IEncodingProfiles**)((byte*)manager + 132);
    }

    internal static unsafe void Manager_SetEncodingProfiles(TormeraManagerImpl* manager, IEncodingProfiles* encodingProfiles)
    {
        *(IEncodingProfiles**)((byte*)manager - 4 + 132) = encodingProfiles;
    }

    internal static unsafe INegativeFilter* Manager_GetNegativeFilter(TormeraManagerImpl* manager)
    {
        return *(INegativeFilter**)((byte*)manager + 136);
    }

    internal static unsafe void Manager_SetNegativeFilter(TormeraManagerImpl* manager, INegativeFilter* negativeFilter)
    {
        *(INegativeFilter**)((byte*)manager - 4 + 136) = negativeFilter;
    }

    internal static unsafe ITormeraAutotagger* Manager_GetAutotagger(TormeraManagerImpl* manager)
    {
        return *(ITormeraAutotagger**)((byte*)manager + 140);
    }

    internal static unsafe void Manager_SetAutotagger(TormeraManagerImpl* manager, ITormeraAutotagger* autotagger)
    {
        *(ITormeraAutotagger**)((byte*)manager - 4 + 140) = autotagger;
    }

    internal static unsafe IGlobalPlayer* Manager_GetGlobalPlayer(TormeraManagerImpl* manager)
    {
        return *(IGlobalPlayer**)((byte*)manager + 144);
    }

    internal static unsafe void Manager_SetGlobalPlayer(TormeraManagerImpl* manager, IGlobalPlayer* globalPlayer)
    {
        *(IGlobalPlayer**)((byte*)manager - 4 + 144) = globalPlayer;
    }

    internal static unsafe IJobSectionManager* Manager_GetJobSectionManager(TormeraManagerImpl* manager)
    {
        return *(IJobSectionManager**)((byte*)manager + 148);
    }

    internal static unsafe void Manager_SetJobSectionManager(TormeraManagerImpl* manager, IJobSectionManager* jobSectionManager)
    {
        *(IJobSectionManager**)((byte*)manager - 4 + 148) = jobSectionManager;
    }

    internal static unsafe ICOMediator* Manager_GetCOMediator(TormeraManagerImpl* manager)
    {
        return *(ICOMediator**)((byte*)manager + 152);
    }

    internal static unsafe void Manager_SetCOMediator(TormeraManagerImpl* manager, ICOMediator* mediator)
    {
        *(ICOMediator**)((byte*)manager - 4 + 152) = mediator;
    }

    /// <summary>
    /// The capture core slot at 172 starts the second run of component slots after a gap from 156
    /// to 168.
    /// </summary>
    internal static unsafe ICaptureCore* Manager_GetCaptureCore(TormeraManagerImpl* manager)
    {
        return *(ICaptureCore**)((byte*)manager + 172);
    }

    internal static unsafe void Manager_SetCaptureCore(TormeraManagerImpl* manager, ICaptureCore* captureCore)
    {
        *(ICaptureCore**)((byte*)manager - 4 + 172) = captureCore;
    }

    internal static unsafe IHookEngine* Manager_GetHookEngine(TormeraManagerImpl* manager)
    {
        return *(IHookEngine**)((byte*)manager + 176);
    }

    internal static unsafe void Manager_SetHookEngine(TormeraManagerImpl* manager, IHookEngine* hookEngine)
    {
        *(IHookEngine**)((byte*)manager - 4 + 176) = hookEngine;
    }

    /// <summary>
    /// Returns the address of an options object embedded at byte 216, not a pointer stored there,
    /// so the result lives exactly as long as the manager.
    /// </summary>
    internal static unsafe IOptions* Manager_GetOptions(TormeraManagerImpl* manager)
    {
        return (IOptions*)((byte*)manager + 216);
    }

    internal static unsafe ITormeraHelp* Manager_GetHelp(TormeraManagerImpl* manager)
    {
        return *(ITormeraHelp**)((byte*)manager + 180);
    }

    internal static unsafe void Manager_SetHelp(TormeraManagerImpl* manager, ITormeraHelp* help)
    {
        *(ITormeraHelp**)((byte*)manager - 4 + 180) = help;
    }

    internal static unsafe IFingerprintManager* Manager_GetFingerprintManager(TormeraManagerImpl* manager)
    {
        return *(IFingerprintManager**)((byte*)manager + 184);
    }

    internal static unsafe void Manager_SetFingerprintManager(TormeraManagerImpl* manager, IFingerprintManager* fingerprintManager)
    {
        *(IFingerprintManager**)((byte*)manager - 4 + 184) = fingerprintManager;
    }

    internal static unsafe IDriverOnDemandManager* Manager_GetDriverOnDemandManager(TormeraManagerImpl* manager)
    {
        return *(IDriverOnDemandManager**)((byte*)manager + 188);
    }

    internal static unsafe void Manager_SetDriverOnDemandManager(TormeraManagerImpl* manager, IDriverOnDemandManager* driverManager)
    {
        *(IDriverOnDemandManager**)((byte*)manager - 4 + 188) = driverManager;
    }

    internal static unsafe ISystemDefaultPlaybackDevice* Manager_GetSystemDefaultPlaybackDevice(TormeraManagerImpl* manager)
    {
        return *(ISystemDefaultPlaybackDevice**)((byte*)manager + 192);
    }

    internal static unsafe void Manager_SetSystemDefaultPlaybackDevice(TormeraManagerImpl* manager, ISystemDefaultPlaybackDevice* playbackDevice)
    {
        *(ISystemDefaultPlaybackDevice**)((byte*)manager - 4 + 192) = playbackDevice;
    }

    internal static unsafe ISystemPlaybackDeviceEnabler* Manager_GetSystemPlaybackDeviceEnabler(TormeraManagerImpl* manager)
    {
        return *(ISystemPlaybackDeviceEnabler**)((byte*)manager + 196);
    }

    internal static unsafe void Manager_SetSystemPlaybackDeviceEnabler(TormeraManagerImpl* manager, ISystemPlaybackDeviceEnabler* enabler)
    {
        *(ISystemPlaybackDeviceEnabler**)((byte*)manager - 4 + 196) = enabler;
    }

    /// <summary>
    /// The main-window root is checked first, so switching tabs before a window is assigned is
    /// ignored. The integer is cast straight to the tab enum without a range check.
    /// </summary>
    internal static unsafe void Manager_SwitchTab(TormeraManagerImpl* manager, int tabSelection)
    {
        if (MainWndRoot_Value((GcRootMainWnd*)((byte*)manager + 204)) != null)
        {
            MainWndRoot_Arrow((GcRootMainWnd*)((byte*)manager + 204)).switchTab((ManagedInterfaces.TormeraTabViews)tabSelection, true, false, true);
        }
    }

    /// <summary>
    /// Always returns false, so no critical operation is ever vetoed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Manager_VetoCriticalOperation(TormeraManagerImpl* manager, CriticalOperations.EType coType)
    {
        return false;
    }

    internal static unsafe void Manager_OnCriticalOperationStarted(TormeraManagerImpl* manager, CriticalOperations.EType coType)
    {
        // Reads the main-window root at manager + 196, eight bytes before the offset 204 used by
        // the other main-window members. The background rotation is paused while the operation
        // runs, and Manager_OnCriticalOperationFinished resumes it.
        MainWndRoot_Arrow((GcRootMainWnd*)((byte*)manager - 8 + 204)).PauseRotatingBackgrounds();
    }

    internal static unsafe void Manager_OnCriticalOperationFinished(TormeraManagerImpl* manager, CriticalOperations.EType coType)
    {
        MainWndRoot_Arrow((GcRootMainWnd*)((byte*)manager - 8 + 204)).UnPauseRotatingBackgrounds();
    }

    internal static unsafe HICON__* Manager_GetAppIcon(TormeraManagerImpl* manager)
    {
        // The returned HICON belongs to the managed Icon and stays valid only while that icon is
        // alive and not disposed.
        System.Drawing.Icon icon = TormeraComponents.TormeraInfo.Instance.AppIconForUnmanagedDialogs;
        if (icon != null)
        {
            return (HICON__*)icon.Handle.ToPointer();
        }
        // Returns null when no icon is configured.
        return null;
    }

    /// <summary>
    /// Same body as MainWndRoot_Value: both return the handle's target, which is null if nothing
    /// has been assigned.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe TormeraComponents.MainWndBase MainWndRoot_Arrow(GcRootMainWnd* root)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        return (TormeraComponents.MainWndBase)handle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe TormeraComponents.MainWndBase MainWndRoot_Value(GcRootMainWnd* root)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        return (TormeraComponents.MainWndBase)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void MainWndRoot_Destroy(GcRootMainWnd* root)
    {
        // Frees the handle, then zeroes the slot so the window object can be collected.
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        handle.Free();
        *(IntPtr*)root = IntPtr.Zero;
    }

    /// <summary>
    /// Allocates a strong handle with a null target; MainWndRoot_Assign sets the window later.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe GcRootMainWnd* MainWndRoot_Construct(GcRootMainWnd* root)
    {
        *(IntPtr*)root = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return root;
    }

    /// <summary>
    /// Casts the handle target to the kernel type; an unassigned root yields null.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe SyvoNix.ManagedKernel ManagedKernelRoot_Arrow(GcRootManagedKernel* root)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        return (SyvoNix.ManagedKernel)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void ManagedKernelRoot_Destroy(GcRootManagedKernel* root)
    {
        // Releases the handle that keeps the kernel object alive and zeroes the slot.
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        handle.Free();
        *(IntPtr*)root = IntPtr.Zero;
    }

    internal static unsafe void CompatibilityModeDlg_UpdateCheckbox(CCompatibilityModeDlg* dialog)
    {
        // The dialog's flag byte at 156 becomes the checked state, 1 or 0, of task-dialog item
        // 101.
        int isChecked = *((byte*)dialog + 156) != 0 ? 1 : 0;
        TaskDialogSetItemState((CXTaskDialog*)dialog, 101, isChecked);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isCodecFeature(ManagedInterfaces.EnumTormeraFeatures feature)
    {
        // Codec features occupy values 700 through 799. For example, 700 and 799 return true,
        // while 699 and 800 return false.
        return 700 <= (int)feature && (int)feature < 800;
    }

    /// <summary>
    /// The vector stores its first element pointer at byte 0 and its last element pointer at byte
    /// 4. These helpers copy one of them into the caller-supplied iterator and return it.
    /// </summary>
    internal static unsafe std.EntryVectorIterator* EntryVector_End(std.EntryVector* vector, std.EntryVectorIterator* result)
    {
        *(std.EntryVectorValue**)result = *(std.EntryVectorValue**)((byte*)vector + 4);
        return result;
    }

    internal static unsafe std.EntryVectorIterator* EntryVector_Begin(std.EntryVector* vector, std.EntryVectorIterator* result)
    {
        *(std.EntryVectorValue**)result = *(std.EntryVectorValue**)vector;
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe GcRootLicenseListener* LicenseListenerRoot_Assign(GcRootLicenseListener* root, TormeraComponents.IRSManagedLicenseManagerListener target)
    {
        // Replaces the target of an existing handle in place, so the root must already be
        // constructed.
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        handle.Target = target;
        return root;
    }

    internal static unsafe void LicenseInfoVector_Destroy(std.LicenseInfoVector* vector)
    {
        LicenseInfoVector_Tidy(vector);
    }

    /// <summary>
    /// Destroys each 24-byte element from first to last, then frees the whole storage. Capacity
    /// comes from the end-of-storage pointer at byte 8; for example, 72 bytes of storage gives a
    /// capacity of 3. All three pointers are then nulled, so a second call finds null and does
    /// nothing.
    /// </summary>
    internal static unsafe void LicenseInfoVector_Tidy(std.LicenseInfoVector* vector)
    {
        if (*(SRSLicenseInfo**)vector != null)
        {
            SRSLicenseInfo* first = *(SRSLicenseInfo**)vector;
            SRSLicenseInfo* last = *(SRSLicenseInfo**)((byte*)vector + 4);
            for (SRSLicenseInfo* item = first; item != last; item = (SRSLicenseInfo*)((byte*)item + 24))
            {
                LicenseInfo_Destroy(item, 0u);
            }
            uint capacity = (uint)((*(byte**)((byte*)vector + 8) - *(byte**)vector) / 24);
            Deallocate(*(SRSLicenseInfo**)vector, capacity, 24u);
            *(SRSLicenseInfo**)vector = null;
            *(SRSLicenseInfo**)((byte*)vector + 4) = null;
            *(SRSLicenseInfo**)((byte*)vector + 8) = null;
        }
    }

    internal static unsafe void ResString_Destroy(CResString* resString)
    {
        // The resource string is treated as a wide string whose storage is released directly.
        CStringDestroy((ATL.CStringW*)resString);
    }

    internal static unsafe void SharedPtrListed_Destroy(boost.SharedPtrListed* pointer)
    {
        // Releases the reference count at byte 4 only when it is non-null.
        boost.detail.shared_count* count = (boost.detail.shared_count*)((byte*)pointer + 4);
        if (*(boost.detail.sp_counted_base**)count != null)
        {
            ReleaseCountedBase(*(boost.detail.sp_counted_base**)count);
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe GcRootMainWnd* MainWndRoot_Assign(GcRootMainWnd* root, TormeraComponents.MainWndBase target)
    {
        // The root must already be constructed; this only changes which window the existing handle
        // references.
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        handle.Target = target;
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe GcRootManagedKernel* ManagedKernelRoot_Assign(GcRootManagedKernel* root, SyvoNix.ManagedKernel target)
    {
        // Changes the target of the existing kernel handle in place.
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)root);
        handle.Target = target;
        return root;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe GcRootManagedKernel* ManagedKernelRoot_Construct(GcRootManagedKernel* root)
    {
        *(IntPtr*)root = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return root;
    }

    /// <summary>
    /// The list's first field is its head sentinel node, which is also its end position.
    /// </summary>
    internal static unsafe std.SharedPtrListIterator* SharedPtrList_End(std.SharedPtrList* list, std.SharedPtrListIterator* result)
    {
        *(std.SharedPtrListNode**)result = *(std.SharedPtrListNode**)list;
        return result;
    }

    internal static unsafe void SharedPtrListAlloc_FreeHead(std.SharedPtrListAlloc* alloc)
    {
        // Frees only the 16-byte head node, without touching any value in it.
        Deallocate(*(std.SharedPtrListNode**)alloc, 1u, 16u);
    }

    internal static unsafe void StringMapAlloc_FreeHead(std.StringMapAlloc* alloc)
    {
        // Frees only the 24-byte map head node.
        Deallocate(*(std.StringMapNode**)alloc, 1u, 24u);
    }

    /// <summary>
    /// Clears the head and size fields, then allocates a sentinel node with null links and stores
    /// it as the head, so an empty list still has one node.
    /// </summary>
    internal static unsafe std.SharedPtrListVal* SharedPtrListVal_Construct(std.SharedPtrListVal* val)
    {
        *(std.SharedPtrListNode**)val = null;
        *(int*)((byte*)val + 4) = 0;
        *(std.SharedPtrListNode**)val = BuyListNode(val, null, null);
        return val;
    }

    internal static unsafe std.StringMapIterator* StringMapTree_End(std.StringMapTree* tree, std.StringMapIterator* result)
    {
        *(std.StringMapNode**)result = *(std.StringMapNode**)tree;
        return result;
    }

    /// <summary>
    /// Releases the shared pointer stored in the node at byte 8, then frees the 16-byte node.
    /// </summary>
    internal static unsafe void SharedPtrListAlloc_FreeNode(std.SharedPtrListAlloc* alloc, std.SharedPtrListNode* node)
    {
        boost.SharedPtrListed* value = (boost.SharedPtrListed*)((byte*)node + 8);
        boost.detail.shared_count* count = (boost.detail.shared_count*)((byte*)value + 4);
        if (*(boost.detail.sp_counted_base**)count != null)
        {
            ReleaseCountedBase(*(boost.detail.sp_counted_base**)count);
        }
        Deallocate(node, 1u, 16u);
    }

    /// <summary>
    /// Frees a subtree. Each pass recurses into the subtree linked at byte 8, moves on along the
    /// link at byte 0, then destroys the string at byte 20 and frees the 24-byte node. The loop
    /// stops on a node whose byte 13 is nonzero, which marks the sentinel.
    /// </summary>
    internal static unsafe void StringMapTree_Erase(std.StringMapTree* tree, std.StringMapNode* rootNode)
    {
        std.StringMapNode* node = rootNode;
        while (*((sbyte*)node + 13) == 0)
        {
            StringMapTree_Erase(tree, *(std.StringMapNode**)((byte*)node + 8));
            node = *(std.StringMapNode**)node;
            std.StringMapPair* pair = (std.StringMapPair*)((byte*)rootNode + 16);
            CStringDestroy((ATL.CStringW*)((byte*)pair + 4));
            Deallocate(rootNode, 1u, 24u);
            rootNode = node;
        }
    }

    internal static unsafe void CommandLineArray_Serialize(CommandLineArray* array, CArchive* ar)
    {
        // When storing, the element count at byte 8 is written first. When loading, the count is
        // read and the array is resized before any elements arrive, so the element copy that
        // follows has room.
        if ((*(int*)((byte*)ar + 24) & ArchiveLoadMode) == 0)
        {
            ArchiveWriteCount(ar, (uint)*(int*)((byte*)array + 8));
        }
        else
        {
            uint count = ArchiveReadCount(ar);
            CommandLineArray_SetSize(array, (int)count, -1);
        }
        // The element data pointer at byte 4 is read after any resize, so a load copies into the
        // newly sized storage.
        SerializeCommandLines(ar, *(CTormeraCmdLineParser.CommandLine***)((byte*)array + 4), *(int*)((byte*)array + 8));
    }

    /// <summary>
    /// Same chunked raw-pointer copy as SerializeJobSectionListeners, with 4 bytes per command-line
    /// pointer.
    /// </summary>
    internal static unsafe void SerializeCommandLines(CArchive* ar, CTormeraCmdLineParser.CommandLine** pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }
        uint remaining = (uint)nCount;
        CTormeraCmdLineParser.CommandLine** current = pElements;
        if ((*(int*)((byte*)ar + 24) & ArchiveLoadMode) == 0)
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < MaxArchiveChunk ? remaining : MaxArchiveChunk;
                ArchiveWrite(ar, current, chunk * 4u);
                remaining -= chunk;
                current = (CTormeraCmdLineParser.CommandLine**)((byte*)current + chunk * 4u);
            }
        }
        else
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < MaxArchiveChunk ? remaining : MaxArchiveChunk;
                uint bytes = chunk * 4u;
                if (ArchiveRead(ar, current, bytes) != bytes)
                {
                    AfxThrowArchiveException(ArchiveEndOfFile, null);
                }
                remaining -= chunk;
                current = (CTormeraCmdLineParser.CommandLine**)((byte*)current + bytes);
            }
        }
    }

    /// <summary>
    /// Writes a string value whose byte count includes the terminating null. For example, "abc" has
    /// a length of 3, giving (3 + 1) * 2 = 8 bytes. The result is the registry call's status code.
    /// </summary>
    internal static unsafe int RegKey_SetStringValue(ATL.CRegKey* key, char* pszValueName, char* pszValue, uint dwType)
    {
        if (pszValue == null)
        {
            return ErrorInvalidData;
        }
        char* end = pszValue;
        // Scans to the terminating null to get the length in characters.
        while (*end != '\0')
        {
            end++;
        }
        uint length = (uint)(end - pszValue);
        return RegSetValueExW(*(HKEY__**)key, pszValueName, 0u, dwType, (byte*)pszValue, (length + 1u) * 2u);
    }

    /// <summary>
    /// Closes and clears the key handle only if one is open, but always clears the field at byte 4.
    /// </summary>
    internal static unsafe void RegKey_Close(ATL.CRegKey* key)
    {
        if (*(HKEY__**)key != null)
        {
            RegCloseKey(*(HKEY__**)key);
            *(HKEY__**)key = null;
        }
        *(void**)((byte*)key + 4) = null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EqualizersManager_ProcessAirplayBuffer(CEqualizersManager* manager, byte* pData, int dwLen)
    {
        // Copies dwLen bytes into a managed array before the buffer processor singleton gets it. A
        // zero length passes an empty array, and a negative length makes the array allocation
        // throw.
        byte[] buffer = new byte[dwLen];
        for (int i = 0; i < dwLen; i++)
        {
            buffer[i] = pData[i];
        }
        return TormeraComponents.AirplayBusinessLogic.Instance.processBuffer(buffer);
    }

    /// <summary>
    /// The end iterator is the list's head sentinel at byte 0.
    /// </summary>
    internal static unsafe std.PointerListIterator* PointerList_End(std.PointerList* list, std.PointerListIterator* result)
    {
        *(std.PointerListNode**)result = *(std.PointerListNode**)list;
        return result;
    }

    internal static unsafe void PointerListAlloc_FreeHead(std.PointerListAlloc* alloc)
    {
        // Frees only the 12-byte head node.
        Deallocate(*(std.PointerListNode**)alloc, 1u, 12u);
    }

    internal static unsafe void RegisterStaticCleanup()
    {
        // Registers StaticCleanup to run when the managed module shuts down.
        _atexit_m(&StaticCleanup);
    }

    /// <summary>
    /// Zeroes all six int fields, then fills them from the current process. Fields 8 and 12,
    /// working set and peak, are not written by ProcessInfo_UpdateFromCurrentProcess.
    /// </summary>
    internal static unsafe ManagedUtilLib.ProcessInfo* ProcessInfo_Construct(ManagedUtilLib.ProcessInfo* info)
    {
        *(int*)info = 0;
        *(int*)((byte*)info + 4) = 0;
        *(int*)((byte*)info + 8) = 0;
        *(int*)((byte*)info + 12) = 0;
        *(int*)((byte*)info + 16) = 0;
        *(int*)((byte*)info + 20) = 0;
        ProcessInfo_UpdateFromCurrentProcess(info);
        ProcessInfo_UpdateCounters(info);
        return info;
    }

    internal static unsafe int ProcessInfo_GetPrivateMemoryKb(ManagedUtilLib.ProcessInfo* info)
    {
        // Private memory in KB, as filled by ProcessInfo_UpdateFromCurrentProcess.
        return *(int*)info;
    }

    internal static unsafe int ProcessInfo_GetVirtualMemoryKb(ManagedUtilLib.ProcessInfo* info)
    {
        return *(int*)((byte*)info + 4);
    }

    internal static unsafe int ProcessInfo_GetWorkingSetKb(ManagedUtilLib.ProcessInfo* info)
    {
        return *(int*)((byte*)info + 8);
    }

    internal static unsafe int ProcessInfo_GetPeakWorkingSetKb(ManagedUtilLib.ProcessInfo* info)
    {
        return *(int*)((byte*)info + 12);
    }

    /// <summary>
    /// Byte figures are turned into KB with truncating division; for example, 1536000 bytes gives
    /// 1500. The thread count is stored at byte 16 and the handle count at byte 20.
    /// </summary>
    internal static unsafe void ProcessInfo_UpdateFromCurrentProcess(ManagedUtilLib.ProcessInfo* info)
    {
        Process process = Process.GetCurrentProcess();
        *(int*)info = (int)(process.PrivateMemorySize64 / 1024L);
        *(int*)((byte*)info + 4) = (int)(process.VirtualMemorySize64 / 1024L);
        *(int*)((byte*)info + 16) = process.Threads.Count;
        *(int*)((byte*)info + 20) = process.HandleCount;
        // Disposes the Process object right away, because its values have already been copied.
        process.Dispose();
    }

    internal static string QueryWmiProperty(string wmiObject, string propertyName)
    {
        // Only class names made of word characters reach the query text, so a name with spaces,
        // quotes or clauses returns N/A without querying.
        if (wmiObject == null || !Regex.IsMatch(wmiObject, @"^\w+$"))
        {
            return WmiNotAvailable;
        }
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Concat("SELECT * FROM ", wmiObject)))
            using (ManagementObjectCollection results = searcher.Get())
            using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = results.GetEnumerator())
            {
                // Only the first returned object is read; any others are ignored.
                if (enumerator.MoveNext())
                {
                    ManagementBaseObject managementObject = enumerator.Current;
                    return managementObject[propertyName].ToString();
                }
            }
        }
        catch (Exception ex)
        {
            LogException(ex);
        }
        return WmiNotAvailable;
    }

    internal static unsafe void Config_SetBool(ATL.CStringW* key, [MarshalAs(UnmanagedType.U1)] bool value)
    {
        // The native key is copied into a managed string before the configuration singleton is
        // updated.
        BelsaTra.BaseServicesNet.Config.Instance.Set(new string(CStringGetString((ATL.CSimpleStringW*)key)), value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Config_IsSet(ATL.CStringW* key)
    {
        // Returns the configuration singleton's answer for the key, converted to a managed string.
        return BelsaTra.BaseServicesNet.Config.Instance.Is(new string(CStringGetString((ATL.CSimpleStringW*)key)));
    }

    /// <summary>
    /// Records whether the module is a DLL at byte 0 and the instance handle at byte 4. When it is
    /// a DLL, InternalDllMain is called with the attach reason and a null reserved argument.
    /// </summary>
    internal static unsafe PostDllMain* PostDllMain_Construct(PostDllMain* postDllMain)
    {
        *(int*)postDllMain = AfxIsModuleDll();
        HINSTANCE__* instance = AfxGetInstanceHandleHelper();
        *(HINSTANCE__**)((byte*)postDllMain + 4) = instance;
        if (*(int*)postDllMain != 0)
        {
            InternalDllMain(instance, DllProcessAttach, null);
        }
        return postDllMain;
    }
}
