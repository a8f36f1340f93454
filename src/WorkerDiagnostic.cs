/*
 * Runs the bound control worker loop and writes its diagnostics. BoundControlRuntime.Run waits on
 * a stop event and calls Tick. Tick first probes for an initial binding and opens the enrollment,
 * then runs Reconcile while the phase is StatusUnknown and Heartbeat while it is BoundObserved.
 * Each attempt sets the next time through clamped intervals or exponential backoff. The gate lock
 * serializes Tick and TryCompleteDrain, while counters, terminal and the state text sit behind
 * statusGate for Status readers. WorkerDiagnostic formats each outcome as one sanitized line,
 * drops repeats and overflow, and sends it to Sink or the Windows event log.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Selnevan.Bridge
{
    /// <summary>
    /// A process-wide writer: gate guards last and written, while Sink and Beacon are plain fields
    /// read once per call.
    /// </summary>
    internal static class WorkerDiagnostic
    {
        internal const string Source = "SelnevanBridge";
        internal const string Prefix = "SBDIAG1 ";
        /// <summary>
        /// These ids double as dedupe keys: Write compares each record with the last one stored
        /// under the same id.
        /// </summary>
        internal const uint Composition = 300;
        internal const uint Open = 301;
        internal const uint HeartbeatOutcome = 310;
        internal const uint Reconcile = 311;
        internal const uint FirstLive = 312;
        internal const uint Revoked = 320;
        internal const uint Hold = 321;
        internal const uint StatusServer = 330;
        internal const uint Stop = 340;
        internal const uint BeaconState = 350;
        internal const uint SourceState = 360;
        internal const uint SourceHold = 361;
        /// <summary>
        /// Once this many records have been accepted, only Revoked, Hold and SourceHold records
        /// still pass.
        /// </summary>
        internal const int Budget = 256;

        private static readonly object gate = new object();
        private static readonly Dictionary<uint, string> last =
            new Dictionary<uint, string>();
        private static int written;
        internal static Action<uint, string> Sink;
        internal static Action<uint, string, string, string> Beacon;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterEventSourceW(string server, string source);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeregisterEventSource(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ReportEventW(IntPtr handle, ushort type, ushort category,
            uint id, IntPtr sid, ushort count, uint size, string[] strings, IntPtr data);

        internal static string Clean(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                if (sb.Length >= 160)
                {
                    break;
                }
                bool safe = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                    || (ch >= '0' && ch <= '9') || "_.:=/*+-".IndexOf(ch) >= 0;
                sb.Append(safe ? ch : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// ptr is the process pointer size in bits, 32 or 64.
        /// </summary>
        internal static string Record(string kind, string state, string reason, string detail)
        {
            return Prefix + "kind=worker-" + Clean(kind) + " state=" + Clean(state)
                + " reason=" + Clean(reason) + " ptr=" + IntPtr.Size * 8
                + " detail=" + Clean(detail);
        }

        /// <summary>
        /// Returns false when the record is dropped, either because it equals the last record for
        /// this id or because the budget is spent. True means only that the record was counted, not
        /// that any output succeeded. Dedupe, budget and bookkeeping happen under one lock, and
        /// output happens outside it.
        /// </summary>
        internal static bool Write(uint id, ushort type, string kind, string state,
            string reason, string detail)
        {
            string record = Record(kind, state, reason, detail);
            lock (gate)
            {
                string previous;
                if (last.TryGetValue(id, out previous) && previous == record)
                {
                    return false;
                }
                if (written >= Budget && id != Revoked && id != Hold && id != SourceHold)
                {
                    return false;
                }
                last[id] = record;
                written++;
            }
            // Hold and Revoked also reach Beacon with the raw, uncleaned fields. The delegate is
            // copied first, so if another thread sets it to null between the check and the call,
            // the copy is still called.
            if (id == Hold || id == Revoked)
            {
                Action<uint, string, string, string> beacon = Beacon;
                if (beacon != null)
                {
                    try { beacon(id, state, reason, detail); } catch { }
                }
            }
            // A Sink replaces the event log entirely, and its exceptions are swallowed.
            Action<uint, string> sink = Sink;
            if (sink != null)
            {
                try { sink(id, record); } catch { }
                return true;
            }
            try
            {
                if (!WindowsAcl.IsWindows)
                {
                    return true;
                }
                // The event source is registered and deregistered on every write, and a failed
                // registration still counts as written.
                IntPtr handle = RegisterEventSourceW(null, Source);
                if (handle == IntPtr.Zero)
                {
                    return true;
                }
                try
                {
                    ReportEventW(handle, type, 0, id, IntPtr.Zero, 1, 0, new[] { record },
                        IntPtr.Zero);
                }
                finally
                {
                    DeregisterEventSource(handle);
                }
            }
            catch { }
            return true;
        }

        internal static void ResetForTests()
        {
            lock (gate)
            {
                written = 0;
                last.Clear();
            }
        }
    }

    /// <summary>
    /// Drives one enrollment from pairing detection through heartbeats. next holds the clock time
    /// in milliseconds of the next attempt. Once terminal is set, no further work is done.
    /// </summary>
    internal sealed class BoundControlRuntime : IWorkerLoop
    {
        /// <summary>
        /// PresenceMs spaces the initial binding probes. BusyRetryMs spaces open attempts while the
        /// store reports busy, and these attempts are not counted as failures.
        /// </summary>
        internal const int PresenceMs = 10000;
        internal const int BusyRetryMs = 5000;
        /// <summary>
        /// Server heartbeat intervals are clamped to 15..300 s, and backoff is capped at 300 s.
        /// </summary>
        internal const int MinIntervalS = 15;
        internal const int MaxIntervalS = 300;
        internal const int MaxBackoffS = 300;

        private readonly object gate = new object();
        private readonly object statusGate = new object();
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private readonly System.Threading.CancellationTokenSource cancel =
            new System.Threading.CancellationTokenSource();
        private readonly IBoundControlPlatform platform;
        private readonly IHeartbeatReportSource reports;
        private readonly IMonotonicClock clock;
        /// <summary>
        /// Set by OpenStep and cleared by TryCompleteDrain, both while holding gate.
        /// </summary>
        private IBoundEnrollment enrollment;
        private long next;
        private long started;
        private long heartbeats;
        private long failures;
        private long openFailures;
        /// <summary>
        /// Clock time of the last successful heartbeat, or -1 until one succeeds.
        /// </summary>
        private long lastOk = -1;
        /// <summary>
        /// True while a Tick body runs; TryCompleteDrain will not close the enrollment while it is
        /// set.
        /// </summary>
        private bool ticking;
        private bool terminal;
        private bool closed;
        private bool closeFailed;
        /// <summary>
        /// Clamped heartbeat interval in seconds, 0 until the first success.
        /// </summary>
        private int interval;
        private string state = "WAITING_PAIRING";
        private string code = "START";

        internal BoundControlRuntime(IBoundControlPlatform platform,
            IHeartbeatReportSource reports, IMonotonicClock clock)
        {
            if (platform == null || reports == null || clock == null)
            {
                throw new ArgumentNullException();
            }
            this.platform = platform;
            this.reports = reports;
            this.clock = clock;
            started = clock.Milliseconds;
            // next starts at construction time, so the first Tick acts at once.
            next = started;
        }

        internal static BoundControlRuntime Production()
        {
            return new BoundControlRuntime(new WindowsBoundControlPlatform(),
                new ControlOnlyHeartbeatReports(), new ServiceClock());
        }

        private void Set(string s, string c)
        {
            lock (statusGate)
            {
                state = s;
                // A code that WorkerStatusView.Token rejects is stored as UNKNOWN.
                code = WorkerStatusView.Token(c) ? c : "UNKNOWN";
            }
        }

        internal WorkerStatusView Status
        {
            get
            {
                long now = clock.Milliseconds;
                lock (statusGate)
                {
                    bool live = state == "LIVE";
                    // Ages are whole seconds, floored at 0 and capped at 1,000,000,000. ok is -1
                    // before any success and wait is -1 once terminal. Example: lastOk 4,500 ms
                    // ago gives 4.
                    long ok = lastOk < 0
                        ? -1
                        : Math.Max(0, (now - lastOk) / 1000);
                    long wait = terminal
                        ? -1
                        : Math.Max(0, (next - now) / 1000);
                    return new WorkerStatusView(state, code, live,
                        Math.Min(heartbeats, 1000000000),
                        Math.Min(failures, 1000000000),
                        Math.Min(ok, 1000000000),
                        Math.Min(wait, 1000000000),
                        Math.Min(Math.Max(0, (now - started) / 1000), 1000000000),
                        interval);
                }
            }
        }

        internal bool Terminal
        {
            get
            {
                lock (statusGate)
                {
                    return terminal;
                }
            }
        }

        public void RequestStop()
        {
            // Signals the loop, cancels the token passed to in-flight Reconcile and Heartbeat
            // calls, and forwards the stop to an enrollment that is already open. Failures are
            // swallowed so that every step runs.
            stop.Set();
            try { cancel.Cancel(); } catch { }
            IBoundEnrollment bound = enrollment;
            if (bound != null)
            {
                try { bound.RequestStop(); } catch { }
            }
        }

        internal int Delay
        {
            get
            {
                // The time until next is clamped to 50..1000 ms, so a stop is seen within a second
                // and an overdue attempt still waits 50 ms. Example: 3,000 ms left gives 1,000,
                // and -200 gives 50.
                long wait = next - clock.Milliseconds;
                return (int)Math.Max(50, Math.Min(1000, wait));
            }
        }

        public void Run()
        {
            WorkerDiagnostic.Write(WorkerDiagnostic.Composition, 4, "composition",
                "BOUND_CONTROL", "DEFAULT_CONTROL_ONLY",
                "presence_ms=" + PresenceMs);
            try
            {
                while (!stop.WaitOne(Delay))
                {
                    Tick();
                }
            }
            catch (Exception ex)
            {
                // A fault that escapes the loop ends Run for good: the worker reports HOLD and
                // ticks no more.
                Set("HOLD", "WORKER_FAULT:" + DiagnosticCode.Token(ex));
                WorkerDiagnostic.Write(WorkerDiagnostic.Hold, 1, "hold", "HOLD",
                    "WORKER_FAULT", DiagnosticCode.Of(ex));
            }
        }

        private static long Backoff(long failures)
        {
            // Doubles from 15 s with each failure, caps at 300 s and returns milliseconds; callers
            // pass at least 1. Example: failures 1 to 5 give 15, 30, 60, 120 and 240 s, and 6
            // gives 15<<5 = 480, clamped to 300 s.
            long raw = MinIntervalS << (int)Math.Min(failures - 1, 5);
            return Math.Min(MaxBackoffS, Math.Max(MinIntervalS, raw)) * 1000;
        }

        internal void Tick()
        {
            // If gate is held, this call returns at once instead of waiting for the holder.
            if (!Monitor.TryEnter(gate)) return;
            try
            {
                if (ticking || closed || stop.WaitOne(0))
                {
                    return;
                }
                ticking = true;
                long now = clock.Milliseconds;
                // Before next nothing is done, and after a terminal phase nothing is ever done
                // again.
                if (now < next || terminal)
                {
                    return;
                }
                if (enrollment == null)
                {
                    OpenStep(now);
                    return;
                }
                var before = enrollment.Phase;
                // A phase that is already terminal or unexpected is handled by Finished without
                // sending a request.
                if (Finished(before))
                {
                    return;
                }
                // Sampled so that a real success can be told apart from a heartbeat that returns
                // BoundObserved without advancing the sequence.
                long sequenceBefore = enrollment.HeartbeatSequence;
                bool reconcile = before == ControlLifecycle.EnrollmentPhase.StatusUnknown;
                var after = reconcile
                    ? enrollment.Reconcile(platform.UtcSeconds, cancel.Token)
                    : enrollment.Heartbeat(platform.UtcSeconds, cancel.Token,
                        reports.Read());
                // A stop that arrives during the request takes precedence over the request's
                // result.
                if (stop.WaitOne(0))
                {
                    Set("STOPPED", "STOP_REQUESTED");
                    return;
                }
                string outcome = enrollment.LastOutcome;
                now = clock.Milliseconds;
                if (Finished(after))
                {
                    return;
                }
                if (reconcile)
                {
                    WorkerDiagnostic.Write(WorkerDiagnostic.Reconcile,
                        after == ControlLifecycle.EnrollmentPhase.BoundObserved ? (ushort)4 : (ushort)2,
                        "reconcile", after.ToString(),
                        after == ControlLifecycle.EnrollmentPhase.BoundObserved
                            ? "D2_RECONCILED" : "D2_UNAVAILABLE", outcome);
                    if (after == ControlLifecycle.EnrollmentPhase.BoundObserved)
                    {
                        // After a successful reconcile, the heartbeat runs on the next tick
                        // instead of waiting.
                        next = now;
                        Set("CONNECTING", outcome);
                    }
                    else
                    {
                        Failed(now, outcome);
                    }
                    return;
                }
                // Success needs both BoundObserved and a higher sequence; anything else falls
                // through to Failed.
                if (after == ControlLifecycle.EnrollmentPhase.BoundObserved &&
                    enrollment.HeartbeatSequence > sequenceBefore)
                {
                    bool first;
                    lock (statusGate)
                    {
                        first = heartbeats == 0;
                        heartbeats++;
                        failures = 0;
                        lastOk = now;
                        // Example: a server interval of 5 s gives 15 s, and 600 s gives 300 s.
                        interval = Math.Max(MinIntervalS,
                            Math.Min(MaxIntervalS, enrollment.HeartbeatIntervalSeconds));
                    }
                    next = now + interval * 1000;
                    Set("LIVE", outcome);
                    // heartbeats was 0 only before the first success, so FirstLive is written once
                    // per runtime.
                    if (first)
                    {
                        WorkerDiagnostic.Write(WorkerDiagnostic.FirstLive, 4, "live",
                            "LIVE", "FIRST_HEARTBEAT_OK",
                            "seq=" + enrollment.HeartbeatSequence + "+interval_s=" + interval);
                    }
                    WorkerDiagnostic.Write(WorkerDiagnostic.HeartbeatOutcome, 4,
                        "heartbeat", "LIVE", "D1_OK", outcome);
                    return;
                }
                Failed(now, outcome);
            }
            catch (Exception ex)
            {
                // An exception inside the tick becomes a backoff retry rather than ending the
                // loop.
                long now = clock.Milliseconds;
                Failed(now, "WORKER_TICK_FAULT:" + DiagnosticCode.Token(ex));
            }
            finally
            {
                // Runs on every exit, including the early returns above, so gate is always
                // released.
                ticking = false;
                Monitor.Exit(gate);
            }
        }

        /// <summary>
        /// Increments the failure count, capped at 1,000,000,000, and schedules the retry from it;
        /// a success in Tick resets the count to 0.
        /// </summary>
        private void Failed(long now, string outcome)
        {
            long exponent;
            lock (statusGate)
            {
                failures = Math.Min(failures + 1, 1000000000);
                exponent = failures;
            }
            next = now + Backoff(exponent);
            Set("RETRYING", outcome);
            WorkerDiagnostic.Write(WorkerDiagnostic.HeartbeatOutcome, 2,
                "heartbeat", "RETRYING", "D1_RETRY_LATER", outcome);
        }

        /// <summary>
        /// Returns true when Tick should stop for this phase. Revoked, Hold, Expired and any phase
        /// other than BoundObserved or StatusUnknown set terminal. Stopped only updates the status
        /// and leaves terminal clear.
        /// </summary>
        private bool Finished(ControlLifecycle.EnrollmentPhase phase)
        {
            if (phase == ControlLifecycle.EnrollmentPhase.Revoked)
            {
                lock (statusGate) { terminal = true; }
                Set("REVOKED", "SERVER_REVOKED");
                WorkerDiagnostic.Write(WorkerDiagnostic.Revoked, 2, "revoked",
                    "REVOKED", "SERVER_REVOKED", enrollment.LastOutcome);
                return true;
            }
            if (phase == ControlLifecycle.EnrollmentPhase.Hold ||
                phase == ControlLifecycle.EnrollmentPhase.Expired)
            {
                lock (statusGate) { terminal = true; }
                string outcome = enrollment.LastOutcome;
                Set("HOLD", outcome);
                WorkerDiagnostic.Write(WorkerDiagnostic.Hold, 1, "hold", "HOLD",
                    "ENROLLMENT_" + phase.ToString().ToUpperInvariant(), outcome);
                return true;
            }
            if (phase == ControlLifecycle.EnrollmentPhase.Stopped)
            {
                Set("STOPPED", "STOP_REQUESTED");
                return true;
            }
            if (phase != ControlLifecycle.EnrollmentPhase.BoundObserved &&
                phase != ControlLifecycle.EnrollmentPhase.StatusUnknown)
            {
                lock (statusGate) { terminal = true; }
                Set("HOLD", "UNEXPECTED_PHASE:" + phase.ToString().ToUpperInvariant());
                WorkerDiagnostic.Write(WorkerDiagnostic.Hold, 1, "hold", "HOLD",
                    "UNEXPECTED_PHASE", phase.ToString());
                return true;
            }
            return false;
        }

        private void OpenStep(long now)
        {
            string initial;
            BindingPresence init = platform.InitialBinding(out initial);
            // Absent and Unknown both retry after PresenceMs; only Unknown puts the probe detail
            // into the status code.
            if (init != BindingPresence.Present)
            {
                next = now + PresenceMs;
                Set("WAITING_PAIRING", init == BindingPresence.Absent
                    ? "INITIAL_BINDING_ABSENT"
                    : "INITIAL_BINDING_PROBE:" + initial);
                WorkerDiagnostic.Write(WorkerDiagnostic.Open, 4, "open",
                    "WAITING_PAIRING", init == BindingPresence.Absent
                        ? "INITIAL_BINDING_ABSENT" : "INITIAL_BINDING_PROBE_UNKNOWN",
                    initial);
                return;
            }
            Set("OPENING", "INITIAL_BINDING_PRESENT");
            string open;
            IBoundEnrollment opened = null;
            try { opened = platform.Open(out open); }
            catch (Exception ex) { open = "OPEN_FAILED:" + DiagnosticCode.Token(ex); }
            if (opened == null)
            {
                // A busy store retries after BusyRetryMs and leaves openFailures unchanged, while
                // other failures back off on openFailures. Example: a third failure in a row waits
                // 60 s.
                bool busy = open == "ENROLLMENT_STORE_BUSY";
                long exponent = busy ? 0 : ++openFailures;
                next = now + (busy ? BusyRetryMs : Backoff(exponent));
                Set(busy ? "WAITING_HELPER_RELEASE" : "OPENING", open);
                WorkerDiagnostic.Write(WorkerDiagnostic.Open,
                    busy ? (ushort)4 : (ushort)2, "open",
                    busy ? "WAITING_HELPER_RELEASE" : "OPENING",
                    busy ? "ENROLLMENT_STORE_BUSY" : "OPEN_DEFERRED", open);
                return;
            }
            openFailures = 0;
            // Tick already holds gate, and Monitor is reentrant, so this lock does not block.
            lock (gate) { enrollment = opened; }
            // RequestStop may have run before enrollment was set and so never reached it; the stop
            // is forwarded here instead.
            if (stop.WaitOne(0))
            {
                Set("STOPPED", "STOP_REQUESTED");
                opened.RequestStop();
                return;
            }
            WorkerDiagnostic.Write(WorkerDiagnostic.Open, 4, "open", "CONNECTING",
                "ENROLLMENT_OPENED", opened.Phase.ToString());
            next = now;
            Set("CONNECTING", "ENROLLMENT_OPENED");
            // An enrollment that opens in the Revoked, Hold or Expired phase becomes terminal at
            // once.
            Finished(opened.Phase);
        }

        /// <summary>
        /// A drain step that callers repeat. It requests a stop and returns false while gate is
        /// taken or a tick runs. The first call that gets through closes the enrollment once. Later
        /// calls return the same result without closing again.
        /// </summary>
        public bool TryCompleteDrain()
        {
            RequestStop();
            if (!Monitor.TryEnter(gate)) return false;
            try
            {
                if (ticking) return false;
                if (closed) return !closeFailed;
                closed = true;
                IBoundEnrollment bound = enrollment;
                enrollment = null;
                if (bound != null)
                {
                    try { bound.Close(); } catch { closeFailed = true; }
                }
                Set("STOPPED", closeFailed ? "CLOSE_FAILED" : "STOP_REQUESTED");
                WorkerDiagnostic.Write(WorkerDiagnostic.Stop,
                    closeFailed ? (ushort)2 : (ushort)4, "stop", "STOPPED",
                    closeFailed ? "CLOSE_FAILED" : "STOPPED", string.Empty);
                return !closeFailed;
            }
            finally { Monitor.Exit(gate); }
        }
    }
}
