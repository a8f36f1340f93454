/*
 * Runs a device binding's control lifecycle. BindingLifecycle's worker ticks about once a second
 * and enrolls through an IBindingLifecycleSource. It installs the leased receipt as a
 * VerifiedBinding inside a ControlLoop, and renews it by retiring the old loop before asking for a
 * replacement. Clock, provider, continuity or cleanup faults put it in a permanent hold. Each
 * loop's heartbeats pass through an ExactHeartbeat, valid only while the lifecycle still holds
 * that exact binding object, into a shared IHeartbeat such as EnrollmentHeartbeat, which drives an
 * EnrollmentCoordinator and poisons itself once the control authority stops returning the grant
 * captured at open.
 */
using System;
using System.Threading;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    /// <summary>Windows-backed heartbeat: enrollment, reporting and retirement use one key snapshot.</summary>
    internal sealed class EnrollmentHeartbeat : IHeartbeat, IHeartbeatLifetime, IHeartbeatCadence, IHeartbeatAuthority, IDisposable
    {
        private readonly EnrollmentCoordinator coordinator;
        private readonly IControlBindingAuthority authority;
        private readonly ControlBindingGrant grant;
        private readonly IHeartbeatReportSource reports;
        /// <summary>
        /// Set to 1 by RequestStop through Interlocked and read with CompareExchange(…, 0, 0) so a
        /// stop from another thread is seen; it is never reset.
        /// </summary>
        private int stopped;
        private bool closed;
        /// <summary>
        /// Once set, Current and Send return false for good and Terminal reports true; set by a
        /// failed authority check, any Send exception, or a phase other than StatusUnknown or
        /// BoundObserved.
        /// </summary>
        private bool poison;
        private string state = "UNCONFIGURED";

        internal EnrollmentHeartbeat(EnrollmentCoordinator c, IControlBindingAuthority a, ControlBindingGrant g, IHeartbeatReportSource r)
        {
            // Only the coordinator is required; the Unconfigured instance passes null authority,
            // grant and reports, so Current returns false and Send reports UNCONFIGURED.
            if (c == null) { throw new ArgumentNullException("c"); }
            coordinator = c; authority = a; grant = g; reports = r;
        }

        internal static EnrollmentHeartbeat Unconfigured()
        {
            return new EnrollmentHeartbeat(EnrollmentCoordinator.Production(), null, null, null);
        }

        internal static EnrollmentHeartbeat OpenWindows(IControlBindingAuthority authority, EnrollmentContext context, IHeartbeatReportSource reports)
        {
            return OpenWindows(authority, context, reports, null, null);
        }

        internal static EnrollmentHeartbeat OpenWindows(IControlBindingAuthority authority, EnrollmentContext context, IHeartbeatReportSource reports, SourcePermission sourceObservation, IMonotonicClock clock)
        {
            // The source observation and clock are accepted only as a pair because the observation
            // callback reads clock.Milliseconds.
            if ((sourceObservation == null) != (clock == null)) { throw new System.IO.IOException("SOURCE_CLOCK_PAIR_REQUIRED"); }
            if (authority == null || context == null || reports == null) { throw new System.IO.IOException("CONTROL_PROVIDERS_REQUIRED"); }
            ControlBindingGrant grant = authority.Read();
            // The grant read here is the snapshot every later check compares by reference; the
            // caller's context must match its origin, enrollment and exact binding JSON.
            if (grant == null || context.Origin != grant.Key.Origin || context.Enrollment != grant.Key.Enrollment || context.ExpectedBinding != grant.BindingJson) { throw new System.IO.IOException("CONTROL_CONTEXT_REQUIRED"); }
            // The device key yields the key only while the authority still returns this same grant
            // object.
            DeviceKey device = new DeviceKey(new WindowsCng(), new CurrentKey(authority, grant));
            DurableEnrollmentJournal journal = null;
            // Aborts construction, and later journal operations, as soon as the authority
            // publishes a different grant.
            Action checkpoint = () =>
            {
                if (!ReferenceEquals(authority.Read(), grant)) { throw new OperationCanceledException(); }
            };
            // On any failure the device is stopped and a journal not yet handed to the coordinator
            // is disposed before rethrowing.
            try
            {
                checkpoint();
                ControlLifecycle.Engine engine = new ControlLifecycle.Engine(new Policy(grant.Key.Origin), device, new Freshness(), new HttpsBoundary());
                checkpoint();
                journal = new DurableEnrollmentJournal(new WindowsEnrollmentStore(), context, new OperationGuard(CancellationToken.None, null, checkpoint));
                checkpoint();
                EnrollmentCoordinator c = new EnrollmentCoordinator(engine, device, journal);
                if (sourceObservation != null) { c.AttachSourceObservation(sourceObservation, () => clock.Milliseconds); }
                // The coordinator now owns the journal, so the catch below must not dispose it.
                journal = null;
                return new EnrollmentHeartbeat(c, authority, grant, reports);
            }
            catch { device.Stop(); if (journal != null) { journal.Dispose(); } throw; }
        }

        /// <summary>
        /// Cheap flag checks return false without poisoning; a caller authority that differs from
        /// the grant in binding, epoch or consent, or a replaced grant, poisons the heartbeat
        /// permanently.
        /// </summary>
        public bool Current(Authority local)
        {
            if (closed || poison || Interlocked.CompareExchange(ref stopped, 0, 0) != 0 || grant == null || authority == null || Terminal) { return false; }
            try
            {
                if (local == null || local.Binding != grant.Binding || local.Epoch != grant.Epoch || local.Consent != grant.Consent || !ReferenceEquals(authority.Read(), grant) || closed || Interlocked.CompareExchange(ref stopped, 0, 0) != 0) { throw new System.IO.IOException("CONTROL_AUTHORITY_LOST"); }
                return true;
            }
            catch { poison = true; return false; }
        }

        /// <summary>
        /// Throws OperationCanceledException unless the heartbeat and the permit are both live; the
        /// second test goes through Current, so a lost authority also poisons, and then repeats the
        /// comparisons.
        /// </summary>
        private void Check(Authority local, IControlPermit permit)
        {
            if (closed || poison || Interlocked.CompareExchange(ref stopped, 0, 0) != 0 || grant == null || authority == null || reports == null || permit == null || !permit.Valid()) { throw new OperationCanceledException(); }
            if (!Current(local) || !ReferenceEquals(authority.Read(), grant) || local == null || local.Binding != grant.Binding || local.Epoch != grant.Epoch || local.Consent != grant.Consent || !permit.Valid() || Interlocked.CompareExchange(ref stopped, 0, 0) != 0 || closed) { throw new OperationCanceledException(); }
        }

        private void Observation()
        {
            // The coordinator must still be scoped to the grant's binding JSON and consent
            // revision; otherwise Send ends by poisoning the heartbeat.
            if (coordinator.BindingJson != grant.BindingJson || coordinator.ConsentRevision != grant.Consent) { throw new System.IO.IOException("CONTROL_OBSERVATION_SCOPE_CHANGED"); }
        }

        public bool Send(Authority local, IControlPermit permit)
        {
            if (grant == null) { state = "UNCONFIGURED"; return false; }
            // Any exception from the checks, coordinator, report source or codec poisons the
            // heartbeat and sets AUTHORITY_OR_PROVIDER_HOLD.
            try
            {
                Check(local, permit);
                Observation();
                // Handed to the coordinator so it can rerun the full check between its own steps.
                Action checkpoint = () => Check(local, permit);
                EnrollmentPhase p = coordinator.Phase;
                // StatusUnknown is only reconciled: Step runs once and Send returns false, so the
                // first real heartbeat waits for a later call; reaching BoundObserved is reported
                // as RECONCILED.
                if (p == EnrollmentPhase.StatusUnknown) { coordinator.Step(local.Now, CancellationToken.None, checkpoint); Check(local, permit); Observation(); state = coordinator.Phase == EnrollmentPhase.BoundObserved ? "RECONCILED" : coordinator.Phase.ToString(); return false; }
                // Any other phase than BoundObserved poisons, so Terminal becomes true.
                if (p != EnrollmentPhase.BoundObserved) { state = p.ToString(); poison = true; return false; }
                D1RequestReported report = reports.Read(); Check(local, permit); if (report == null) { throw new System.IO.IOException("MEASURED_REPORT_REQUIRED"); }
                D1Request validated = new D1Request();
                validated.Reported = report;
                // The measured report is round-tripped through the D1_request codec, so only what
                // survives serialization and parsing reaches the coordinator.
                validated = (D1Request)TypedCodec.Parse("D1_request", TypedCodec.Serialize("D1_request", validated));
                long before = coordinator.HeartbeatSequence;
                EnrollmentPhase returned = coordinator.Heartbeat(local.Now, CancellationToken.None, checkpoint, validated.Reported);
                Check(local, permit); Observation(); state = returned.ToString();
                // Success needs both the BoundObserved phase and an advanced sequence: with before
                // = 4, a BoundObserved result that leaves the sequence at 4 counts as not sent.
                return returned == EnrollmentPhase.BoundObserved && coordinator.HeartbeatSequence > before;
            }
            catch { poison = true; state = "AUTHORITY_OR_PROVIDER_HOLD"; return false; }
        }

        /// <summary>
        /// The coordinator interval is in seconds; 30 becomes 30000 ms.
        /// </summary>
        public int NextDelayMilliseconds { get { return coordinator.HeartbeatIntervalSeconds * 1000; } }
        public bool Terminal
        {
            get
            {
                EnrollmentPhase p = coordinator.Phase;
                // Combines local flags with the coordinator phase; Current returns false whenever
                // this is true.
                return poison || closed || Interlocked.CompareExchange(ref stopped, 0, 0) != 0 || p == EnrollmentPhase.Revoked || p == EnrollmentPhase.Hold || p == EnrollmentPhase.Expired || p == EnrollmentPhase.Stopped;
            }
        }
        public string State { get { return state; } }
        /// <summary>
        /// The flag is raised before the coordinator is told, so checks on another thread fail from
        /// that point.
        /// </summary>
        public void RequestStop() { Interlocked.Exchange(ref stopped, 1); coordinator.RequestStop(); }
        public void Dispose()
        {
            if (closed) { return; }
            // closed is set first so a second Dispose returns at once.
            closed = true; RequestStop(); coordinator.CloseForRestart();
        }

        /// <summary>
        /// Key authority for the device key; it yields null once the authority publishes any other
        /// grant object, even an equal one.
        /// </summary>
        private sealed class CurrentKey : IKeyAuthority
        {
            private readonly IControlBindingAuthority authority;
            private readonly ControlBindingGrant grant;
            internal CurrentKey(IControlBindingAuthority a, ControlBindingGrant g) { authority = a; grant = g; }
            public KeyGrant Read() { return ReferenceEquals(authority.Read(), grant) ? grant.Key : null; }
        }
    }

    /// <summary>
    /// Pairs a replacement outcome with its lease; Tick installs the lease only for a Replaced
    /// status.
    /// </summary>
    internal sealed class BindingReplacement
    {
        internal readonly ReplacementStatus Status;
        internal readonly EvidenceLease Lease;
        internal BindingReplacement(ReplacementStatus status, EvidenceLease lease) { Status = status; Lease = lease; }
    }

    /// <summary>
    /// Enroll yields nothing, so Tick stays UNCONFIGURED_IDLE, and Replace answers Unknown, which
    /// Tick turns into HOLD_REFRESH_UNKNOWN.
    /// </summary>
    internal sealed class UnconfiguredLifecycleSource : IBindingLifecycleSource
    {
        public EvidenceLease Enroll() { return null; }
        public BindingReplacement Replace(EvidenceAnchor previous, IControlPermit cancellation) { return new BindingReplacement(ReplacementStatus.Unknown, null); }
    }

    /// <summary>Closed fixed-period lifecycle with one leased binding snapshot and no concurrent heartbeat handoff.</summary>
    internal sealed class BindingLifecycle : IDisposable, IControlPermit, IWorkerLoop
    {
        private readonly IBindingLifecycleSource source;
        private readonly ProvisioningTrust trust;
        private readonly IHeartbeat heartbeat;
        private readonly IMonotonicClock clock;
        private readonly IDataSessionFactory dataFactory;
        private ControlLoop loop;
        private VerifiedBinding binding;
        private SingleBinding handoff;
        private LocalReceipt receipt;
        /// <summary>
        /// All in clock milliseconds: born is the current install time, next the earliest next
        /// enrollment attempt, completed the heartbeats of retired loops, heartbeatDue the retired
        /// loop's due time carried so renewal does not bring a heartbeat forward.
        /// </summary>
        private long born, next, completed, heartbeatDue;
        /// <summary>
        /// dead marks a permanent hold; ticking blocks a nested Tick on the thread already holding
        /// gate; retiring keeps Valid false while a loop is torn down.
        /// </summary>
        private bool dead, ticking, retiring, cleanupFailed, disposed;
        private readonly object gate = new object();
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// Last clock reading seen by Tick, used to hold if the clock moves backwards.
        /// </summary>
        private long last = -1;
        private string state = "STARTING_UNCONFIGURED";
        private string update = "UNCONFIGURED";
        private string lastData = "UNKNOWN";

        internal BindingLifecycle(IBindingLifecycleSource s, ProvisioningTrust t, IHeartbeat h, IMonotonicClock c, int startup, IDataSessionFactory dataFactory)
        {
            // startup is the delay in ms before the first enrollment attempt, allowed from 0
            // through 120000.
            if (s == null || t == null || h == null || c == null || startup < 0 || startup > 120000) { throw new ArgumentException(); }
            source = s; trust = t; heartbeat = h; clock = c; next = startup; this.dataFactory = dataFactory;
        }

        void IWorkerLoop.Run()
        {
            Run();
        }

        void IWorkerLoop.RequestStop()
        {
            RequestStop();
        }

        bool IWorkerLoop.TryCompleteDrain()
        {
            return TryCompleteDrain();
        }

        internal static BindingLifecycle Production()
        {
            // Starts unconfigured and waits the maximum 120000 ms before its first enrollment
            // attempt.
            return new BindingLifecycle(new UnconfiguredLifecycleSource(), new ProvisioningTrust(), EnrollmentHeartbeat.Unconfigured(), new ServiceClock(), 120000, null);
        }
        internal ServiceSnapshot Snapshot
        {
            get
            {
                lock (gate)
                {
                    ServiceSnapshot s = loop == null ? null : loop.Snapshot;
                    // Without a loop the lifecycle's own state shows; with one, the loop's
                    // operational state or BOUND_WAITING_HEARTBEAT. A pending
                    // HOLD_REFRESH_REQUIRES_NEW_OFFER outranks a new loop's UNCONFIGURED update,
                    // heartbeats add retired totals to the live loop's, and the loop's last data
                    // sync wins once known.
                    return new ServiceSnapshot(s == null ? state : loop.WaitingForBinding ? "BOUND_WAITING_HEARTBEAT" : s.Operational, s == null ? update : s.Update == "UNCONFIGURED" && update == "HOLD_REFRESH_REQUIRES_NEW_OFFER" ? update : s.Update, completed + (s == null ? 0 : s.Heartbeats), s != null && s.LastDataSync != "UNKNOWN" ? s.LastDataSync : lastData);
                }
            }
        }

        internal bool ObserveReady()
        {
            // Never blocks: while the gate is held elsewhere, readiness is reported as false.
            if (!Monitor.TryEnter(gate)) { return false; }
            try { return !ticking && Valid() && loop != null && loop.ObserveReady() && Valid(); }
            catch { return false; }
            finally { Monitor.Exit(gate); }
        }
        internal void RequestStop()
        {
            // Runs without the gate so a stop reaches a tick in progress; a heartbeat that throws
            // on stop only marks cleanup as failed.
            stop.Set(); IHeartbeatLifetime h = heartbeat as IHeartbeatLifetime; if (h != null) { try { h.RequestStop(); } catch { cleanupFailed = true; } } ControlLoop l = loop; if (l != null) { l.RequestStop(); }
        }
        internal bool TryCompleteDrain()
        {
            RequestStop();
            // Returns false while the gate is busy, a tick is running or the loop has not drained;
            // Dispose then runs under the gate, which Monitor lets the same thread re-enter.
            if (!Monitor.TryEnter(gate)) { return false; }
            try
            {
                if (ticking) { return false; }
                if (disposed) { return !cleanupFailed; }
                if (loop != null && !loop.TryCompleteDrain()) { return false; }
                Dispose();
                return disposed && !cleanupFailed;
            }
            finally { Monitor.Exit(gate); }
        }
        internal bool Wait(int ms) { return stop.WaitOne(ms, false); }

        /// <summary>
        /// Also serves as the permit passed to Replace and behind every ExactPermit and
        /// SnapshotLease guard.
        /// </summary>
        public bool Valid()
        {
            return !dead && !retiring && !disposed && !stop.WaitOne(0, false);
        }
        internal bool Queue(StagingOffer value)
        {
            lock (gate) { return Valid() && loop != null && loop.Queue(value); }
        }

        private void Close(IDisposable owned)
        {
            // A dispose failure becomes a permanent HOLD_CLEANUP_FAULT, with the lifecycle dead
            // and stopped.
            if (owned == null) { return; }
            try { owned.Dispose(); }
            catch { cleanupFailed = true; dead = true; stop.Set(); state = "HOLD_CLEANUP_FAULT"; update = "HOLD_CLEANUP_FAULT"; }
        }

        private bool Retire()
        {
            // Fields are cleared and retiring is set before anything closes, so permits and guards
            // tied to the old binding already fail during teardown.
            ControlLoop oldLoop = loop; SingleBinding oldHandoff = handoff; loop = null; binding = null; handoff = null; retiring = true;
            try
            {
                if (oldLoop != null)
                {
                    heartbeatDue = oldLoop.NextDue;
                    // Heartbeat count and last data sync are read before closing so the totals
                    // outlive the loop.
                    oldLoop.RequestStop(); ServiceSnapshot retiredSnapshot = oldLoop.Snapshot; completed += retiredSnapshot.Heartbeats; if (retiredSnapshot.LastDataSync != "UNKNOWN") { lastData = retiredSnapshot.LastDataSync; } Close(oldLoop);
                    if (oldLoop.Snapshot.Update == "HOLD_CLEANUP_FAULT") { cleanupFailed = dead = true; state = update = "HOLD_CLEANUP_FAULT"; stop.Set(); }
                }
                Close(oldHandoff);
            }
            finally { retiring = false; }
            // False signals a cleanup fault, on which Tick abandons the renewal.
            return !cleanupFailed;
        }
        private void Hold(string reason)
        {
            // The first hold reason is kept; a later Hold only re-stops and retires. If stop was
            // already signalled, STOPPED is recorded instead of the given reason.
            bool wasDead = dead; bool wasStopped = stop.WaitOne(0, false);
            dead = true; stop.Set(); IHeartbeatLifetime h = heartbeat as IHeartbeatLifetime; if (h != null) { try { h.RequestStop(); } catch { cleanupFailed = true; } }
            if (!wasDead) { state = wasStopped ? "STOPPED" : reason; }
            // A cleanup fault from stopping the heartbeat or retiring overrides the reason.
            update = "HOLD_UPDATE_UNAVAILABLE"; Retire(); if (cleanupFailed) { state = update = "HOLD_CLEANUP_FAULT"; }
        }

        private static bool AppSame(AppEvidence a, AppEvidence b)
        {
            return a.Identity == b.Identity && a.Hash == b.Hash && a.Size == b.Size && a.Version == b.Version && a.Security == b.Security;
        }

        private static bool Continuity(LocalReceipt a, LocalReceipt b)
        {
            EvidenceAnchor ax = a.Anchor, bx = b.Anchor;
            // The replacement continues the prior receipt only if scope fields and app evidence
            // are unchanged, the revision rises by exactly one (7 to 8 passes, 7 to 9 fails,
            // long.MaxValue never continues), the nonce differs, floors, sequence and time floor
            // do not fall, and issue and expiry both move later.
            return ax.Owner == bx.Owner && ax.Binding == bx.Binding && ax.Config == bx.Config && ax.Policy == bx.Policy && ax.Epoch == bx.Epoch && ax.Consent == bx.Consent && ax.Revision < long.MaxValue && bx.Revision == ax.Revision + 1 && bx.Nonce != ax.Nonce && bx.Floor >= ax.Floor && bx.Sequence >= ax.Sequence && bx.TimeFloor >= ax.TimeFloor && a.Origin == b.Origin && a.Release.Id == b.Release.Id && a.OS == b.OS && a.Arch == b.Arch && a.Channel == b.Channel && AppSame(a.Current, b.Current) && AppSame(a.Good, b.Good) && b.Issued > a.Issued && b.Expires > a.Expires;
        }

        private void Install(EvidenceLease lease, LocalReceipt prior, long before, long trustedBefore)
        {
            // Each local owns one stage of the chain lease, snapshot, binding, handoff, loop, and
            // is nulled once the next stage takes ownership, so the finally block disposes only
            // what was never handed on.
            VerifiedBinding nextBinding = null; ControlLoop nextLoop = null; SingleBinding handoff = null; SnapshotLease snapshot = null; EvidenceLease suppliedLease = null;
            try
            {
                if (lease == null) { throw new System.IO.IOException("MISSING_REPLACEMENT"); }
                lease.Claim();
                suppliedLease = lease;
                lease = null;
                if (!Valid()) { throw new OperationCanceledException(); }
                LocalReceipt read = suppliedLease.ReadReceipt(); if (read == null) { throw new System.IO.IOException("MISSING_RECEIPT"); }
                // The copied receipt is what SnapshotLease digests, so a later changed read fails.
                LocalReceipt received = read.Copy();
                snapshot = new SnapshotLease(suppliedLease, received, this); suppliedLease = null;
                nextBinding = new VerifiedBinding(snapshot, trust); snapshot = null;
                Authority verified = nextBinding.Read(); long installed = clock.Milliseconds;
                // 9223372036854475807 is long.MaxValue minus 300000, so adding the 300000 ms
                // periods used here and in Tick cannot overflow; install time may not precede the
                // tick time.
                if (verified == null || installed < before || installed > 9223372036854475807 || !Valid()) { throw new System.IO.IOException("REFRESH_INTERRUPTED"); }
                if (prior != null)
                {
                    // On renewal born still holds the previous install time, so the replacement
                    // must land within 300000 ms of it; its authority time may not fall below the
                    // old one and must precede the prior expiry.
                    if (!Continuity(prior, received) || verified.Now < trustedBefore || verified.Now >= prior.Expires || installed - born >= 300000) { throw new System.IO.IOException("REFRESH_CONTINUITY"); }
                }
                VerifiedBinding installedBinding = nextBinding;
                handoff = new SingleBinding(nextBinding); nextBinding = null;
                // The loop reaches the binding only through SingleBinding and heartbeats only
                // through an ExactHeartbeat tied to this binding object.
                nextLoop = new ControlLoop(handoff, new ExactHeartbeat(this, installedBinding), clock, 0, dataFactory);
                // On first enrollment heartbeatDue is 0, so this is the tick time; after renewal
                // with before 200000 and due 230000, the first heartbeat waits until 230000.
                nextLoop.DeferFirstHeartbeat(Math.Max(before, heartbeatDue));
                // All fields switch together; born restarts the 300000 ms age limit.
                binding = installedBinding; loop = nextLoop; this.handoff = handoff; receipt = received; born = installed;
                handoff = null; nextLoop = null;
                // A stop arriving during installation holds at once and retires the new loop.
                if (!Valid()) { Hold("STOPPED"); }
            }
            finally
            {
                Close(nextLoop); Close(handoff); Close(nextBinding); Close(snapshot);
                // Also records a fault from the inner lease's own dispose.
                if (snapshot != null && snapshot.CloseFailed) { cleanupFailed = dead = true; stop.Set(); state = update = "HOLD_CLEANUP_FAULT"; }
                Close(suppliedLease);
            }
        }

        internal void Tick()
        {
            // Does not wait for the gate; a tick that cannot enter is skipped until the next call.
            if (!Monitor.TryEnter(gate)) { return; }
            // Guards against a nested Tick on the same thread, which Monitor would otherwise
            // admit.
            if (ticking) { Monitor.Exit(gate); return; }
            ticking = true;
            try
            {
                if (stop.WaitOne(0, false)) { Hold("STOPPED"); return; }
                if (dead || disposed) { return; }
                long n = clock.Milliseconds;
                // A negative, backward or headroom-exceeding reading holds permanently as
                // HOLD_CLOCK.
                if (n < 0 || n < last || n > 9223372036854475807) { Hold("HOLD_CLOCK"); return; }
                last = n;
                if (loop == null)
                {
                    if (n < next) { return; }
                    // Set before the attempt, so an idle or failed enrollment is retried no sooner
                    // than 300000 ms later.
                    next = n + 300000;
                    if (trust.Id == string.Empty) { state = "UNCONFIGURED_IDLE"; return; }
                    EvidenceLease lease = source.Enroll();
                    if (lease == null) { state = "UNCONFIGURED_IDLE"; return; }
                    Install(lease, null, n, 0);
                }
                else
                {
                    Authority held = binding.Read();
                    // Held if the binding is revoked, the loop ended without waiting for a
                    // binding, or the binding is 300000 ms old; the second read catches a
                    // revocation between reads.
                    if (held == null || (!loop.Valid() && !loop.WaitingForBinding) || n - born >= 300000) { Hold("REVOKED_OR_STALE"); return; }
                    held = binding.Read();
                    if (held == null) { Hold("REVOKED_OR_STALE"); return; }
                    // Renewal starts when 90 or fewer units remain in the authority's validity
                    // window, or 180000 ms after install. The install check holds at 300000 ms, so
                    // a renewal has the window from 180000 to 300000 ms to succeed.
                    if (held.ValidUntil - held.Now <= 90 || n - born >= 180000)
                    {
                        LocalReceipt oldReceipt = receipt;
                        // The old loop is retired before any replacement so two bindings never
                        // serve at once.
                        if (!Retire()) { return; }
                        // Shown until a new loop reports its own update.
                        update = "HOLD_REFRESH_REQUIRES_NEW_OFFER";
                        BindingReplacement fresh = null;
                        try
                        {
                            if (!Valid()) { Hold("STOPPED"); return; }
                            // The anchor is copied before leaving; this lifecycle is the
                            // cancellation permit, valid until stop or hold.
                            fresh = source.Replace(oldReceipt.Anchor.Copy(), this);
                            // Anything but Replaced holds: Revoked as REVOKED, anything else
                            // including null as HOLD_REFRESH_UNKNOWN.
                            if (fresh == null || fresh.Status != ReplacementStatus.Replaced) { Hold(fresh != null && fresh.Status == ReplacementStatus.Revoked ? "REVOKED" : "HOLD_REFRESH_UNKNOWN"); return; }
                            EvidenceLease replacement = fresh.Lease;
                            // Install now owns the lease, so the finally below closes it only if
                            // an earlier step failed.
                            fresh = null;
                            // Tick time and old authority time become the lower bounds for the
                            // replacement.
                            Install(replacement, oldReceipt, n, held.Now);
                        }
                        finally { if (fresh != null) { Close(fresh.Lease); } }
                    }
                }
                if (!Valid()) { Hold("STOPPED"); return; }
                loop.Tick();
                // A loop that ended, rather than waiting for a binding, holds the lifecycle with
                // its own operational state.
                if (!loop.Valid() && !loop.WaitingForBinding) { Hold(loop.Snapshot.Operational); }
            }
            catch { Hold(stop.WaitOne(0, false) ? "STOPPED" : "HOLD_PROVIDER_FAULT"); }
            finally { ticking = false; Monitor.Exit(gate); }
        }

        internal void Run()
        {
            // Wait returns true once stop is signalled, ending the loop; otherwise Tick runs about
            // once per second, and the lifecycle is disposed on exit.
            try { while (!Wait(1000)) { Tick(); } }
            catch { lock (gate) { Hold("HOLD_WORKER_FAULT"); } }
            finally { Dispose(); }
        }

        public void Dispose()
        {
            // Stop is signalled before taking the gate so a running tick winds down.
            RequestStop();
            lock (gate)
            {
                if (disposed) { return; }
                // Hold retires the loop and binding before the heartbeat and source are closed; a
                // second Dispose finds disposed and returns.
                disposed = true; Hold("STOPPED"); Close(heartbeat as IDisposable); Close(source as IDisposable);
            }
        }

        /// <summary>Wraps the one leased snapshot.  Closure and retained evidence are immutable; every use checks custody/liveness at the boundary.</summary>
        private sealed class SnapshotLease : EvidenceLease
        {
            /// <summary>
            /// Cleared by Dispose, after which every guarded member throws.
            /// </summary>
            private EvidenceLease inner;
            private readonly string digest;
            private readonly BindingLifecycle owner;
            private readonly IReadOnlyAppEvidence current;
            private readonly IReadOnlyAppEvidence good;
            /// <summary>
            /// Slot objects captured at construction; custody checks require the inner lease to
            /// keep returning these same references.
            /// </summary>
            private readonly IReadOnlyAppEvidence rawCurrent;
            private readonly IReadOnlyAppEvidence rawGood;
            /// <summary>
            /// Set when the inner lease fails to dispose; Install reads it.
            /// </summary>
            internal bool CloseFailed;
            internal SnapshotLease(EvidenceLease lease, LocalReceipt r, BindingLifecycle owner)
            {
                // Guard runs between captures so a stop or retire during construction aborts it.
                inner = lease; this.owner = owner; Guard(); digest = Manifest.Digest(r.Transcript()); rawCurrent = lease.Current; Guard(); rawGood = lease.Good; Guard();
                current = new AppGuard(rawCurrent, this, true); good = new AppGuard(rawGood, this, false);
            }
            private void Guard()
            {
                // Fails once disposed or once the lifecycle stops, holds, retires or is disposed.
                if (inner == null || !owner.Valid()) { throw new OperationCanceledException(); }
            }
            private void FileCurrent(bool active)
            {
                Guard(); IReadOnlyAppEvidence observed = active ? inner.Current : inner.Good; Guard(); if (!ReferenceEquals(observed, active ? rawCurrent : rawGood)) { throw new System.IO.IOException("APP_CUSTODY_CHANGED"); }
            }
            internal override LocalReceipt ReadReceipt()
            {
                // A receipt whose transcript digest differs from the one taken at wrap time is
                // rejected.
                Guard(); LocalReceipt r = inner.ReadReceipt(); Guard(); if (r == null || Manifest.Digest(r.Transcript()) != digest) { throw new System.IO.IOException("SNAPSHOT_CHANGED"); } Guard(); return r;
            }
            internal override EvidenceAnchor ReadAnchor()
            {
                Guard(); EvidenceAnchor a = inner.ReadAnchor(); Guard(); return a;
            }
            internal override long Now { get { Guard(); long now = inner.Now; Guard(); return now; } }
            internal override IReadOnlyAppEvidence Current { get { FileCurrent(true); return current; } }
            internal override IReadOnlyAppEvidence Good { get { FileCurrent(false); return good; } }
            public override void Dispose()
            {
                EvidenceLease lease = inner; inner = null;
                // inner is cleared first so later calls fail even if dispose throws; the failure
                // is recorded and rethrown for Close.
                if (lease != null) { try { lease.Dispose(); } catch { CloseFailed = true; throw; } }
            }

            /// <summary>One guard per app slot, created before first custody and checked around every use.</summary>
            private sealed class AppGuard : IReadOnlyAppEvidence, IDisposable
            {
                private readonly IReadOnlyAppEvidence file;
                private readonly SnapshotLease lease;
                private readonly bool active;
                internal AppGuard(IReadOnlyAppEvidence file, SnapshotLease lease, bool active)
                {
                    if (file == null) { throw new System.IO.IOException("APP_CUSTODY_REQUIRED"); }
                    this.file = file; this.lease = lease; this.active = active;
                }
                public string Identity
                {
                    // Each member checks custody before and after touching the file, so a swap
                    // during the call is caught.
                    get { lease.FileCurrent(active); string value = file.Identity; lease.FileCurrent(active); return value; }
                }
                public long Length
                {
                    get { lease.FileCurrent(active); long value = file.Length; lease.FileCurrent(active); return value; }
                }
                public void Validate() { lease.FileCurrent(active); file.Validate(); lease.FileCurrent(active); }
                public int Read(long at, byte[] bytes, int count)
                {
                    lease.FileCurrent(active); int value = file.Read(at, bytes, count); lease.FileCurrent(active); return value;
                }
                /// <summary>
                /// Does nothing; the file stays owned by the inner lease.
                /// </summary>
                public void Dispose() { }
            }
        }

        private sealed class SingleBinding : IBindingSource, IDisposable
        {
            private VerifiedBinding value;
            internal SingleBinding(VerifiedBinding b) { value = b; }
            /// <summary>
            /// Hands the binding out once; the receiver then owns it and Dispose leaves it alone.
            /// </summary>
            public VerifiedBinding Acquire() { VerifiedBinding b = value; value = null; return b; }
            /// <summary>
            /// Disposes the binding only if it was never acquired.
            /// </summary>
            public void Dispose() { VerifiedBinding b = value; value = null; if (b != null) { b.Dispose(); } }
        }

        /// <summary>Heartbeat side of the loop's exact snapshot handoff.</summary>
        private sealed class ExactHeartbeat : IHeartbeat, IHeartbeatLifetime, IHeartbeatCadence, IHeartbeatAuthority
        {
            private readonly BindingLifecycle owner;
            private readonly VerifiedBinding snapshot;
            internal ExactHeartbeat(BindingLifecycle owner, VerifiedBinding snapshot) { this.owner = owner; this.snapshot = snapshot; }
            /// <summary>
            /// Wraps the loop's permit so a send is refused once this snapshot is no longer the
            /// lifecycle's binding.
            /// </summary>
            public bool Send(Authority a, IControlPermit permit) { return owner.heartbeat.Send(a, new ExactPermit(owner, snapshot, permit)); }
            /// <summary>
            /// Checks before and after asking the shared heartbeat, so a binding swap or stop
            /// during that call returns false.
            /// </summary>
            public bool Current(Authority local) { IHeartbeatAuthority child = owner.heartbeat as IHeartbeatAuthority; return owner.Valid() && ReferenceEquals(owner.binding, snapshot) && (child == null || child.Current(local)) && owner.Valid() && ReferenceEquals(owner.binding, snapshot); }
            /// <summary>
            /// Defaults to 60000 ms when the shared heartbeat exposes no cadence.
            /// </summary>
            public int NextDelayMilliseconds { get { IHeartbeatCadence timer = owner.heartbeat as IHeartbeatCadence; return timer == null ? 60000 : timer.NextDelayMilliseconds; } }
            /// <summary>
            /// Stopping the shared heartbeat belongs to the lifecycle, not to one loop.
            /// </summary>
            public void RequestStop() { }
            public bool Terminal { get { IHeartbeatLifetime t = owner.heartbeat as IHeartbeatLifetime; return t != null && t.Terminal; } }
            public string State { get { IHeartbeatLifetime t = owner.heartbeat as IHeartbeatLifetime; return t == null ? "UNKNOWN" : t.State; } }
        }

        private sealed class ExactPermit : IControlPermit
        {
            private readonly BindingLifecycle owner;
            private readonly VerifiedBinding snapshot;
            private readonly IControlPermit inner;
            internal ExactPermit(BindingLifecycle owner, VerifiedBinding snapshot, IControlPermit inner) { this.owner = owner; this.snapshot = snapshot; this.inner = inner; }
            /// <summary>
            /// Valid only while the lifecycle is live, still holds this exact binding object and
            /// the loop's permit holds, checked on both sides of the inner call.
            /// </summary>
            public bool Valid() { return owner.Valid() && ReferenceEquals(owner.binding, snapshot) && inner.Valid() && owner.Valid() && ReferenceEquals(owner.binding, snapshot); }
        }
    }
}
