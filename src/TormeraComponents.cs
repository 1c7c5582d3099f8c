/*
 * Defines the shared component contracts and several process-wide singletons. The edition flags
 * are read from App.config and the icon from the assembly's resources. Other singletons queue
 * audio buffers for AirPlay, build the skin list from folders beside the assembly and keep the
 * splash window's sub text. The file also defines name/value pairs for skins and zoom factors, and
 * a list of pending auto-rip replace suggestions. Each singleton is created on first use of its
 * class and kept for the life of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using ManagedInterfaces;
using TormeraComponents.Classes;

namespace TormeraComponents
{
    public interface IRSSplashScreen
    {
        void splashSubText(string text);
    }

    public interface IRSManagedLicenseManagerListener
    {
        void OnLicenseChanged();
    }

    public interface ITormeraComponent
    {
    }

    public interface IEqualizerBusinessLogic
    {
    }

    public class EqualizerDataModel
    {
    }

    /// <summary>The edition and the icon of the program. The edition comes from App.config.</summary>
    public class TormeraInfo
    {
        public static TormeraInfo Instance { get; } = new TormeraInfo();

        /// <summary>
        /// Read once, when Instance is first built, so a later change to App.config takes effect
        /// only after a restart; internal code can still overwrite the value.
        /// </summary>
        public bool HasConvert { get; internal set; } = Setting(nameof(HasConvert), true);
        public bool IsTormeraTVPlayer { get; internal set; } = Setting(nameof(IsTormeraTVPlayer), false);
        /// <summary>
        /// If no resource is named Tormera.ico, GetManifestResourceStream returns null, the Icon
        /// constructor throws and initialising TormeraInfo fails.
        /// </summary>
        public Icon AppIconForUnmanagedDialogs { get; } = new Icon(typeof(TormeraInfo).Assembly.GetManifestResourceStream("Tormera.ico"));

        /// <summary>A key that is absent, or not true or false, gives the full edition's value.</summary>
        private static bool Setting(string key, bool fullEdition)
        {
            // bool.TryParse ignores case and surrounding spaces, so "True" and " false " count,
            // while "1", "yes" and an empty value fall back. An absent HasConvert gives true; an
            // absent IsTormeraTVPlayer gives false.
            return bool.TryParse(ConfigurationManager.AppSettings[key], out bool value) ? value : fullEdition;
        }
    }

    /// <summary>The base of the WPF main window.</summary>
    public abstract class MainWndBase
    {
        public abstract void MinimizeOrRestoreMainWndAsync(bool minimize);
        public abstract void MoveMainWndToBottomRightAsync();
        public abstract void switchTab(TormeraTabViews tab, bool bringToFront, bool keepSubView, bool animate);
        public abstract void PauseRotatingBackgrounds();
        public abstract void UnPauseRotatingBackgrounds();
    }

    /// <summary>Queues the equalized audio for the AirPlay sender.</summary>
    public class AirplayBusinessLogic
    {
        public static AirplayBusinessLogic Instance { get; } = new AirplayBusinessLogic();

        /// <summary>
        /// Concurrent, so producers can enqueue while the sender dequeues. Buffers are queued by
        /// reference, not copied, so a caller that reuses its array changes the queued data.
        /// </summary>
        internal readonly ConcurrentQueue<byte[]> pendingBuffers = new ConcurrentQueue<byte[]>();

        /// <summary>Takes a buffer with data; an empty one is not taken.</summary>
        public bool processBuffer(byte[] buffer)
        {
            // A null buffer throws NullReferenceException here instead of returning false.
            if (buffer.Length == 0)
            {
                return false;
            }
            pendingBuffers.Enqueue(buffer);
            return true;
        }
    }

    public class TormeraView
    {
        public static TormeraView Instance { get; } = new TormeraView();

        /// <summary>One entry for each folder under the program's Skins folder.</summary>
        public List<SkinFrameStrings> getAvailableSkinList()
        {
            // Resolved next to the assembly file, not the working directory.
            string skins = Path.Combine(Path.GetDirectoryName(typeof(TormeraView).Assembly.Location), "Skins");
            if (!Directory.Exists(skins))
            {
                return new List<SkinFrameStrings>();
            }
            // Sorted by full path with the current culture's string order. Each Name is the
            // folder's last segment, so ...\Skins\Dark gives "Dark".
            return Directory.GetDirectories(skins).OrderBy(folder => folder).Select(folder => new SkinFrameStrings(Path.GetFileName(folder), folder)).ToList();
        }
    }

    namespace Utils
    {
        /// <summary>Keeps the sub text that the splash window shows.</summary>
        public class SplashScreenHelper : IRSSplashScreen
        {
            public static SplashScreenHelper Instance { get; } = new SplashScreenHelper();

            public string SubText { get; private set; }

            public void splashSubText(string text)
            {
                SubText = text;
            }
        }
    }

    namespace Classes
    {
        public class SkinFrameStrings
        {
            public string Name { get; }
            public string Folder { get; }

            public SkinFrameStrings(string name, string folder)
            {
                Name = name;
                Folder = folder;
            }
        }

        public class ZoomFactorStrings
        {
            public string Name { get; }
            public string Factor { get; }

            public ZoomFactorStrings(string name, string factor)
            {
                Name = name;
                Factor = factor;
            }
        }
    }

    namespace AutoRipContext
    {
        public class RTBusinessLogic
        {
            /// <summary>
            /// Suggestions build up in call order; nothing here removes them.
            /// </summary>
            internal readonly List<string> pendingReplaceSuggestions = new List<string>();

            public void TestReplaceSuggestion()
            {
                // Queues a fixed sample title, so each call adds another copy.
                SuggestReplace("Test Artist - Test Song");
            }

            private void SuggestReplace(string song)
            {
                pendingReplaceSuggestions.Add(song);
            }
        }
    }
}
