/*
 * Gives a WPF window dark, rounded, translucent system styling through the Desktop Window Manager.
 * ApplyGlass gets the native handle, sets each window attribute with its own call, and then
 * extends the frame over the whole client area. None of the returned results are checked, so one
 * failing call does not stop the calls after it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VoidLauncher.Services
{
    internal static class WindowEffects
    {
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwaSystemBackdropType = 38;
        // Border, caption and text color attributes. Colorref layout is 0x00BBGGRR.
        private const int DwmwaBorderColor = 34;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

        /// <summary>
        /// Must match the native MARGINS layout: four ints in the order left, right, top, bottom.
        /// </summary>
        private struct Margins
        {
            public int Left, Right, Top, Bottom;
        }

        public static void ApplyGlass(Window window)
        {
            // EnsureHandle creates the native window if it does not exist yet, so this can run
            // before the window is shown.
            var hwnd = new WindowInteropHelper(window).EnsureHandle();

            var dark = 1;
            // A value of 1 turns dark mode on; every attribute here is passed as a 4-byte int.
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));

            var round = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref round, sizeof(int));

            var backdrop = 3; // DWMSBT_TRANSIENTWINDOW
            DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref backdrop, sizeof(int));

            // COLORREF(0x00BBGGRR): white border and text, black caption.
            int border = 0x00FFFFFF;
            int caption = 0;
            int text = 0x00FFFFFF;
            DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref border, sizeof(int));
            DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref caption, sizeof(int));
            DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref text, sizeof(int));

            // Negative margins extend the DWM frame (and its backdrop) edge-to-edge.
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }
    }
}
