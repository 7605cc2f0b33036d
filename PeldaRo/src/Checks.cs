using System;

namespace PeldaRo {
    /// <summary>
    /// The --check mode. Every check runs even after one fails; each failure is printed and the
    /// exit code is 1 when any failed.
    /// </summary>
    static class Checks {
        internal static int Run() {
            int failed = 0;
            foreach (Action check in new Action[] { PipChecks.Run, PipAccountChecks.Run }) {
                try { check(); }
                catch (Exception e) { failed++; Console.Error.WriteLine("FAIL " + e.Message); }
            }
            Console.WriteLine(failed == 0 ? "All checks passed." : failed + " check group(s) failed.");
            return failed == 0 ? 0 : 1;
        }
    }
}
