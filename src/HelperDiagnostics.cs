/*
 * Writes the helper's diagnostic records to the Windows event log under one registered source,
 * each as a single sanitised SBDIAG1 line of key=value fields. HelperDiagnostic builds records for
 * mode changes, pairing failures and refusals, probes, forget, stop, reset, update and crash
 * events. Records passed to Write count against a per-process cap of 64; those passed straight to
 * Emit bypass it. PairingTrace keeps a finer pairing story of stage marks, HTTPS route outcomes,
 * slow-verb timers and key timings, with its own budget of 192 and a dedupe set. It also holds the
 * last HTTPS outcome, a failed E2 poll and the server clock offset, which Explain and Annotate
 * fold into the reason code shown to the installer.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Selnevan.Bridge {
    /// <summary>
    /// One gate guards the remembered mode, the write counter and the last pairing record. It is
    /// released before Emit, so the event log call never runs under the lock.
    /// </summary>
    internal static class HelperDiagnostic {
        internal const string Source = "SelnevanBridgeStage";
        internal const string Prefix = "SBDIAG1 ";
        internal const uint ModePairing = 100U;
        internal const uint ModeStaging = 101U;
        internal const uint PairingListening = 110U;
        internal const uint PairingFailure = 111U;
        internal const uint PairingProbe = 112U;
        /// <summary>
        /// Cap on records sent through Write. Nothing in this class resets written, so once 64 are
        /// counted, every later Write is dropped for the rest of the process.
        /// </summary>
        internal const int Budget = 64;
        /// <summary>
        /// Each cleaned field keeps at most 160 characters.
        /// </summary>
        internal const int FieldCap = 160;
        private static readonly object gate = new object();
        private static string mode = "Unknown";
        private static int written;
        /// <summary>
        /// Set to 1 by the first unhandled-exception report and never cleared.
        /// </summary>
        private static int crashed;
        /// <summary>
        /// The last pairing-level record written. Listening, Failure and Refused skip a record
        /// equal to it, so a retry loop logs each change once. ProbeAnswered overwrites it, so the
        /// next listen or a repeated failure is logged again.
        /// </summary>
        private static string lastPairing;
        /// <summary>
        /// Each Emit registers the source, reports one string and deregisters, so no event log
        /// handle is held between records.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr RegisterEventSourceW(string server, string source);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeregisterEventSource(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ReportEventW(
            IntPtr handle,
            ushort type,
            ushort category,
            uint id,
            IntPtr sid,
            ushort count,
            uint size,
            string[] strings,
            IntPtr data);
        internal static string Clean(string value) {
            if (value == null) return string.Empty;
            var text = new StringBuilder();
            foreach (var c in value) {
                if (text.Length >= FieldCap) break;
                bool safe = (c >= 'A' && c <= 'Z')
                    || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9')
                    || "_.:=/*+-".IndexOf(c) >= 0;
                text.Append(safe ? c : '_');
            }
            return text.ToString();
        }
        internal static string Code(Exception e) { return DiagnosticCode.Of(e); }
        /// <summary>
        /// Fields appear in a fixed order. nt is printed as eight hex digits (5 gives 0x00000005),
        /// and ptr is 32 or 64 from the process pointer size. A 32-bit process on a 64-bit OS
        /// therefore shows ptr=32 os64=1.
        /// </summary>
        internal static string Record(
            string kind, string mode, string reason, string step, int nt, int win32, string detail) {
            return Prefix
                + "kind=" + Clean(kind) + " mode=" + Clean(mode)
                + " reason=" + Clean(reason) + " step=" + Clean(step)
                + " nt=0x" + nt.ToString("x8")
                + " win32=" + win32 + " ptr=" + (IntPtr.Size * 8)
                + " os64=" + (Environment.Is64BitOperatingSystem ? 1 : 0)
                + " detail=" + Clean(detail);
        }
        /// <summary>
        /// The probe, when given, supplies the step, detail and both codes. An error's diagnostic
        /// code is appended after a colon, so detail "open" plus code X gives "open:X"; with no
        /// probe the step is "none".
        /// </summary>
        internal static string Mode(bool bound, string reason,
            Activation.WindowsJournalOs probe, Exception error) {
            // The mode is remembered for crash classification.
            var step = "none";
            var detail = string.Empty;
            var nt = 0;
            var win32 = 0;
            if (probe != null) {
                step = probe.ProbeStep;
                detail = probe.ProbeDetail;
                nt = probe.ProbeNt;
                win32 = probe.ProbeWin32;
            }
            if (error != null) detail = (detail.Length > 0 ? detail + ":" : string.Empty) + Code(error);
            lock (gate) mode = bound ? "Staging" : "Pairing";
            var record = Record(
                "mode", bound ? "Staging" : "Pairing", reason, step, nt, win32, detail);
            // Bound selects Staging with the Warning type and id 101; unbound selects Pairing with
            // Information and id 100.
            Write((ushort)(bound ? EventLogEntryType.Warning : EventLogEntryType.Information),
                bound ? ModeStaging : ModePairing, record);
            return record;
        }
        /// <summary>
        /// Repeated calls log once until another pairing record replaces lastPairing.
        /// </summary>
        internal static void Listening() {
            lock (gate) {
                if (lastPairing == "listening") return;
                lastPairing = "listening";
            }
            Write((ushort)EventLogEntryType.Information, PairingListening,
                Record("pairing", "Pairing", "PAIRING_PIPE_LISTENING", "listen", 0, 0,
                    string.Empty));
        }
        /// <summary>
        /// Exit code HelperForget.Forgotten counts as success and gets the Information type and ForgetDone.
        /// Every other code is an Error under ForgetFailed.
        /// </summary>
        internal static void Forget(int code, string reason) {
            // The exit code is printed as eight hex digits in the detail, so a failure code can be
            // read even though the reason text is free-form.
            Write(code == HelperForget.Forgotten
                    ? (ushort)EventLogEntryType.Information
                    : (ushort)EventLogEntryType.Error,
                code == HelperForget.Forgotten ? ForgetDone : ForgetFailed,
                Record("forget", "Forget", reason, "forget", 0, 0,
                    "exit=0x" + code.ToString("x8")));
        }
        internal const uint ForgetDone = 120U;
        internal const uint ForgetFailed = 121U;
        internal const uint StopOutcome = 130U;
        internal const uint ResetDone = 122U;
        internal const uint ResetFailed = 123U;
        internal const uint UpdateLifecycle = 150U;
        /// <summary>
        /// Stop, self-stop, reset, update and crash ids. SelfStop, Reset, Update and Unhandled go
        /// through Emit and are not limited by Budget; Stopped uses Write and is.
        /// </summary>
        internal const uint Crash = 140U;
        internal static void Stopped(string reason) {
            Write((ushort)EventLogEntryType.Warning, StopOutcome,
                Record("stop", "Stop", reason, "stop", 0, 0, string.Empty));
        }
        /// <summary>
        /// Uses Emit, not Write, so it is logged even after the 64-record budget is spent.
        /// information selects the Information type, otherwise Warning.
        /// </summary>
        internal static void SelfStop(string reason, bool information) {
            Emit(information ? (ushort)EventLogEntryType.Information
                    : (ushort)EventLogEntryType.Warning,
                StopOutcome,
                Record("stop", "Forget", reason, "self-stop", 0, 0, string.Empty));
        }
        /// <summary>
        /// Also unbudgeted. done selects both the type and the id: Information with 122, or Warning
        /// with 123.
        /// </summary>
        internal static void Reset(string reason, bool done) {
            Emit(done ? (ushort)EventLogEntryType.Information
                    : (ushort)EventLogEntryType.Warning,
                done ? ResetDone : ResetFailed,
                Record("reset", "Pairing", reason, "reset", 0, 0, string.Empty));
        }
        internal static void Update(string reason, bool ok, string detail) {
            Emit(ok ? (ushort)EventLogEntryType.Information
                    : (ushort)EventLogEntryType.Warning,
                UpdateLifecycle,
                Record("update", "Bound", reason, "lifecycle", 0, 0, detail));
        }
        /// <summary>
        /// Shorthand for a failed update whose detail is the exception's diagnostic code.
        /// </summary>
        internal static void Update(string reason, Exception error) {
            Update(reason, false, Code(error));
        }
        // The record that would be written for this failure, without writing
        // it.
        internal static string FailureRecord(string step, int win32, Exception error) {
            var message = error == null ? string.Empty : error.Message ?? string.Empty;
            // The message replaces the generic reason only when the error is an IOException and
            // DiagnosticCode.Is accepts its message. Otherwise the reason is
            // PAIRING_SERVER_FAILED.
            bool coded = error is System.IO.IOException && DiagnosticCode.Is(message);
            var refusal = error as PairingPeerRefused;
            // A PairingPeerRefused appends its non-empty Detail after a '+', e.g.
            // code+client-pid+win32=5 once Clean has run.
            var detail = Code(error)
                + (refusal != null && refusal.Detail.Length > 0
                    ? "+" + refusal.Detail : string.Empty);
            return Record("pairing", "Pairing",
                coded ? message : "PAIRING_SERVER_FAILED", step, 0, win32, detail);
        }
        /// <summary>
        /// Writes the record unless it equals the previous pairing record.
        /// </summary>
        internal static void Failure(string step, int win32, Exception error) {
            var record = FailureRecord(step, win32, error);
            lock (gate) {
                if (lastPairing == record) return;
                lastPairing = record;
            }
            Write((ushort)EventLogEntryType.Warning, PairingFailure, record);
        }
        // The record that would be written when pairing refuses to continue,
        // without writing it.
        internal static string RefusedRecord(PairingVerb verb, PairingKind kind,
            string reason, string detail) {
            // The step is reply- followed by the lower-cased verb name, and the detail starts with
            // kind=, with any caller detail after a '+'.
            return Record("pairing", "Pairing", reason,
                "reply-" + verb.ToString().ToLowerInvariant(), 0, 0,
                "kind=" + kind + (string.IsNullOrEmpty(detail) ? string.Empty : "+" + detail));
        }
        internal static string RefusedRecord(PairingVerb verb, PairingKind kind,
            string reason, string detail, Exception cause) {
            if (cause == null) return RefusedRecord(verb, kind, reason, detail);
            // With a cause, the chosen HResult is split into the nt and win32 fields and also
            // appended in hex. For example 0x80070005 gives nt 0, win32 5 and +hr=0x80070005.
            var hr = Status(cause);
            return Record("pairing", "Pairing", reason,
                "reply-" + verb.ToString().ToLowerInvariant(),
                NtOf(hr), Win32Of(hr),
                "kind=" + kind
                    + (string.IsNullOrEmpty(detail) ? string.Empty : "+" + detail)
                    + "+hr=0x" + hr.ToString("x8"));
        }
        internal static void Refused(PairingVerb verb, PairingKind kind,
            string reason, string detail) {
            Refused(verb, kind, reason, detail, null);
        }
        internal static void Refused(PairingVerb verb, PairingKind kind,
            string reason, string detail, Exception cause) {
            var record = RefusedRecord(verb, kind, reason, detail, cause);
            lock (gate) {
                if (lastPairing == record) return;
                lastPairing = record;
            }
            Write((ushort)EventLogEntryType.Warning, PairingFailure, record);
        }
        // Walk the chain from the outermost frame: the last exception that
        // carries a recognised code wins. The innermost HResult is the
        // fallback.
        internal static int Status(Exception e) {
            var fallback = 0;
            var found = 0;
            var present = false;
            var depth = 0;
            for (var x = e; x != null && depth < 16; x = x.InnerException, depth++) {
                var hr = Hr(x);
                fallback = hr;
                if (Win32Of(hr) != 0 || NtOf(hr) != 0) { found = hr; present = true; }
            }
            return present ? found : fallback;
        }
        /// <summary>
        /// The HResult read is guarded so a throwing getter counts as 0.
        /// </summary>
        private static int Hr(Exception x) {
            try { return x.HResult; } catch { return 0; }
        }
        /// <summary>
        /// Returns the low 16 bits only when the upper half is exactly 0x8007. 0x80070005 gives 5,
        /// and 0x80004005 gives 0.
        /// </summary>
        internal static int Win32Of(int hr) {
            return (hr & unchecked((int)0xffff0000)) == unchecked((int)0x80070000)
                ? hr & 0xffff : 0;
        }
        /// <summary>
        /// Requires both bit 31 and bit 28 and clears bit 28 in the result. 0xD0000022 becomes
        /// 0xC0000022, and 0x80070005 gives 0.
        /// </summary>
        internal static int NtOf(int hr) {
            return (hr & 0x10000000) != 0 && (hr & unchecked((int)0x80000000)) != 0
                ? hr & ~0x10000000 : 0;
        }
        /// <summary>
        /// Not deduplicated: every probe is written while Budget allows. Replacing lastPairing lets
        /// a later identical failure or a listen be logged again.
        /// </summary>
        internal static void ProbeAnswered() {
            // The helper accepted a connection and answered.
            var record = Record("pairing", "Pairing", "PROBE_OK",
                "reply-probe", 0, 0, string.Empty);
            lock (gate) lastPairing = record;
            Write((ushort)EventLogEntryType.Information, PairingProbe, record);
        }
        // The exception types of the chain, plus the message of the innermost
        // exception that carries a recognised code.
        internal static string CrashDetail(object error) {
            var e = error as Exception;
            if (e == null) return error == null ? "none" : "non-exception";
            var seen = new StringBuilder();
            var depth = 0;
            for (var x = e; x != null && depth < 6; x = x.InnerException, depth++) {
                if (seen.Length > 0) seen.Append('/');
                seen.Append(x.GetType().Name);
            }
            var inner = DiagnosticCode.Innermost(e);
            if (inner != null) seen.Append(':').Append(inner.Message);
            return seen.ToString();
        }
        /// <summary>
        /// The mode is read under the gate so the crash record names the mode set by the latest
        /// Mode call, or Unknown before any.
        /// </summary>
        internal static string CrashRecord(object error, bool terminating) {
            string mode;
            lock (gate) mode = HelperDiagnostic.mode;
            return Record("crash", mode, "HELPER_UNHANDLED_EXCEPTION",
                terminating ? "terminating" : "continuing", 0, 0, CrashDetail(error));
        }
        // The once-per-process guard is the only protection against a fault
        // loop.
        internal static void Unhandled(object sender, UnhandledExceptionEventArgs e) {
            try {
                if (Interlocked.Exchange(ref crashed, 1) != 0) return;
                var record = CrashRecord(e == null ? null : e.ExceptionObject,
                    e == null || e.IsTerminating);
                Emit((ushort)EventLogEntryType.Error, Crash, record);
            } catch { }
        }
        /// <summary>
        /// Entry point for PairingTrace, which enforces its own budget, so these records never
        /// spend HelperDiagnostic's counter.
        /// </summary>
        internal static void Trace(
            ushort type, uint id, string record) {
            Emit(type, id, record);
        }
        private static void Write(
            ushort type, uint id, string record) {
            try {
                // The platform check comes before counting, so the budget is spent only where
                // records can actually be reported.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                lock (gate) {
                    if (written >= HelperDiagnostic.Budget) return;
                    written++;
                }
                Emit(type, id, record);
            } catch { }
        }
        /// <summary>
        /// Registration or report failures are ignored, so diagnostics never throw back into the
        /// caller.
        /// </summary>
        private static void Emit(
            ushort type, uint id, string record) {
            try {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                var handle = RegisterEventSourceW(null, Source);
                if (handle == IntPtr.Zero) return;
                try {
                    ReportEventW(
                        handle, type, 0, id, IntPtr.Zero, 1,
                        0U, new[] { record }, IntPtr.Zero);
                } finally {
                    DeregisterEventSource(handle);
                }
            } catch { }
        }
    }
    internal static class PairingTrace {
        internal const uint Reply = 113U;
        internal const uint Https = 114U;
        internal const uint Slow = 115U;
        /// <summary>
        /// Counts records across Emit until Reset. The dedupe set is capped at the same size.
        /// </summary>
        internal const int Budget = 192;
        /// <summary>
        /// A record that took at least 5000 ms is emitted with a null dedupe key, so it is always
        /// logged within the budget. Faster records are deduplicated by their text without the ms
        /// field.
        /// </summary>
        internal const int SlowMs = 5000;
        // First warning at 15 s, one more every 30 s while the handler is held.
        internal const int FirstSlowMs = 15000;
        internal const int EverySlowMs = 30000;
        // The repeat path stops on its own after this many occurrences.
        internal const int MaxSlow = 6;
        private static readonly object gate = new object();
        private static int written;
        private static readonly HashSet<string> seen =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Read by the Watch timer thread without the gate, hence volatile.
        /// </summary>
        private static volatile string stage = "idle";
        /// <summary>
        /// When set, records go to this function instead of the event log; its return value is
        /// ignored.
        /// </summary>
        internal static Func<string, bool> Sink = null;
        internal static string Stage {
            get { return stage; }
            // Cleaned on write, so a stage later embedded in a record is already safe.
            set { stage = HelperDiagnostic.Clean(value); }
        }
        internal static string LastHttps {
            get { lock (gate) return lastHttps; }
        }
        /// <summary>
        /// Clears the budget, dedupe keys, HTTPS and poll state and the learned clock offset. The
        /// authority counters are left alone; Begin zeroes them per verb.
        /// </summary>
        internal static void Reset() {
            lock (gate) {
                written = 0;
                seen.Clear();
                lastHttps = null;
                lastPoll = null;
                pollFailed = false;
                clockKnown = false;
                clockOffset = 0L;
            }
            stage = "idle";
        }
        private static string lastHttps;
        /// <summary>
        /// Offsets within plus or minus 120 s are treated as normal drift by ClockPart.
        /// </summary>
        internal const long SkewSeconds = 120L;
        private static string lastPoll;
        private static bool pollFailed;
        private static bool clockKnown;
        private static long clockOffset;
        internal static bool PollFailed {
            get { lock (gate) return pollFailed; }
        }
        internal static long? ClockOffset {
            get { lock (gate) return clockKnown ? (long?)clockOffset : null; }
        }
        // A fresh pipe carries no status yet.
        internal static void NewConnection() {
            lock (gate) {
                pollFailed = false;
                lastPoll = null;
            }
        }
        /// <summary>
        /// Only E2 results are tracked. A success clears the stored token, so Explain adds RETRY
        /// only while the latest E2 call failed.
        /// </summary>
        private static void Poll(string route, bool failed, string token) {
            if (route != "E2") return;
            lock (gate) {
                pollFailed = failed;
                lastPoll = failed ? token : null;
            }
        }
        // Only a Date header from an authenticated TLS response is trusted.
        // "r" is GMT and parsed invariant.
        internal static void ServerDate(string value, bool authenticated, DateTime localUtc) {
            if (!authenticated) return;
            if (value == null || value.Length > 64) return;
            DateTime when;
            if (!DateTime.TryParseExact(value.Trim(),
                    "r", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out when)) {
                return;
            }
            var offset = (long)Math.Round((when - localUtc).TotalSeconds);
            // Anything this far apart is a bad header, not a clock.
            if (offset > 315360000L || offset < -315360000L) return;
            lock (gate) {
                clockKnown = true;
                clockOffset = offset;
            }
        }
        // Small offsets return null. Minutes saturate at 99999.
        internal static string ClockPart() {
            var offset = ClockOffset;
            if (!offset.HasValue) return null;
            var value = offset.Value;
            if (value <= SkewSeconds && value >= -SkewSeconds) return null;
            var minutes = Math.Max(1L, (Math.Abs(value) + 30L) / 60L);
            if (minutes > 99999L) minutes = 99999L;
            return (value > 0L ? "CLOCK_BEHIND_" : "CLOCK_AHEAD_")
                + minutes.ToString(CultureInfo.InvariantCulture) + "M";
        }
        /// <summary>
        /// Copies every field of the view and replaces only the code.
        /// </summary>
        internal static InstallerPairingView WithCode(
            InstallerPairingView v, string code) {
            return new InstallerPairingView(v.Phase, code, v.ApprovalLink,
                v.MatchingCode, v.Business, v.Branch, v.Terminal, v.Expires,
                v.NextPoll, v.Consent, v.BusinessName, v.BranchName,
                v.TerminalLabel);
        }
        /// <summary>
        /// Only views in the pending, approved, expired, cancelled or hold phase that carry a code
        /// are changed. RETRY and the failed-poll token go only to pending or approved views; a
        /// clock skew part can go to any of the five.
        /// </summary>
        internal static InstallerPairingView Explain(InstallerPairingView v) {
            if (v == null || v.Code == null || v.Code == "RESET_DONE") return v;
            var active = v.Phase == InstallerPairingPhase.Pending
                || v.Phase == InstallerPairingPhase.Approved;
            if (!active
                && v.Phase != InstallerPairingPhase.Expired
                && v.Phase != InstallerPairingPhase.Cancelled
                && v.Phase != InstallerPairingPhase.Hold) {
                return v;
            }
            var parts = new List<string>(v.Code.Split(':'));
            var before = parts.Count;
            string failed;
            lock (gate) failed = pollFailed ? lastPoll : null;
            var skew = ClockPart();
            // The IndexOf check keeps RETRY from being added twice when the code already carries
            // it.
            if (active && failed != null && parts.IndexOf("RETRY") < 0) {
                parts.Add("RETRY");
                parts.Add(Token(failed));
            }
            if (skew != null) parts.Add(skew);
            var candidate = string.Join(":", parts.ToArray());
            // Code A:B with failed poll E2_S503 and skew CLOCK_BEHIND_3M first grows to five
            // parts. The added parts are then removed and the skew is put back, giving
            // A:B:CLOCK_BEHIND_3M.
            if (parts.Count > 4 && parts.Count > before && skew != null) {
                // The added parts are dropped; the skew alone is kept if it fits.
                parts.RemoveRange(before, parts.Count - before);
                if (parts.Count < 4) parts.Add(skew);
                candidate = string.Join(":", parts.ToArray());
            }
            // Three parts plus RETRY and a token with no skew makes five parts, so the view is
            // returned unchanged. So is a result equal to the old code or one ValidReason rejects.
            if (parts.Count > 4
                || candidate == v.Code
                || !InstallerPairingProtocol.ValidReason(candidate)) {
                return v;
            }
            return WithCode(v, candidate);
        }
        /// <summary>
        /// Default timer: first warning after 15 s, then every 30 s.
        /// </summary>
        internal static Watch Begin(PairingVerb verb) {
            return Begin(verb, FirstSlowMs, EverySlowMs);
        }
        /// <summary>
        /// Sets the stage to the verb name and zeroes the authority counters, so slow records for
        /// this verb show only its own decisions. The caller must dispose the returned Watch to
        /// stop its timer.
        /// </summary>
        internal static Watch Begin(PairingVerb verb, int first, int every) {
            var step = verb.ToString().ToLowerInvariant();
            Stage = step;
            lock (gate) {
                authChecks = 0L;
                authFull = 0L;
                authMs = 0L;
                authMax = 0L;
            }
            return new Watch(step, first, every);
        }

        private static long authChecks;
        private static long authFull;
        private static long authMs;
        private static long authMax;

        /// <summary>
        /// Negative durations count as zero; authMax keeps the longest single decision.
        /// </summary>
        internal static void Authority(bool full, long ms) {
            if (ms < 0L) ms = 0L;
            lock (gate) {
                authChecks++;
                if (full) authFull++;
                authMs += ms;
                if (ms > authMax) authMax = ms;
            }
        }

        // auth=<n>/<full>/<ms>/<max>: every decision the verb asked for, how
        // many of them were full, and the time spent.
        internal static string AuthorityDetail() {
            lock (gate) {
                return "auth=" + authChecks + "/" + authFull + "/"
                    + authMs + "/" + authMax;
            }
        }

        /// <summary>
        /// Produces a detail such as stage=https-E2+ms=16000+auth=3/1/40/25.
        /// </summary>
        internal static string SlowRecord(string verb, string current, long ms) {
            return HelperDiagnostic.Record("pairing-slow", "Pairing",
                "PAIRING_VERB_SLOW", "verb-" + verb, 0, 0,
                "stage=" + current + "+ms=" + ms + "+" + AuthorityDetail());
        }
        /// <summary>
        /// Reads the live stage, so it reports where the verb is at the time of the call, not where
        /// it began.
        /// </summary>
        internal static string Elapsed(Watch w) {
            return w == null ? "ms=0" : ("ms=" + w.Clock.ElapsedMilliseconds + "+stage=" + stage);
        }
        internal static string ReplyRecord(string verb, InstallerPairingView view, long ms) {
            return HelperDiagnostic.Record("pairing-reply", "Pairing",
                view == null ? "NONE" : view.Phase.ToString(), "reply-" + verb,
                0, 0, "code=" + (view == null ? string.Empty : view.Code)
                    + "+ms=" + ms);
        }
        /// <summary>
        /// A fast reply is logged once per distinct phase and code, because its dedupe key omits
        /// ms. A reply at or above 5000 ms is always logged. The stage returns to idle only after
        /// the emit, and any failure is swallowed.
        /// </summary>
        internal static void Replied(PairingVerb verb, InstallerPairingView view, Watch w) {
            try {
                var ms = w == null ? 0L : w.Clock.ElapsedMilliseconds;
                var id = verb.ToString().ToLowerInvariant();
                Emit(Reply, (ushort)EventLogEntryType.Information,
                    ReplyRecord(id, view, ms),
                    ms >= SlowMs ? null : HelperDiagnostic.Record(
                        "pairing-reply", "Pairing",
                        view == null ? "NONE" : view.Phase.ToString(), "reply-" + id,
                        0, 0, "code=" + (view == null ? string.Empty : view.Code)));
                Stage = "idle";
            } catch { }
        }
        /// <summary>
        /// Only a Ready view whose code is exactly RESUME_OPENING gains the last HTTPS outcome,
        /// e.g. RESUME_OPENING:E2:S503. A null route or a reason ValidReason rejects keeps the
        /// view.
        /// </summary>
        internal static InstallerPairingView Annotate(InstallerPairingView view) {
            if (view == null || view.Phase != InstallerPairingPhase.Ready
                || view.Code != "RESUME_OPENING") {
                return view;
            }
            var route = LastHttps;
            if (route == null) return view;
            var reason = "RESUME_OPENING:" + route;
            return InstallerPairingProtocol.ValidReason(reason)
                ? InstallerPairingView.Status(InstallerPairingPhase.Ready, reason)
                : view;
        }
        // The path picks the route and nothing else of the URL.
        // Query strings and hosts are ignored, so a token can never reach the log.
        internal static string Route(string url) {
            string path;
            try { path = new Uri(url).AbsolutePath; } catch { return "OTHER"; }
            if (path == "/api/bridge/v1/enrollment/challenges") return "E1";
            const string Prefix = "/api/bridge/v1/enrollment/challenges/";
            if (path.StartsWith(Prefix, StringComparison.Ordinal)) {
                if (path.EndsWith("/credential", StringComparison.Ordinal)) return "E3";
                if (path.EndsWith("/cancel", StringComparison.Ordinal)) return "E5";
                return "E2";
            }
            const string device = "/api/bridge/v1/devices/";
            if (path.StartsWith(device, StringComparison.Ordinal)) {
                if (path.EndsWith("/status", StringComparison.Ordinal)) return "D2";
                if (path.EndsWith("/heartbeat", StringComparison.Ordinal)) return "D1";
                if (path.EndsWith("/display", StringComparison.Ordinal)) return "D3";
            }
            return "OTHER";
        }
        // The exception names and any recognised code in the chain, plus the
        // last HResult in hex.
        internal static string NetCode(Exception e) {
            var s = new StringBuilder();
            var depth = 0;
            var hr = 0;
            for (var x = e; x != null && depth < 6; x = x.InnerException, depth++) {
                if (s.Length > 0) s.Append('/');
                s.Append(x.GetType().Name);
                var web = x as WebException;
                if (web != null) s.Append(':').Append(web.Status);
                var socket = x as System.Net.Sockets.SocketException;
                if (socket != null) s.Append(':').Append(socket.SocketErrorCode);
                if (DiagnosticCode.Is(x.Message)) s.Append(':').Append(x.Message);
                try { hr = x.HResult; } catch { }
            }
            return s.Append("+hr=0x").Append(hr.ToString("x8")).ToString();
        }
        /// <summary>
        /// Only A-Z and 0-9 survive; everything else becomes '_', up to 40 characters. For example
        /// text/html becomes TEXT_HTML.
        /// </summary>
        internal static string Token(string text) {
            var s = new StringBuilder();
            // ToUpperInvariant, not ToUpper, so the token does not depend on
            // the user's culture. The length is capped.
            foreach (var c in (text ?? string.Empty).ToUpperInvariant()) {
                if (s.Length >= 40) break;
                s.Append(c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' ? c : '_');
            }
            return s.ToString();
        }
        /// <summary>
        /// The record doubles as its own dedupe key, so each route's begin is logged once per
        /// Reset.
        /// </summary>
        internal static void HttpsBegin(string route) {
            Stage = "https-" + route;
            Emit(Https, (ushort)EventLogEntryType.Information,
                HelperDiagnostic.Record("https", "Pairing", "HTTPS_BEGIN", "https-" + route,
                    0, 0, string.Empty),
                HelperDiagnostic.Record("https", "Pairing", "HTTPS_BEGIN", "https-" + route,
                    0, 0, string.Empty));
        }
        internal static void HttpsDone(string route, int status, long ms) {
            HttpsDone(route, status, null, ms);
        }
        // The content type is reduced to a token so nothing raw of the header
        // value reaches the log.
        internal static void HttpsDone(string route, int status, string ct, long ms) {
            // 204 gives 2XX, 404 gives 4XX, and 101 or 600 gives OTHER.
            var cls = status >= 200 && status < 300 ? "2XX"
                : status >= 300 && status < 400 ? "3XX"
                : status >= 400 && status < 500 ? "4XX"
                : status >= 500 && status < 600 ? "5XX" : "OTHER";
            // The content token is shown only for a non-2XX status with a known content class.
            var part = cls == "2XX" || ct == null
                ? string.Empty : "+ct=" + Token(ct);
            // lastHttps becomes e.g. E2:S503:TEXT_HTML for Annotate. The poll token uses
            // underscores instead, E2_S503_TEXT_HTML, which Token keeps intact in Explain.
            lock (gate) lastHttps = route + ":S" + status
                + (part == string.Empty ? string.Empty : ":" + Token(ct));
            Poll(route, cls != "2XX", route + "_S" + status
                + (part == string.Empty ? string.Empty : "_" + Token(ct)));
            Stage = "after-https-" + route;
            // Non-2XX statuses are Warnings. A slow call passes a null dedupe key, so it is logged
            // even when an identical fast result was already seen.
            Emit(Https, (ushort)(cls == "2XX"
                    ? EventLogEntryType.Information : EventLogEntryType.Warning),
                HelperDiagnostic.Record("https", "Pairing", "HTTPS_STATUS_" + cls,
                    "https-" + route, 0, 0, "status=" + status + part + "+ms=" + ms),
                ms >= SlowMs ? null : HelperDiagnostic.Record("https", "Pairing",
                    "HTTPS_STATUS_" + cls, "https-" + route, 0, 0,
                    "status=" + status + part));
        }
        /// <summary>
        /// head is the outermost exception type as a token, e.g. WEBEXCEPTION. The full chain from
        /// NetCode goes only into the record detail.
        /// </summary>
        internal static void HttpsFailed(string route, Exception e, long ms) {
            var code = NetCode(e);
            var head = e == null ? "UNKNOWN" : Token(e.GetType().Name);
            lock (gate) lastHttps = route + ":" + head;
            Poll(route, true, route + "_" + head);
            Stage = "after-https-" + route;
            Emit(Https, (ushort)EventLogEntryType.Warning,
                HelperDiagnostic.Record("https", "Pairing", "HTTPS_FAILED", "https-" + route,
                    0, 0, code + "+ms=" + ms),
                ms >= SlowMs ? null : HelperDiagnostic.Record("https", "Pairing",
                    "HTTPS_FAILED", "https-" + route, 0, 0, code));
        }
        /// <summary>
        /// Below 5000 ms nothing is written. Every slow step uses a null dedupe key, so each one
        /// spends Budget.
        /// </summary>
        internal static void SlowStep(string step, long ms) {
            if (ms >= SlowMs) {
                Emit(Https, (ushort)EventLogEntryType.Warning,
                    HelperDiagnostic.Record("step", "Pairing", "PAIRING_STEP_SLOW", step,
                        0, 0, "ms=" + ms), null);
            }
        }
        // A null dedupe key skips the once-per-story check; the overall
        // budget still applies.
        private static void Emit(uint id, ushort type, string record, string dedupe) {
            try {
                lock (gate) {
                    if (dedupe != null) {
                        if (seen.Count >= PairingTrace.Budget || !seen.Add(dedupe)) return;
                    }
                    if (written >= PairingTrace.Budget) return;
                    written++;
                }
                var sink = Sink;
                if (sink != null) { sink(record); return; }
                HelperDiagnostic.Trace(type, id, record);
            } catch { }
        }
        // A handler that has not come back yet.
        internal sealed class Watch : IDisposable {
            internal readonly string Verb;
            internal readonly Stopwatch Clock = Stopwatch.StartNew();
            private Timer timer;
            private int fired;
            internal Watch(string verb, int first, int every) {
                Verb = verb;
                if (first > 0) {
                    // The first tick comes after first ms, then one every every ms. A non-positive
                    // first leaves no timer, so no warnings are raised.
                    timer = new Timer(Tick, null, first, every);
                }
            }
            private void Tick(object state) {
                try {
                    // The seventh tick stops the timer instead of reporting, so at most six slow
                    // records appear per Watch. With the defaults they fall at 15, 45, 75, 105,
                    // 135 and 165 s.
                    if (Interlocked.Increment(ref fired) > MaxSlow) {
                        var t = timer;
                        if (t != null) t.Change(Timeout.Infinite, Timeout.Infinite);
                        return;
                    }
                    PairingTrace.Emit(Slow, (ushort)EventLogEntryType.Warning,
                        PairingTrace.SlowRecord(Verb, PairingTrace.stage,
                            Clock.ElapsedMilliseconds), null);
                } catch { }
            }
            /// <summary>
            /// The Clock is stopped so a later Elapsed or Replied reads the handler's own duration.
            /// </summary>
            public void Dispose() {
                var t = timer;
                timer = null;
                if (t != null) {
                    try { t.Dispose(); } catch { }
                }
                Clock.Stop();
            }
        }
        /// <summary>
        /// Adapter that hands pairing progress callbacks to the static trace.
        /// </summary>
        internal sealed class Progress : IPairingProgress {
            public void Stage(string value) { PairingTrace.Stage = value; }
            public void Authority(bool full, long ms) {
                PairingTrace.Authority(full, ms);
            }
        }
    }
}
