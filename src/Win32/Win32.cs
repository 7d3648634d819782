/*
 * Interop declarations for user32. Three structures with sequential layout (RECT, MONITORINFO,
 * MENUITEMINFO) are passed by ref to four functions. These find the monitor nearest a rectangle,
 * read that monitor's bounds and work area, read the primary work area and query a menu item.
 * Structures that carry cbSize must have it set to their marshalled size before the call.
 */
using System;
using System.Runtime.InteropServices;

namespace OSIsoft.AFModeler.Win32
{
    /// <summary>
    /// Win32 RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// Win32 MONITORINFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MONITORINFO
    {
        /// <summary>
        /// Set to Marshal.SizeOf(typeof(MONITORINFO)) before GetMonitorInfo; rcMonitor receives the
        /// full monitor bounds and rcWork the part not covered by the taskbar.
        /// </summary>
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Win32 MENUITEMINFO (fMask is named mask).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MENUITEMINFO
    {
        public uint cbSize;
        public uint mask;
        public uint fType;
        public uint fState;
        public uint wID;
        public IntPtr hSubMenu;
        public IntPtr hbmpChecked;
        public IntPtr hbmpUnchecked;
        public IntPtr dwItemData;
        public IntPtr dwTypeData;
        public uint cch;
        public IntPtr hbmpItem;
    }

    /// <summary>
    /// The user32 calls the docked windows use to place themselves.
    /// </summary>
    internal static class User32
    {
        /// <summary>
        /// With this flag MonitorFromRect returns the nearest monitor even for a rectangle that
        /// lies off every screen.
        /// </summary>
        internal const uint MONITOR_DEFAULTTONEAREST = 2;
        internal const uint SPI_GETWORKAREA = 0x0030;

        [DllImport("user32.dll")]
        internal static extern uint MonitorFromRect(ref RECT lprc, uint dwFlags);

        [DllImport("user32.dll")]
        internal static extern bool GetMonitorInfo(uint hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// With SPI_GETWORKAREA, pvParam receives the primary monitor's work area; uiParam and
        /// fWinIni are then 0.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref RECT pvParam, uint fWinIni);

        [DllImport("user32.dll")]
        internal static extern bool GetMenuItemInfo(IntPtr hMenu, uint item, bool fByPosition, ref MENUITEMINFO lpmii);
    }
}
