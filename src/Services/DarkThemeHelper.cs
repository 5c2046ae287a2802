/*
 * Asks the Desktop Window Manager to draw a window's title bar dark, with a chosen caption color,
 * white caption text and a gray border. ApplyDarkTitleBar needs the handle of a window that has
 * already been created and returns at once on a zero handle. Only the first DWM result is checked,
 * and any exception is swallowed, so the caller never sees a failure.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Miruka.Services
{
    public static class DarkThemeHelper
    {
        /// <summary>
        /// Attribute 20 is tried first, and 19 is the id from earlier Windows 10 builds, used as a
        /// retry when 20 is rejected.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        [DllImport("dwmapi.dll", SetLastError = false)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public static void ApplyDarkTitleBar(IntPtr handle, Color captionColor)
        {
            if (handle == IntPtr.Zero) return;

            try
            {
                int useDark = 1;
                int result = DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));
                if (result != 0)
                    DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDark, sizeof(int));

                // DWM expects a COLORREF laid out as 0x00BBGGRR, so red goes in the low byte; e.g.
                // Color.FromArgb(30, 40, 50) becomes 0x32281E. Alpha is dropped.
                int caption = captionColor.R | (captionColor.G << 8) | (captionColor.B << 16);
                DwmSetWindowAttribute(handle, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));

                // White text and a 0x3C3C3C gray border are fixed and do not depend on
                // captionColor.
                int text = 0xFFFFFF;
                DwmSetWindowAttribute(handle, DWMWA_TEXT_COLOR, ref text, sizeof(int));

                int border = 0x3C3C3C;
                DwmSetWindowAttribute(handle, DWMWA_BORDER_COLOR, ref border, sizeof(int));
            }
            catch { }
        }
    }
}
