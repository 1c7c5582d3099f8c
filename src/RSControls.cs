/*
 * Holds a flag for XP-style scaling and a test for the XP-era Windows versions.
 */
using System;

namespace RSControls
{
    public static class GUIUtils
    {
        public static bool useWinXpStyleScaling;

        /// <summary>True only on Windows NT 5.1 and 5.2.</summary>
        public static bool IsWinXp()
        {
            OperatingSystem os = Environment.OSVersion;
            // Version 5.1 is XP and 5.2 is XP x64 or Server 2003, so 5.1 gives true and 6.1 gives
            // false.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && (os.Version.Minor == 1 || os.Version.Minor == 2);
        }
    }
}
