/*
 * Sets desktop window manager attributes on a WPF window's native handle to choose a system
 * backdrop material or a dark title bar. Each public call gets the handle, passes one int value
 * through DwmSetWindowAttribute, and reports success as a bool instead of throwing. The window
 * must already have its native handle, so these calls return false before it is created.
 * IsBackdropSupported lets callers check the OS build first.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SolbeZa.Helpers
{
    public static class WindowBackdrop
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

        public const int DWMSBT_NONE = 1;
        public const int DWMSBT_MAINWINDOW = 2;
        public const int DWMSBT_TRANSIENTWINDOW = 3;
        public const int DWMSBT_TABBEDWINDOW = 4;

        /// <summary>
        /// PreserveSig false turns a failing HRESULT into an exception, which the callers catch and
        /// map to false.
        /// </summary>
        [DllImport("dwmapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int pvAttribute, int cbAttribute);

        /// <summary>Apply Mica backdrop.</summary>
        public static bool ApplyMica(Window window) => ApplyBackdrop(window, DWMSBT_TABBEDWINDOW);

        /// <summary>Apply Acrylic backdrop.</summary>
        public static bool ApplyAcrylic(Window window) => ApplyBackdrop(window, DWMSBT_TRANSIENTWINDOW);

        /// <summary>Enable immersive dark mode title bar.</summary>
        public static bool EnableDarkMode(Window window)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                // The window has no native handle yet, so no attribute can be set.
                if (hwnd == IntPtr.Zero) return false;

                int value = 1;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
                return true;
            }
            catch { return false; }
        }

        private static bool ApplyBackdrop(Window window, int backdropType)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero) return false;

                int value = backdropType;
                DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref value, sizeof(int));
                return true;
            }
            catch { return false; }
        }

        public static bool IsBackdropSupported
        {
            get
            {
                var version = Environment.OSVersion;
                // Only a Windows NT platform with a build of 22621 or higher counts as supported;
                // older builds return false without any native call.
                return version.Platform == PlatformID.Win32NT && version.Version.Build >= 22621;
            }
        }
    }
}
