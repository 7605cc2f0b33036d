/*
 * Decides whether Pip should hold back because the desktop is busy. Presentation first asks the
 * shell for the user notification state; only when fullscreen is set does it go on to compare the
 * foreground window's rectangle with the display. RegisteredGame turns a process id into its
 * executable path, then looks for that path among the current user's game entries in the registry.
 * The two methods share no state and need no call order.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PeldaRo
{
    /// <summary>What the desktop is busy with: presentations, full-screen windows and games.</summary>
    internal static class PipDesktopState
    {
        /// <summary>QUERY_USER_NOTIFICATION_STATE: a full-screen Direct3D app, and presentation mode.</summary>
        const int RunningD3DFullScreen = 3, PresentationMode = 4;
        /// <summary>
        /// Limited query access, which is enough to read a process's image name.
        /// </summary>
        const int ProcessQueryLimitedInformation = 0x1000;
        [DllImport("shell32")] static extern int SHQueryUserNotificationState(out int state);
        [DllImport("user32")] static extern IntPtr GetForegroundWindow();
        [DllImport("kernel32")] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Presentation mode always counts. With fullscreen, a full-screen Direct3D app or a
        /// foreground window covering the whole display counts too; the desktop itself does not.
        /// </summary>
        internal static bool Presentation(Rectangle display, bool fullscreen)
        {
            int state;
            // A nonzero HRESULT means the state is unknown, so the value is ignored and the window
            // check below decides.
            if (SHQueryUserNotificationState(out state) == 0
                && (state == PresentationMode || fullscreen && state == RunningD3DFullScreen)) return true;
            // Without fullscreen, only presentation mode counts.
            if (!fullscreen) return false;
            IntPtr window = GetForegroundWindow();
            Native.WinRect r;
            if (window == IntPtr.Zero || !Native.GetWindowRect(window, out r)) return false;
            var name = new StringBuilder(64);
            Native.GetClassName(window, name, name.Capacity);
            // These desktop shell windows span the whole display, so without this check they would
            // pass the coverage test below.
            if (name.ToString() == "Progman" || name.ToString() == "WorkerW") return false;
            // The window must reach or pass every edge. For a display of 0,0 to 1920,1080, a
            // maximized window at -8,-8 to 1928,1088 counts, but one ending at 1919 does not.
            return r.L <= display.Left && r.T <= display.Top && r.R >= display.Right && r.B >= display.Bottom;
        }

        /// <summary>Whether the process runs an executable Windows has recorded as a game.</summary>
        internal static bool RegisteredGame(int pid)
        {
            string path = null;
            // A process that has exited or refuses access leaves path null, so the answer is
            // false.
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process != IntPtr.Zero)
                try
                {
                    // size goes in as the buffer's capacity in characters and comes back as the
                    // length written.
                    var name = new StringBuilder(1024); int size = name.Capacity;
                    if (QueryFullProcessImageName(process, 0, name, ref size)) path = name.ToString();
                }
                finally { CloseHandle(process); }
            // The registry is only read once a path is known.
            if (path == null) return false;
            using (RegistryKey games = Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore\Children"))
            {
                if (games == null) return false;
                // Every game subkey is opened in turn. The path match ignores case, and a missing
                // or non-string value becomes null, which never matches.
                foreach (string id in games.GetSubKeyNames())
                    using (RegistryKey game = games.OpenSubKey(id))
                        if (game != null && string.Equals(game.GetValue("MatchedExeFullPath") as string, path, StringComparison.OrdinalIgnoreCase))
                            return true;
            }
            return false;
        }
    }
}
