/*
 * Runs a device's enrollment as a journaled state machine: each network exchange goes through the
 * engine, and each phase change is committed to the journal before the in-memory checkpoint
 * advances. Public entry points take the gate lock, install a per-call OperationGuard, check that
 * the journal still holds the same checkpoint instance, send one request, then commit the phase
 * the reply implies and check the journal again. Step drives the pairing and status exchanges,
 * Heartbeat sends sequenced device reports, and the pairing helpers recover, inspect or cancel a
 * challenge. Any unexpected failure poisons the instance, so Phase reports Hold from then on.
 * RequestStop, CloseForRestart and Dispose end the instance, and the last two leave a final phase
 * in the journal when they can.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;

namespace Selnevan.Bridge.ControlLifecycle
{
    /// <summary>
    /// Shared state is guarded by gate, except current and poisoned, which are volatile so
    /// lock-free getters can read them. operationGuard also serves as a busy flag: an entry point
    /// that finds it non-null returns without sending.
    /// </summary>
    internal sealed class EnrollmentCoordinator : IDisposable
    {
        /// <summary>
        /// Base path for the challenge exchanges; a challenge id, or the id plus "/cancel" or
        /// "/credential", is appended to it.
        /// </summary>
        const string Root = "/api/bridge/v1/enrollment/challenges";
        readonly Engine engine;
        readonly IEnrollmentJournal journal;
        readonly DeviceKey key;
        /// <summary>
        /// The last checkpoint read from or committed to the journal. Check compares it with the
        /// journal by reference, so it must stay the exact instance the journal returns.
        /// </summary>
        volatile EnrollmentCheckpoint current;
        /// <summary>
        /// Optional observer, set only through AttachSourceObservation, that is told about status
        /// and heartbeat traffic and invalidated on failures.
        /// </summary>
        SourcePermission sourceObservation;
        Func<long> sourceClock;
        OperationGuard operationGuard;
        /// <summary>
        /// Once set, it is never cleared, and Phase reports Hold whatever the journal holds.
        /// </summary>
        volatile bool poisoned;
        bool disposed;
        /// <summary>
        /// Passed by reference to every engine call, so it carries over from one exchange to the
        /// next.
        /// </summary>
        string previousNonce;
        string presentationJson;
        bool pairingCancelled;
        /// <summary>
        /// Earliest time for the next pairing poll, with 0 until the first challenge reply.
        /// PollDeferred only honours it while it lies no further ahead than pairingPollDelay.
        /// </summary>
        long pairingNextPoll;
        long pairingPollDelay;
        /// <summary>
        /// Last short reason code for a refusal or failure, read through LastDeferral. Each entry
        /// point clears it first.
        /// </summary>
        string deferral;
        string lastStage;
        /// <summary>
        /// How far, in seconds, the caller's clock may run behind the checkpoint's recorded time
        /// before ClockRefused rejects it.
        /// </summary>
        internal const long MaxBackwardSkewSeconds = 300;
        internal Action<string> Marker;
        long statusObservations;
        /// <summary>
        /// Heartbeat sequence numbers are reserved in blocks of this size, so the journal is
        /// written once per block rather than once per heartbeat.
        /// </summary>
        internal const int HeartbeatReservation = 1048576;
        /// <summary>
        /// Set when a heartbeat gets a reply that is not an observation and is not a conclusive
        /// refusal. Phase then reports StatusUnknown until a status reply clears it.
        /// </summary>
        bool heartbeatUnknown;
        readonly object gate = new object();
        readonly StopSignal stop = new StopSignal();
        int heartbeatInterval = 60;
        int pairingPollInterval = 5;
        /// <summary>
        /// Last heartbeat sequence number handed out by this instance, with -1 meaning none yet. It
        /// must stay below the reserved bound held in current.Sequence.
        /// </summary>
        long sentSequence = -1;
        /// <summary>
        /// Builds a coordinator with no engine, key or journal and an Unconfigured checkpoint at
        /// revision 0. Every exchange entry point refuses such an instance, because Terminal treats
        /// Unconfigured as terminal.
        /// </summary>
        EnrollmentCoordinator()
        {
            current = new EnrollmentCheckpoint(0, EnrollmentPhase.Unconfigured, null, null, null, 0, 0, 0, 0);
        }
        internal EnrollmentCoordinator(Engine engine, DeviceKey key, IEnrollmentJournal journal)
        {
            // ArgumentNullException is thrown without a parameter name whichever argument is null.
            if (engine == null || key == null || journal == null) throw new ArgumentNullException();
            this.engine = engine;
            this.key = key;
            this.journal = journal;
            // The journal must already hold a checkpoint; with nothing stored, this constructor
            // refuses to start an enrollment.
            current = journal.Read();
            if (current == null) throw new InvalidOperationException("NO_FRESH_PROTECTED_ENROLLMENT_INTENT");
            // Rejects a stored checkpoint that is out of range before anything else uses it:
            // negative counters, times outside the fixed bound, an undefined phase, a missing
            // enrollment text, enrollment or binding text over 16 KiB, or a challenge id over 36
            // characters.
            if (current.Revision < 0 || current.Time < 0 || current.Time > 253402300799L ||
                current.Expires < 0 || current.Expires > 253402300799L || current.Sequence < 0 || current.Consent < 0 ||
                !Enum.IsDefined(typeof(EnrollmentPhase), current.Phase) ||
                current.Enrollment == null || current.Enrollment.Length > 16 * 1024 ||
                (current.Binding != null && current.Binding.Length > 16 * 1024) ||
                (current.Challenge != null && current.Challenge.Length > 36))
            {
                throw new System.FormatException("CHECKPOINT_BOUNDS");
            }
            // Round-trips the stored request through the codec and compares it with the key's
            // public enrollment JSON. If the journal belongs to another key or another intent,
            // construction fails instead of resuming it.
            var request = (E1Request)TypedCodec.Parse("E1_request", Encoding.UTF8.GetBytes(current.Enrollment));
            if (!KeyPublic.Equal(TypedCodec.Serialize("E1_request", request), Encoding.UTF8.GetBytes(key.PublicEnrollmentJson)))
                throw new InvalidOperationException("RETRY_KEY_OR_INTENT_CHANGED");
        }
        internal string LastDeferral { get { lock (gate) return deferral; } }
        /// <summary>
        /// Records the stage so CatchDiag can name where a failure happened, then calls the
        /// optional Marker hook with the same text.
        /// </summary>
        void Mark(string stage)
        {
            lastStage = stage;
            var marker = Marker;
            if (marker != null) marker(stage);
        }
        /// <summary>
        /// Refuses a time outside the fixed bound, or more than MaxBackwardSkewSeconds behind the
        /// checkpoint. For example, with checkpoint Time 1000, now 650 is 350 seconds behind and is
        /// refused, while now 750 passes. Save records Math.Max(now, Time), so the stored time
        /// never moves backward.
        /// </summary>
        bool ClockRefused(long now)
        {
            if (now < 0 || now > 253402300799L || (now < current.Time && current.Time - now > MaxBackwardSkewSeconds))
            {
                deferral = "CLOCK_REGRESSION";
                return true;
            }
            return false;
        }
        /// <summary>
        /// Always returns the unconfigured coordinator from the private constructor.
        /// </summary>
        internal static EnrollmentCoordinator Production()
        {
            return FromUntrustedInstalledPolicy(null, 0, 0, 0, 0);
        }
        /// <summary>
        /// Validates installed policy bytes but returns an unconfigured coordinator either way. A
        /// FormatException from parsing or from the constraint check poisons it, so it reports
        /// Hold; null bytes give a plain Unconfigured one. Other exception types propagate to the
        /// caller.
        /// </summary>
        internal static EnrollmentCoordinator FromUntrustedInstalledPolicy(
            byte[] bytes,
            long now,
            long observedTime,
            long observedRevision,
            long observedEpoch)
        {
            var closed = new EnrollmentCoordinator();
            if (bytes == null) return closed;
            try
            {
                UntrustedEnrollmentPolicy.Parse(bytes).CheckConstraints(
                    now,
                    observedTime,
                    observedRevision,
                    observedEpoch);
            }
            catch (FormatException) { closed.poisoned = true; }
            return closed;
        }
        /// <summary>
        /// Builds the durable journal for the context and hands it to the validating constructor.
        /// If construction throws, the journal is disposed before the exception is rethrown, and a
        /// failure while disposing is ignored.
        /// </summary>
        internal static EnrollmentCoordinator OpenStored(Engine engine, DeviceKey key, EnrollmentContext context)
        {
            if (engine == null || key == null || context == null) throw new ArgumentNullException();
            var store = new WindowsEnrollmentStore();
            var journal = new DurableEnrollmentJournal(store, context);
            try { return new EnrollmentCoordinator(engine, key, journal); }
            catch
            {
                try { journal.Dispose(); } catch { }
                throw;
            }
        }
        internal bool PairingCancelled { get { lock (gate) return pairingCancelled; } }
        internal string PairingPresentation { get { lock (gate) return presentationJson; } }
        internal long PairingExpires { get { return current.Expires; } }
        internal long PairingNextPoll { get { lock (gate) return pairingNextPoll; } }
        /// <summary>
        /// Returns the stored next-poll time while polling is deferred, otherwise now itself,
        /// meaning a poll may happen immediately.
        /// </summary>
        internal long PairingNextPollAt(long now)
        {
            lock (gate) return PollDeferred(now) ? pairingNextPoll : now;
        }
        /// <summary>
        /// Defers only while the next poll lies ahead by at most the current delay. With delay 5
        /// and next poll at 105, now 102 defers. Now 90 is 15 seconds early, more than the delay,
        /// so the stored schedule is ignored and polling is allowed.
        /// </summary>
        bool PollDeferred(long now)
        {
            return now < pairingNextPoll && !(pairingNextPoll - now > pairingPollDelay);
        }
        internal string PairingChallenge { get { return current.Challenge; } }
        /// <summary>
        /// Only applies to an unbound pairing that has a challenge and no call in flight. Apart
        /// from a refused clock, every path past this test poisons the instance: confirmed
        /// cancellation poisons it, and any exception is caught and poisons it too.
        /// </summary>
        internal EnrollmentPhase CancelPairing(long now, CancellationToken cancel, Action authorityCheck)
        {
            lock (gate)
            {
                if (Terminal || operationGuard != null || current.Binding != null || current.Challenge == null)
                    return Phase;
                deferral = null;
                try
                {
                    operationGuard = new OperationGuard(cancel, stop, authorityCheck);
                    Check();
                    if (ClockRefused(now)) return Phase;
                    // Hold is committed before the cancel request goes out, so an interruption
                    // during the exchange leaves the journal in Hold rather than Pending.
                    Save(EnrollmentPhase.Hold, now);
                    Mark("engine-E5");
                    var result = engine.Attempt(new Operation(Route.E5, "POST",
                        Root + "/" + current.Challenge + "/cancel", new E5Request(), 0, null, operationGuard),
                        cancel, ref previousNonce);
                    Check();
                    // Only a 200 observation for the cancel route counts as confirmation. Any
                    // other outcome throws, and the catch below turns that into a poisoned Hold.
                    if (result.Outcome != Outcome.Observation || !(result.Observation is E5Response200))
                        throw new IOException("CANCEL_UNCONFIRMED");
                    presentationJson = null;
                    pairingCancelled = true;
                    poisoned = true;
                    return Phase;
                }
                catch { poisoned = true; return Phase; }
                finally { operationGuard = null; }
            }
        }
        /// <summary>
        /// Read-only check of the server's challenge state, which never writes the journal. It
        /// returns true only when the server reports the challenge expired, cancelled or rotated
        /// with no credential ready; otherwise deferral names the reason. Exceptions are not caught
        /// here.
        /// </summary>
        internal bool ChallengeClosed(long now, CancellationToken cancel, Action authorityCheck)
        {
            lock (gate)
            {
                deferral = null;
                if (engine == null || disposed || stop.IsStopped || operationGuard != null ||
                    current.Binding != null || current.Challenge == null)
                {
                    deferral = "CHALLENGE_NOT_APPLICABLE"; return false;
                }
                try
                {
                    operationGuard = new OperationGuard(cancel, stop, authorityCheck);
                    operationGuard.Check();
                    Mark("engine-E2");
                    var result = engine.Attempt(new Operation(Route.E2, "GET", Root + "/" + current.Challenge,
                        null, 0, null, operationGuard), cancel, ref previousNonce);
                    Mark("after-engine-E2");
                    operationGuard.Check(); cancel.ThrowIfCancellationRequested();
                    var response = result.Outcome == Outcome.Observation ? result.Observation as E2Response200 : null;
                    if (response == null) { deferral = "CHALLENGE_UNCONFIRMED"; return false; }
                    if (!response.CredentialReady && (response.State == ChallengeState.expired ||
                        response.State == ChallengeState.cancelled || response.State == ChallengeState.rotated))
                        return true;
                    deferral = "CHALLENGE_" + response.State.ToString().ToUpperInvariant();
                    return false;
                }
                finally { operationGuard = null; }
            }
        }
        /// <summary>
        /// Rebuilds the presentation text after a restart by resending the durable enrollment
        /// request. It runs only for a Pending, unbound, unexpired challenge on an instance that is
        /// neither poisoned nor cancelled. It updates the poll interval but leaves the journal and
        /// the next-poll time unchanged.
        /// </summary>
        internal bool RecoverPresentation(long now, CancellationToken cancel, Action authorityCheck)
        {
            lock (gate)
            {
                deferral = null;
                if (presentationJson != null) return true;
                if (engine == null || disposed || poisoned || pairingCancelled || stop.IsStopped ||
                    operationGuard != null || current.Phase != EnrollmentPhase.Pending ||
                    current.Binding != null || current.Challenge == null || now >= current.Expires)
                {
                    deferral = "PRESENTATION_NOT_APPLICABLE"; return false;
                }
                try
                {
                    operationGuard = new OperationGuard(cancel, stop, authorityCheck);
                    operationGuard.Check();
                    var body = TypedCodec.Parse("E1_request", Encoding.UTF8.GetBytes(current.Enrollment));
                    // E1 freshness matches the exact durable request with the new
                    // engine; rebuilding an in-memory copy would alter/drop its
                    // freshness reference and can turn a safe retry into error.
                    {
                        Mark("engine-E1");
                        var result = engine.Attempt(new Operation(Route.E1, "POST", Root, body, 0, null,
                            operationGuard), cancel, ref previousNonce);
                        Mark("after-engine-E1");
                        operationGuard.Check(); cancel.ThrowIfCancellationRequested();
                        var response = result.Outcome == Outcome.Observation
                            ? result.Observation as E1Response201 : null;
                        // The reply must name the same challenge and the same expiry, in whole
                        // seconds, as the journal. Otherwise it is treated as unconfirmed and
                        // nothing is stored.
                        if (response == null || response.ChallengeId != current.Challenge ||
                            Epoch(response.ExpiresAt) != current.Expires)
                        {
                            deferral = "PRESENTATION_UNCONFIRMED"; return false;
                        }
                        presentationJson = Encoding.UTF8.GetString(TypedCodec.Serialize("E1_response_201", response));
                        pairingPollInterval = response.PollInterval;
                        return true;
                    }
                }
                finally { operationGuard = null; }
            }
        }
        /// <summary>
        /// Fetches the display document for the bound device using the binding's device id and
        /// generation. It returns null when the instance is not BoundObserved or usable, or when
        /// the reply is not a 200 observation. No phase or journal change follows from the result.
        /// </summary>
        internal D3Response200 ReadDisplay(CancellationToken cancel, Action authorityCheck)
        {
            lock (gate)
            {
                if (engine == null || disposed || stop.IsStopped || poisoned || operationGuard != null ||
                    Phase != EnrollmentPhase.BoundObserved || current.Binding == null)
                    return null;
                var binding = (E3Response200)TypedCodec.Parse("E3_response_200",
                    Encoding.UTF8.GetBytes(current.Binding));
                try
                {
                    operationGuard = new OperationGuard(cancel, stop, authorityCheck);
                    operationGuard.Check();
                    Mark("engine-D3");
                    var result = engine.Attempt(new Operation(Route.D3, "GET", "/api/bridge/v1/devices/" +
                        binding.DeviceId + "/display", null, binding.BindingGeneration, binding.DeviceId,
                        operationGuard), cancel, ref previousNonce);
                    Mark("after-engine-D3");
                    return result.Outcome == Outcome.Observation
                        ? result.Observation as D3Response200 : null;
                }
                finally { operationGuard = null; }
            }
        }
        internal long StatusObservations
        {
            get { lock (gate) return statusObservations; }
        }
        /// <summary>
        /// Precedence is stop first, then poison, then an unknown heartbeat on a bound enrollment,
        /// then the journaled phase. So a stopped instance reports Stopped even if it was poisoned.
        /// </summary>
        internal EnrollmentPhase Phase
        {
            get
            {
                if (stop.IsStopped) return EnrollmentPhase.Stopped;
                if (poisoned) return EnrollmentPhase.Hold;
                if (heartbeatUnknown && current.Phase == EnrollmentPhase.BoundObserved)
                    return EnrollmentPhase.StatusUnknown;
                return current.Phase;
            }
        }
        internal long HeartbeatSequence { get { lock (gate) return sentSequence; } }
        internal string BindingJson { get { return current.Binding; } }
        // Used only to serialize an already bound D2 request in the runtime;
        // it does not make this coordinator trusted or effect-capable.
        internal string EnrollmentJson { get { return current.Enrollment; } }
        internal string EnrollmentOrigin { get { return engine == null ? null : engine.Origin; } }
        internal int ConsentRevision { get { return current.Consent; } }
        internal int Sequence { get { return current.Sequence; } }
        internal int HeartbeatIntervalSeconds { get { return heartbeatInterval; } }
        /// <summary>
        /// Constant false, whatever the phase.
        /// </summary>
        internal bool CanAuthorizeEffects { get { return false; } }
        internal bool AutoRotateQr { get { return false; } }
        internal string ManualQrState
        {
            get { return Phase == EnrollmentPhase.Unconfigured
                    ? "UNCONFIGURED — QR unavailable" : "TEST/OBSERVATION ONLY — QR rendering unavailable"; }
        }
        /// <summary>
        /// Attaches only once, and only to a live, bound coordinator with no call in flight. The
        /// observation's current device, generation and consent must match the stored binding and
        /// consent, or attachment is refused. Invalidate is called on it before it is kept, and the
        /// monotonic clock is stored to timestamp later reports.
        /// </summary>
        internal void AttachSourceObservation(SourcePermission observation, Func<long> monotonic)
        {
            lock (gate)
            {
                if (observation == null || monotonic == null || sourceObservation != null || operationGuard != null ||
                    Terminal || current.Binding == null) throw new InvalidOperationException("SOURCE_OBSERVATION_ATTACHMENT");
                var binding = (E3Response200)TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(current.Binding));
                if (binding.DeviceId != observation.Current.Device || binding.BindingGeneration != observation.Current.Generation ||
                    current.Consent != observation.Current.Consent) throw new InvalidOperationException("SOURCE_CURRENT_MISMATCH");
                observation.Invalidate();
                sourceClock = monotonic;
                sourceObservation = observation;
            }
        }
        /// <summary>
        /// Takes no lock, so another thread can call it while an exchange holds gate. That exchange
        /// sees the stop through the shared StopSignal, both in its guard and in Check.
        /// </summary>
        internal void RequestStop()
        {
            stop.Stop();
            var observation = sourceObservation; if (observation != null) observation.Invalidate();
            if (key != null) key.Stop();
        }
        /// <summary>
        /// Phases in which Step, CancelPairing and AttachSourceObservation do nothing. It reads
        /// Phase, so a poisoned or stopped instance counts as terminal whatever the journal says.
        /// </summary>
        bool Terminal
        {
            get
            {
                var phase = Phase;
                return phase == EnrollmentPhase.Unconfigured || phase == EnrollmentPhase.Hold ||
                    phase == EnrollmentPhase.Stopped || phase == EnrollmentPhase.Revoked ||
                    phase == EnrollmentPhase.Expired || phase == EnrollmentPhase.ExpiredAfterApproval;
            }
        }
        /// <summary>
        /// Verifies the lease in order: the guard, the local flags, a fresh journal read (through
        /// the guard when the journal supports one), the guard again, then a reference comparison
        /// with current. Any difference, including a stop that arrives during the read, throws.
        /// </summary>
        void Check()
        {
            if (operationGuard != null) operationGuard.Check();
            if (disposed || poisoned || stop.IsStopped) throw new InvalidOperationException("ENROLLMENT_HOLD");
            var guarded = journal as IGuardedEnrollmentJournal;
            var checkpoint = guarded == null ? journal.Read() : guarded.Read(operationGuard);
            if (operationGuard != null) operationGuard.Check();
            if (!object.ReferenceEquals(checkpoint, current) || stop.IsStopped)
                throw new InvalidOperationException("ENROLLMENT_LEASE_CHANGED");
        }
        /// <summary>
        /// Runs Check, returns early when nothing would change, and otherwise commits a checkpoint
        /// with the next revision. Only after the commit does current advance, and a second Check
        /// then requires the journal to return that new instance. A failed commit leaves current
        /// untouched.
        /// </summary>
        void Save(EnrollmentPhase phase, long now, string challenge, string binding, long expires, int consent, int sequence)
        {
            Mark("journal-verify"); Check();
            if (phase == current.Phase && challenge == current.Challenge && binding == current.Binding &&
                expires == current.Expires && consent == current.Consent && sequence == current.Sequence)
                return;
            // Revision cannot wrap past long.MaxValue; the save throws instead.
            if (current.Revision == long.MaxValue) throw new InvalidOperationException("REVISION_EXHAUSTED");
            var next = new EnrollmentCheckpoint(current.Revision + 1, phase, current.Enrollment, challenge,
                binding, Math.Max(now, current.Time), expires, consent, sequence);
            Mark("journal-commit-" + phase);
            if (operationGuard != null) operationGuard.Check();
            var guarded = journal as IGuardedEnrollmentJournal;
            if (guarded != null) guarded.Commit(current, next, operationGuard); else journal.Commit(current, next);
            current = next; Mark("journal-readback"); Check();
        }
        void Save(EnrollmentPhase phase, long now)
        {
            Save(phase, now, current.Challenge, current.Binding, current.Expires, current.Consent, current.Sequence);
        }
        /// <summary>
        /// Invalidates any attached observation and tries to commit Hold, ignoring a failed save
        /// (for example when the lease has already changed). The instance is poisoned either way,
        /// so Phase reports Hold.
        /// </summary>
        void FailClosed(long now)
        {
            if (sourceObservation != null) sourceObservation.Invalidate();
            try { Save(EnrollmentPhase.Hold, Math.Max(now, current.Time)); } catch { }
            poisoned = true;
        }
        /// <summary>
        /// Parses an exact UTC timestamp with a trailing Z and converts it to Unix seconds. For
        /// example, "1970-01-01T00:00:10Z" gives 100000000 ticks after the epoch offset is removed,
        /// which is 10 seconds. Any other format throws a FormatException.
        /// </summary>
        static long Epoch(string text)
        {
            return (DateTime.ParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal).Ticks - 621355968000000000L) / 10000000L;
        }

        // Diagnostics only: no-echo, minimized, bounded tokens (no identifiers,
        // key material, QR/code/credential bytes, hostnames or paths).
        static string DiagTok(string s)
        {
            // Uppercases the text and turns anything outside A-Z and 0-9 into an underscore, so
            // "engine-E2" becomes "ENGINE_E2". Null or empty text becomes "X".
            if (string.IsNullOrEmpty(s)) return "X";
            char[] a = s.ToCharArray();
            for (int i = 0; i < a.Length; i++) {
                char c = Char.ToUpperInvariant(a[i]);
                a[i] = ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) ? c : '_';
            }
            return new string(a);
        }
        static string DiagCap(string s, int max)
        {
            string t = DiagTok(s);
            return t.Length > max ? t.Substring(0, max) : t;
        }
        /// <summary>
        /// Joins the prefix, the context tokens and the signal with underscores, dropping context
        /// tokens from the end until the result fits in 64 characters. The signal is first capped
        /// at 58 characters. For example, if "FAIL_PENDING_ENGINE_E2_SIG" were too long,
        /// "FAIL_PENDING_SIG" would be tried next, then "FAIL_SIG".
        /// </summary>
        static string DiagPack(string prefix, string[] ctx, string signal)
        {
            string sig = string.IsNullOrEmpty(signal) ? "X" : signal;
            if (sig.Length > 58) sig = sig.Substring(0, 58);
            for (int k = ctx.Length; k >= 0; k--) {
                var sb = new StringBuilder(prefix);
                for (int i = 0; i < k; i++) {
                    if (string.IsNullOrEmpty(ctx[i])) continue;
                    sb.Append('_');
                    sb.Append(ctx[i]);
                }
                sb.Append('_');
                sb.Append(sig);
                if (sb.Length <= 64) return sb.ToString();
            }
            string last = prefix + "_" + sig;
            return last.Length > 64 ? last.Substring(0, 64) : last;
        }
        /// <summary>
        /// Walks at most eight levels of inner exceptions and keeps the deepest message that
        /// ProviderDiag allows, or null if none is allowed.
        /// </summary>
        static string InnerCode(Exception e)
        {
            string best = null;
            int depth = 0;
            for (Exception c = e; c != null && depth < 8; c = c.InnerException, depth++) {
                if (ProviderDiag.Allowed(c.Message)) best = c.Message;
            }
            return best;
        }
        /// <summary>
        /// Prefers an allowed inner message as the signal. Otherwise it uses the exception type
        /// name, capped at 28 characters, plus "_HR" and the HResult as eight uppercase hex digits.
        /// The phase and the last stage are added as context.
        /// </summary>
        static string CatchDiag(EnrollmentPhase phase, string stage, Exception ex)
        {
            string inner = InnerCode(ex);
            string sig = inner != null ? inner : DiagCap(ex.GetType().Name, 28) +
                "_HR" + ((uint)ex.HResult).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            return DiagPack("FAIL", new[] { DiagCap(phase.ToString(), 16), DiagCap(stage, 18) }, sig);
        }
        static string SendDiag(Route route, Result result)
        {
            return DiagPack("SEND", new[] { DiagCap(route.ToString(), 6),
                DiagCap(result.Outcome.ToString(), 12) }, DiagTok(result.Code));
        }
        internal EnrollmentPhase Step(long now, CancellationToken cancel)
        {
            return Step(now, cancel, null);
        }
        /// <summary>
        /// Advances the pairing or status state machine by one exchange. It does nothing when the
        /// instance is terminal or busy, or while a pending poll is deferred and the challenge has
        /// not expired. Cancellation stops the instance; any other exception records a diagnostic
        /// and fails closed.
        /// </summary>
        internal EnrollmentPhase Step(long now, CancellationToken cancel, Action authorityCheck)
        {
            lock (gate)
            {
                // The deferral shortcut applies only to the three pairing-poll phases, and only
                // before expiry. Once now reaches Expires, the call goes on to record the expiry.
                if (Terminal || operationGuard != null ||
                    ((current.Phase == EnrollmentPhase.Pending || current.Phase == EnrollmentPhase.Approved ||
                    current.Phase == EnrollmentPhase.Retrieving) && PollDeferred(now) && now < current.Expires))
                    return Phase;
                deferral = null;
                lastStage = "enter";
                try
                {
                    operationGuard = new OperationGuard(cancel, stop, authorityCheck);
                    Mark("advance-guard"); operationGuard.Check();
                    Mark("journal-verify"); Check();
                    if (ClockRefused(now)) return Phase;
                    if ((current.Phase == EnrollmentPhase.Pending || current.Phase == EnrollmentPhase.Approved ||
                        current.Phase == EnrollmentPhase.Retrieving) && now >= current.Expires)
                    {
                        // Expiry reached once the credential request may have left (Retrieving) is recorded
                        // separately from plain expiry.
                        Save(current.Phase == EnrollmentPhase.Retrieving ? EnrollmentPhase.ExpiredAfterApproval : EnrollmentPhase.Expired, now);
                        presentationJson = null;
                        return Phase;
                    }
                    // Phases not listed in the switch, in practice BoundObserved, poll the status
                    // endpoint stored in the binding.
                    Route route; Dto body = null; string target; string method;
                    switch (current.Phase)
                    {
                    case EnrollmentPhase.Prepared:
                    case EnrollmentPhase.Opening:
                            route = Route.E1; target = Root; method = "POST";
                            body = TypedCodec.Parse("E1_request", Encoding.UTF8.GetBytes(current.Enrollment));
                            // Opening is committed before the request is sent, so a retry after a
                            // crash resends the same durable request rather than a rebuilt one.
                            Save(EnrollmentPhase.Opening, now);
                            break;
                        case EnrollmentPhase.Pending:
                            route = Route.E2; target = Root + "/" + current.Challenge; method = "GET"; break;
                        case EnrollmentPhase.Approved:
                        case EnrollmentPhase.Retrieving:
                            route = Route.E3; target = Root + "/" + current.Challenge + "/credential";
                            method = "POST"; body = new E3Request();
                            // Retrieving is committed before the credential request, so a later
                            // expiry is recorded as ExpiredAfterApproval rather than Expired.
                            Save(EnrollmentPhase.Retrieving, now);
                            break;
                        default:
                            route = Route.D2; var binding = (E3Response200)TypedCodec.Parse("E3_response_200",
                                Encoding.UTF8.GetBytes(current.Binding));
                            target = binding.StatusEndpoint; method = "GET";
                            break;
                    }
                    // Send sees the phase that was just committed, which is why Save runs before
                    // the request rather than after.
                    return Send(route, method, target, body, now, cancel);
                }
                catch (OperationCanceledException) { RequestStop(); return Phase; }
                catch (Exception ex) { if (deferral == null) deferral = CatchDiag(current.Phase, lastStage, ex); FailClosed(now); return Phase; }
                finally { operationGuard = null; }
            }
        }
        EnrollmentPhase Send(Route route, string method, string target, Dto body, long now, CancellationToken cancel)
        {
            return Send(route, method, target, body, now, cancel, 0);
        }
        /// <summary>
        /// Sends one request after verifying the lease, then maps the reply to a committed phase.
        /// Non-observations either roll a credential fetch back to Pending, commit Hold on a
        /// conclusive refusal, or keep the phase after only a lease check. Observations are
        /// validated per route before anything is saved, and a final Check runs before the phase is
        /// reported.
        /// </summary>
        EnrollmentPhase Send(Route route, string method, string target, Dto body, long now, CancellationToken cancel, int sequence)
        {
            Mark("journal-verify"); Check();
            int generation = 0; string device = null;
            // Heartbeat and status requests carry the binding's generation and device id. Other
            // routes send 0 and null.
            if (route == Route.D1 || route == Route.D2)
            {
                var binding = (E3Response200)TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(current.Binding));
                generation = binding.BindingGeneration; device = binding.DeviceId;
            }
            // For a heartbeat, the source observation is told the sequence number before the
            // request leaves.
            if (route == Route.D1 && sourceObservation != null)
                sourceObservation.Sent(sequence, sourceClock(), true);
            Mark("engine-" + route);
            var result = engine.Attempt(new Operation(route, method, target, body, generation, device, operationGuard),
                cancel, ref previousNonce);
            Mark("after-engine-" + route); Check(); cancel.ThrowIfCancellationRequested();
            if (result.Outcome != Outcome.Observation)
            {
                if (sourceObservation != null) sourceObservation.Invalidate();
                // A "NOT_APPROVED" code for the credential request returns the enrollment to
                // Pending instead of failing.
                if (route == Route.E3 && result.Code == "NOT_APPROVED") { Save(EnrollmentPhase.Pending, now); return Phase; }
                if (result.Outcome == Outcome.Refused || result.Outcome == Outcome.Terminal)
                {
                    // Fail closed after a conclusive provider/validation refusal;
                    // never credential text, path, or key material.
                    deferral = SendDiag(route, result);
                    Save(EnrollmentPhase.Hold, now);
                }
                else {
                    if (route == Route.D1) heartbeatUnknown = true;
                    // Saving the unchanged phase writes nothing, because Save returns early; it
                    // still verifies that the lease has not changed.
                    Save(current.Phase, now);
                }
                return Phase;
            }
            var observation = result.Observation; var sourceReply = observation as D1SourceResponse;
            // A heartbeat reply may come wrapped for the source observation; this unwraps it to
            // the plain envelope so both forms are handled alike.
            var envelope = route == Route.D1 ? (sourceReply != null ? sourceReply.Binding : observation as D1Response200) : null;
            if (route == Route.E1)
            {
                var created = (E1Response201)observation; var expires = Epoch(created.ExpiresAt);
                // A resent request must return the challenge already stored, or the reply is
                // rejected.
                if (current.Challenge != null && current.Challenge != created.ChallengeId)
                    throw new System.FormatException("CHALLENGE_SUBSTITUTION");
                // A new challenge starts with no binding and with consent and sequence reset to 0.
                // It is recorded as Expired at once if its expiry has already passed.
                Save(now >= expires ? EnrollmentPhase.Expired : EnrollmentPhase.Pending, now,
                    created.ChallengeId, null, expires, 0, 0);
                presentationJson = Encoding.UTF8.GetString(TypedCodec.Serialize("E1_response_201", created));
                pairingPollInterval = created.PollInterval;
                // Poll cadence is advisory. Only interval permits faster polling;
                // a larger server poll_after is never shortened.
                pairingPollDelay = Math.Max(created.PollAfter, created.PollInterval);
                // For example, with poll_after 10, poll_interval 5 and now 1000, the delay is 10
                // and the next poll is at 1010. The checked addition throws on overflow, and Step
                // then fails closed.
                pairingNextPoll = checked(now + pairingPollDelay);
            }
            else if (route == Route.E2)
            {
                var challenge = (E2Response200)observation;
                // Durable poll cadence: a larger retrieve_after may slow polling, but
                // poll_interval is a minimum and never shortens the schedule.
                pairingPollDelay = Math.Max(pairingPollInterval, challenge.HasRetrieveAfter ?
                    challenge.RetrieveAfter : 0);
                pairingNextPoll = checked(now + pairingPollDelay);
                // An approved state without a ready credential, or a pending state that claims
                // one, is treated as malformed and ends in Hold through Step's catch.
                if (challenge.State == ChallengeState.approved)
                {
                    if (!challenge.CredentialReady) throw new System.FormatException();
                    Save(EnrollmentPhase.Approved, now);
                }
                else if (challenge.State == ChallengeState.expired || challenge.State == ChallengeState.cancelled ||
                    challenge.State == ChallengeState.rotated) Save(EnrollmentPhase.Expired, now);
                else { if (challenge.CredentialReady) throw new System.FormatException(); Save(now >= current.Expires ? EnrollmentPhase.Expired : EnrollmentPhase.Pending, now); }
            }
            else if (route == Route.E3)
            {
                var binding = (E3Response200)observation;
                var bindingText = Encoding.UTF8.GetString(TypedCodec.Serialize("E3_response_200", binding));
                // The status endpoint must be exactly the device's status path, and a retried
                // credential reply must serialize to the same text already stored. Either mismatch
                // is treated as a substitution.
                if (binding.StatusEndpoint != "/api/bridge/v1/devices/" + binding.DeviceId + "/status" ||
                    (current.Binding != null && current.Binding != bindingText))
                    throw new System.FormatException("BINDING_SUBSTITUTION");
                // E3 durably records device/URL/generation/initial consent only.
                // No credential, key, status or trust is derived from this path.
                Save(EnrollmentPhase.BoundObserved, now, current.Challenge, bindingText, current.Expires,
                    binding.ConsentRevision, current.Sequence);
            }
            else
            {
                // A revocation tombstone commits Revoked and stops the key before any status
                // fields are read.
                if (observation is DRevokedTombstone200)
                {
                    if (sourceObservation != null)
                        sourceObservation.ObserveStatus(sourceClock(), StrictJson.Serialize(observation.Write(), false));
                    Save(EnrollmentPhase.Revoked, now); key.Stop(); return Phase;
                }
                var status = route == Route.D1 ? envelope.Authoritative : (AuthoritativeStatus)observation;
                var binding = (E3Response200)TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(current.Binding));
                // Status must carry the bound generation and must not lower the stored consent
                // revision. With an observer attached, the consent must also equal the observer's
                // current consent. Otherwise the reply is rejected.
                if (status.BindingGeneration != binding.BindingGeneration || status.ConsentRevision < current.Consent ||
                    (sourceObservation != null && status.ConsentRevision != sourceObservation.Current.Consent))
                    throw new System.FormatException("STATUS_CROSS_BINDING_OR_REPLAY");
                if (status.Revoked) { Save(EnrollmentPhase.Revoked, now); key.Stop(); }
                else {
                    if (!status.Enrolled) throw new System.FormatException("NOT_ENROLLED");
                    // D2 proves the revocation epoch but creates no addressability/effect/diagnostics.
                    Save(EnrollmentPhase.BoundObserved, now, current.Challenge, current.Binding,
                        current.Expires, status.ConsentRevision, current.Sequence);
                    heartbeatUnknown = false;
                }
            }
            // The heartbeat interval is taken from the directives only when the phase is still
            // BoundObserved, so a revocation never changes it.
            if (route == Route.D1 && Phase == EnrollmentPhase.BoundObserved) heartbeatInterval = envelope.Directives.HeartbeatIntervalS;
            Mark("journal-verify-final"); Check();
            // Count only a journaled endpoint D2; tombstoned/refused requests
            // remain non-effective. The runtime alone may extend its schedule.
            if (route == Route.D2 && Phase == EnrollmentPhase.BoundObserved) statusObservations++;
            if (sourceObservation != null)
            {
                if (route == Route.D1)
                    sourceObservation.Receive(sequence, device, sourceClock(),
                        StrictJson.Serialize(observation.Write(), false));
                else if (route == Route.D2)
                    sourceObservation.ObserveStatus(sourceClock(), StrictJson.Serialize(observation.Write(), false));
            }
            // If cancellation/restart/stop won after the E-engine reply but before
            // the device could return, never expose the advanced phase or credit
            // refreshed liveness. A future fresh request observes authority.
            try { Check(); } catch { if (sourceObservation != null) sourceObservation.Invalidate(); throw; }
            return Phase;
        }

        /// <summary>
        /// Builds a heartbeat with sequence epoch 0 and the given sequence. Placeholder reported
        /// fields are filled in first and then replaced wholesale when reported is supplied.
        /// </summary>
        static D1Request HeartbeatDto(int seq, D1RequestReported reported)
        {
            var request = new D1Request();
            request.SeqEpoch = 0; request.Seq = seq;
            // Production runtime must replace this neutral payload with a
            // descriptor that has already authorized a complete nonceless body.
            // These are not authorization inputs and cannot create effects.
            request.Reported = new D1RequestReported();
            request.Reported.AdapterState = AdapterState.not_configured;
            request.Reported.Health = Health.ok; request.Reported.AppVersion = "1.0.0"; request.Reported.QueueAgeS = 0;
            if (reported != null) request.Reported = reported;
            return request;
        }
        internal EnrollmentPhase Heartbeat(long now, CancellationToken cancel)
        {
            return Heartbeat(now, cancel, null, null);
        }
        /// <summary>
        /// Sends one heartbeat, but only in BoundObserved with no call in flight. Cancellation
        /// stops the instance, and any other failure fails closed without recording a diagnostic.
        /// </summary>
        internal EnrollmentPhase Heartbeat(long now, CancellationToken cancel, Action authorityCheck, D1RequestReported reported)
        {
            lock (gate)
            {
                if (Phase != EnrollmentPhase.BoundObserved || operationGuard != null) return Phase;
                deferral = null;
                try
                {
                    operationGuard = new OperationGuard(cancel, stop, authorityCheck);
                    operationGuard.Check(); Check();
                    // Throws once the reserved range has reached int.MaxValue and its last number
                    // has been used, so numbering never wraps.
                    if (current.Sequence == int.MaxValue && sentSequence >= current.Sequence) throw new System.FormatException();
                    if (ClockRefused(now)) return Phase;
                    var binding = (E3Response200)TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(current.Binding));
                    // Reserve a contiguous wire range for journal-count failures;
                    // ambiguous transport can still skip numbers, never reuse.
                    long reserved;
                    // For example, with stored sequence 0 and sentSequence -1, number 1 is used
                    // and 1048576 is committed as the new bound. Later heartbeats use 2, 3 and so
                    // on without writing the journal, until sentSequence reaches the bound. The
                    // journal's value is always at least the highest number sent, so a restart
                    // continues above it.
                    if (sentSequence >= 0 && sentSequence < current.Sequence) reserved = sentSequence + 1;
                    else {
                        reserved = current.Sequence + 1L;
                        Save(EnrollmentPhase.BoundObserved, now, current.Challenge, current.Binding, current.Expires, current.Consent,
                            (int)Math.Min(int.MaxValue, (long)current.Sequence + HeartbeatReservation));
                    }
                    int sequence = (int)reserved;
                    // The number is taken before sending, so a failed or ambiguous send skips it
                    // rather than reusing it.
                    sentSequence = reserved;
                    var heartbeat = HeartbeatDto(sequence, reported);
                    // With an observer attached, the heartbeat is wrapped in the source request
                    // form.
                    var outbound = sourceObservation == null ? (Dto)heartbeat : new D1SourceRequest(heartbeat);
                    return Send(Route.D1, "POST",
                        "/api/bridge/v1/devices/" + binding.DeviceId + "/heartbeat", outbound, now, cancel, sequence);
                }
                catch (OperationCanceledException) { RequestStop(); return Phase; }
                catch { FailClosed(now); return Phase; }
                finally { operationGuard = null; }
            }
        }
        /// <summary>
        /// Stops the instance, then closes the journal. If the journal no longer holds this
        /// instance's checkpoint, the instance is poisoned. A poisoned instance commits Hold over
        /// the journal's own checkpoint unless that is already Revoked, Expired,
        /// ExpiredAfterApproval, Hold or Stopped. Unlike Dispose, it throws when reading,
        /// committing or disposing fails.
        /// </summary>
        internal void CloseForRestart()
        {
            RequestStop();
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                bool failed = false;
                if (journal != null)
                {
                    try
                    {
                        var existing = journal.Read();
                        if (!object.ReferenceEquals(existing, current)) poisoned = true;
                        if (poisoned && existing != null && existing.Revision < long.MaxValue &&
                            existing.Phase != EnrollmentPhase.Revoked && existing.Phase != EnrollmentPhase.Expired && existing.Phase != EnrollmentPhase.ExpiredAfterApproval &&
                            existing.Phase != EnrollmentPhase.Hold && existing.Phase != EnrollmentPhase.Stopped)
                        {
                            // The hold checkpoint keeps the existing time and fields and changes
                            // only the revision and phase.
                            var hold = new EnrollmentCheckpoint(existing.Revision + 1, EnrollmentPhase.Hold,
                                existing.Enrollment, existing.Challenge, existing.Binding, existing.Time,
                                existing.Expires, existing.Consent, existing.Sequence);
                            journal.Commit(existing, hold); current = hold;
                        }
                    }
                    catch { poisoned = true; failed = true; }
                    try { journal.Dispose(); }
                    catch { poisoned = true; failed = true; }
                }
                if (failed) throw new IOException("ENROLLMENT_RESTART_CLOSE_FAILED");
            }
        }
        /// <summary>
        /// Stops the instance and, only if the journal still holds this instance's checkpoint,
        /// commits Stopped. Revoked, Expired, ExpiredAfterApproval and Hold are kept as they are.
        /// Failures are swallowed and only poison the instance, so disposing never throws from the
        /// journal.
        /// </summary>
        public void Dispose()
        {
            RequestStop();
            lock (gate)
            {
                // A second Dispose, or a Dispose after CloseForRestart, returns here without
                // touching the journal again.
                if (disposed) return; disposed = true;
                if (journal != null)
                {
                    try
                    {
                        var c = journal.Read();
                        if (object.ReferenceEquals(c, current) && c.Revision < long.MaxValue)
                        {
                            var next = new EnrollmentCheckpoint(c.Revision + 1,
                                c.Phase == EnrollmentPhase.Revoked || c.Phase == EnrollmentPhase.Expired || c.Phase == EnrollmentPhase.ExpiredAfterApproval ||
                                c.Phase == EnrollmentPhase.Hold ? c.Phase : EnrollmentPhase.Stopped,
                                c.Enrollment, c.Challenge, c.Binding, c.Time, c.Expires, c.Consent, c.Sequence);
                            journal.Commit(c, next); current = next;
                        }
                    }
                    catch { poisoned = true; }
                    try { journal.Dispose(); } catch { poisoned = true; }
                }
            }
        }
    }
}
