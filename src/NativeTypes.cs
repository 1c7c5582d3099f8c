// The native types that Module1 and the kernel reach by pointer, in their 32-bit layouts. Types
// that are only passed along are empty.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// The native manager: a secondary interface at +4 (the setters) and at +8 (critical operations),
/// service pointers at +96 … +196, the ManagedKernel root at +200, the main-window root at +204,
/// the main window's HWND at +208 and the options object embedded at +216.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 228)]
internal struct TormeraManagerImpl
{
    [FieldOffset(220)] public CSkinParsersManager m_SPManager;
    [FieldOffset(224)] public int m_languageModuleId;

    /// <summary>Keeps the language module id for the loaded DLLs.</summary>
    public void SetLanguageInAllDlls(int moduleId)
    {
        m_languageModuleId = moduleId;
    }
}

internal struct IConverter { }
internal struct IScreenCapture { }
internal struct IHookingVideoRecorder { }
internal struct IConverterOptionsHelper { }
internal struct IDVDRecorder { }
internal struct IPodcast { }
internal struct IMusicOrganizerNative { }
internal struct IPostProcessingQueue { }
internal struct IEncoderFactory { }
internal struct IEncodingProfiles { }
internal struct INegativeFilter { }
internal struct ITormeraAutotagger { }
internal struct IGlobalPlayer { }
internal struct IJobSectionManager { }
internal struct ICOMediator { }
internal struct ICaptureCore { }
internal struct IHookEngine { }
internal struct IOptions { }
internal struct ITormeraHelp { }
internal struct IFingerprintManager { }
internal struct IDriverOnDemandManager { }
internal struct ISystemDefaultPlaybackDevice { }
internal struct ISystemPlaybackDeviceEnabler { }
internal struct IJobSectionListener { }
internal struct CSkinParsersManager { }
internal struct CEqualizersManager { }
internal struct CDummyRSConfigListener { }
internal struct CObject { }
internal struct CKernelConfigListener { }
internal struct CTormeraWpfWrapper { }
internal struct CTormeraHelp { }
internal struct CAutotagger { }
internal struct CCOMediator { }
internal struct CDriverOnDemandManager { }
internal struct CFingerprintManager { }
internal struct CJobSectionManager { }
internal struct CLanguageSupport { }
internal struct CSystemWideFlag { }

namespace std
{
    internal struct ConfigKeyList { }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcRootJobLimitLogic { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcRootMainWnd { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcRootManagedKernel { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcRootLicenseListener { }

/// <summary>
/// An MFC list of listener pointers: head +4, tail +8, count +12, free chain +16, block chain +20.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct JobSectionListenerList
{
    /// <summary>Next +0, previous +4, value +8.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct CNode { }
}

/// <summary>An MFC array of command lines: data +4, count +8, capacity +12, grow-by +16.</summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct CommandLineArray { }

internal struct CTormeraCmdLineParser
{
    internal struct CommandLine { }
}

/// <summary>One licence entry: six CStringW fields.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct SRSLicenseInfo { }

namespace ManagedUtilLib
{
    /// <summary>Private memory, virtual memory, working set, peak working set (KB), threads, handles.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct ProcessInfo { }
}

/// <summary>The DLL flag at +0, the instance at +4.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct PostDllMain { }

/// <summary>A CXTaskDialog whose flag byte for the checkbox is at +156.</summary>
[StructLayout(LayoutKind.Sequential, Size = 160)]
internal struct CCompatibilityModeDlg { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct CResString { }

/// <summary>
/// Checks the free space where recordings go (the user's music folder) and reports it through
/// the notification callback at +0 when it is below the threshold.
/// </summary>
internal unsafe struct CTormeraDiskSpaceChecker
{
    internal static long s_lowSpaceThreshold = 1L << 30;

    private IntPtr m_onDiskSpaceNotification;

    internal static CTormeraDiskSpaceChecker* Create(OnDiskSpaceNotificationDelegate onDiskSpaceNotification)
    {
        CTormeraDiskSpaceChecker* checker = (CTormeraDiskSpaceChecker*)Marshal.AllocHGlobal(sizeof(CTormeraDiskSpaceChecker));
        checker->m_onDiskSpaceNotification = Marshal.GetFunctionPointerForDelegate(onDiskSpaceNotification);
        return checker;
    }

    public void OnFolderListChange()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        DriveInfo drive = DriveInfo.GetDrives().Where(d => folder.StartsWith(d.Name)).OrderBy(d => d.Name.Length).Last();
        long free = drive.AvailableFreeSpace;
        if (free < s_lowSpaceThreshold)
        {
            Marshal.GetDelegateForFunctionPointer<OnDiskSpaceNotificationDelegate>(m_onDiskSpaceNotification)(
                $"Low disk space: {free / (1024 * 1024)} MB free on {drive.Name}, where recordings go to {folder}.");
        }
    }
}
