using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Selnevan.Bridge {
    /// <summary>
    /// Exit codes of the forget residues, the values HelperForget gives the one-shot.
    /// </summary>
    internal enum Code {
        ForgetResidue = HelperForget.Failed,
        ForgetUnknown = HelperForget.UnknownResidue
    }

    /// <summary>
    /// Stops the helper after a one-shot start (Forget). OnStart cannot stop the service itself,
    /// so a background thread waits until the service reports Running and then asks it to stop;
    /// the exit code set before the stop is the one the service control manager keeps.
    /// </summary>
    internal static class HelperOneShot {
        internal const int Stopped = 1, StopPending = 3, Running = 4;
        // The installer polls the one-shot every 100 ms and gives it WindowsServices.OneShotSeconds
        // (60 s) to stop; waiting at most half of that for Running leaves the stop time to finish.
        internal const int PollMilliseconds = 100;
        internal const int WaitMilliseconds = WindowsServices.OneShotSeconds * 500;

        internal static void Begin(IHelperServiceState state, HelperStop stop) {
            if (state == null || stop == null) throw new ArgumentNullException();
            Thread thread = new Thread(delegate () { Run(state, stop); });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Run(IHelperServiceState state, HelperStop stop) {
            string reason = "SELF_STOP_START_TIMEOUT";
            bool information = false;
            try {
                for (int waited = 0; waited < WaitMilliseconds; waited += PollMilliseconds) {
                    int current, error = state.Query(out current);
                    // A failed query still ends in a stop: the one-shot must not keep running.
                    if (error != 0) { reason = "SELF_STOP_QUERY_WIN32_" + error; break; }
                    if (current == Stopped || current == StopPending) {
                        HelperDiagnostic.SelfStop("SELF_STOP_ALREADY_STOPPING", true);
                        return;
                    }
                    if (current == Running) { reason = "SELF_STOP_REQUESTED"; information = true; break; }
                    Thread.Sleep(PollMilliseconds);
                }
            } catch (Exception error) {
                reason = "SELF_STOP_QUERY_FAILED:" + error.GetType().Name;
            }
            try {
                stop();
            } catch (Exception error) {
                reason = "SELF_STOP_FAILED:" + error.GetType().Name;
                information = false;
            }
            HelperDiagnostic.SelfStop(reason, information);
        }
    }

    /// <summary>
    /// The helper service's own state as the service control manager reports it.
    /// </summary>
    internal sealed class WindowsHelperServiceState : IHelperServiceState {
        [StructLayout(LayoutKind.Sequential)]
        private struct Status { internal uint type; internal uint state; internal uint accepted; internal uint winexit; internal uint exit; internal uint checkpoint; internal uint hint; }
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenSCManager(string host, string db, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenService(IntPtr scm, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatus(IntPtr service, out Status status);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Returns 0 with the current state (1 stopped ... 4 running), or the Win32 error. Off
        /// Windows it returns ERROR_NOT_SUPPORTED (50).
        /// </summary>
        public int Query(out int state) {
            state = 0;
            if (!WindowsAcl.IsWindows) return 50;
            // SC_MANAGER_CONNECT, then SERVICE_QUERY_STATUS on the helper service only.
            IntPtr scm = OpenSCManager(null, null, 0x0001);
            if (scm == IntPtr.Zero) return Marshal.GetLastWin32Error();
            try {
                IntPtr service = OpenService(scm, "SelnevanBridgeStage", 0x0004);
                if (service == IntPtr.Zero) return Marshal.GetLastWin32Error();
                try {
                    Status status;
                    if (!QueryServiceStatus(service, out status)) return Marshal.GetLastWin32Error();
                    state = (int)status.state;
                    return 0;
                } finally { CloseServiceHandle(service); }
            } finally { CloseServiceHandle(scm); }
        }
    }
}
