/*
 * Main picks a mode from the command line: it applies an update for a process id, runs a
 * cursor-restoring helper, runs checks, or starts the studio. A normal start takes a named mutex
 * so only one instance runs. A later instance signals the first through a named auto-reset "show"
 * event and exits, unless it was started with --tray. The first instance runs a WPF Application
 * that needs explicit shutdown, and hands the show event to Studio.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;

namespace PeldaRo {
    static class Program {
        internal const string MainMutex = @"Local\PeldaRoStudio.main";
        internal static bool ProfileCheck { get; private set; }
        internal static string ProfileCheckSuffix { get; private set; }

        internal static void ConfigureDisplayScaling() {
            // Setting this switch to false keeps WPF rescaling windows when the monitor DPI
            // changes.
            AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
        }

        [STAThread]
        public static int Main(string[] args) {
            ConfigureDisplayScaling();
            int processId;
            // If the process id does not parse, control falls through to the later modes instead
            // of applying.
            if (args.Length == 2 && args[0] == "--apply-update" && int.TryParse(args[1], out processId)) return LocalUpdate.Apply(processId);
            // Helper mode: args[1] is the owner process id and args[2] names an existing event.
            // The helper signals the "-ready" event, then polls every 200 ms. If the owner exits
            // before the restore event fires, it reloads the system cursors. A missing handle or
            // process ends the helper quietly with 0.
            if (args.Length == 3 && args[0] == "--cursor-guard") {
                try {
                    using (var restore = EventWaitHandle.OpenExisting(args[2]))
                    using (var ready = EventWaitHandle.OpenExisting(args[2] + "-ready"))
                    using (var owner = Process.GetProcessById(int.Parse(args[1]))) {
                        ready.Set();
                        while (!restore.WaitOne(200))
                            if (owner.HasExited) { Native.SystemParametersInfo(SPI.SETCURSORS, 0, null, 0); break; }
                    }
                } catch (WaitHandleCannotBeOpenedException) { } catch (ArgumentException) { }
                return 0;
            }
            if (args.Length == 1 && args[0] == "--check") return Checks.Run();
            bool tray = args.Length == 1 && args[0] == "--tray";
            bool ownsFirstInstanceMutex;
            // The suffix gives profile-check runs their own mutex and event names, so they don't
            // collide with a normal instance.
            string suffix = ProfileCheck ? @".profile-check" + ProfileCheckSuffix : "";
            using (var first = new Mutex(true, MainMutex + suffix, out ownsFirstInstanceMutex))
            using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\PeldaRoStudio.show" + suffix)) {
                // A second instance wakes the running one unless it started in tray mode, then
                // exits with 0.
                if (!ownsFirstInstanceMutex) {
                    if (!tray) show.Set();
                    return 0;
                }
                try {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    bool updateFailed = args.Length == 2 && args[0] == "--update-failed";
                    if (args.Length == 2 && (args[0] == "--updated" || updateFailed)) LocalUpdate.CleanAfterRestart(args[1], updateFailed);
                    // The value from app.Run becomes the process exit code. Studio is disposed
                    // before the mutex is released.
                    using (var studio = new Studio(app, show, args.Length == 1 && args[0] == "--measure", tray, updateFailed)) return app.Run();
                } catch (Exception ex) { MessageBox.Show(ex.Message, "Wallpip"); return 1; }
                finally { first.ReleaseMutex(); }
            }
        }
    }
}
