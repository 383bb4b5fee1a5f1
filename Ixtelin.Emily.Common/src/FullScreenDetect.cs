/*
 * Reports whether the current foreground window exactly matches the size of the monitor it is on,
 * treating no foreground window, the desktop window or the shell window as not full screen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ixtelin.Emily.Common
{
    public class FullScreenDetect
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowRect(IntPtr hwnd, out RECT rc);

        /// <summary>
        /// Both handles are refreshed on every IsFrontAppInFullScreenMode call and are read only
        /// there.
        /// </summary>
        static IntPtr desktopHandle;
        static IntPtr shellHandle;

        public static bool IsFrontAppInFullScreenMode()
        {
            desktopHandle = GetDesktopWindow();
            shellHandle = GetShellWindow();

            Boolean isFullScreen = false;
            RECT appBounds;
            Rectangle screenBounds;

            // Get information about the foreground application
            IntPtr hWnd = GetForegroundWindow();

            // If we have a foreground window, and it's not the desktop or the shell, verify its dimensions
            if (!hWnd.Equals(IntPtr.Zero) && !hWnd.Equals(desktopHandle) && !hWnd.Equals(shellHandle))
            {
                GetWindowRect(hWnd, out appBounds);
                screenBounds = Screen.FromHandle(hWnd).Bounds;
                // Only sizes are compared, not position, and both must match exactly; a 1920×1080
                // window on a 1920×1080 monitor counts, while a 1920×1040 one does not.
                if ((appBounds.Bottom - appBounds.Top) == screenBounds.Height
                    && (appBounds.Right - appBounds.Left) == screenBounds.Width)
                    isFullScreen = true;

                // Logs the decision with the raw window edges and screen size so a near miss can
                // be diagnosed.
                _logger.Debug("{0} {1} {2} {3} {4} {5} {6}", isFullScreen, appBounds.Bottom, appBounds.Top, appBounds.Right, appBounds.Left, screenBounds.Height, screenBounds.Width);
            }

            return isFullScreen;
        }
    }
}
