// Stand-in for the WPF main window, which doesn't run here. It records each request that the
// kernel and Module1 make, and offers a fixed set of zoom factors. Its handle stands in for the
// window's HWND.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ManagedInterfaces;
using TormeraComponents.Classes;

namespace TormeraComponents
{
    public class MainWnd : MainWndBase
    {
        internal readonly IntPtr Handle;
        internal readonly List<string> shownDialogs = new List<string>();
        internal bool minimized;
        internal bool movedToBottomRight;
        internal TormeraTabViews currentTab;
        internal int backgroundsPauseDepth;

        public MainWnd()
        {
            Handle = GCHandle.ToIntPtr(GCHandle.Alloc(this, GCHandleType.Weak));
        }

        public override void MinimizeOrRestoreMainWndAsync(bool minimize)
        {
            minimized = minimize;
        }

        public override void MoveMainWndToBottomRightAsync()
        {
            movedToBottomRight = true;
        }

        public override void switchTab(TormeraTabViews tab, bool bringToFront, bool keepSubView, bool animate)
        {
            currentTab = tab;
        }

        public override void PauseRotatingBackgrounds()
        {
            backgroundsPauseDepth++;
        }

        public override void UnPauseRotatingBackgrounds()
        {
            backgroundsPauseDepth--;
        }

        public void showStationsRestrictionsDialog()
        {
            shownDialogs.Add(nameof(showStationsRestrictionsDialog));
        }

        public void showFilterSettingsAdvancedDialog()
        {
            shownDialogs.Add(nameof(showFilterSettingsAdvancedDialog));
        }

        public List<ZoomFactorStrings> getZoomFactorList()
        {
            return new List<ZoomFactorStrings>
            {
                new ZoomFactorStrings("100 %", "1.0"),
                new ZoomFactorStrings("125 %", "1.25"),
                new ZoomFactorStrings("150 %", "1.5"),
            };
        }
    }
}
