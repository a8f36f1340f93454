/*
 * Runs a single automatic update attempt in two phases that share the busy flag, the state field
 * and Live(). FetchAndStage fetches a manifest, its signature and the package through the feed. It
 * requires the journal's last record to be terminal and the manifest to be newer, then stages the
 * slot. TryActivate later applies the staged slot inside a safe window and maps the journal's
 * durable step to Complete or RolledBack. Live() rechecks stop, age, permit and the authority's
 * current view against the manifest before and during every step. The remaining types provide a
 * nonce-bound health probe and a fixed-size drain request/reply exchange with its server side.
 */
namespace Selnevan.Bridge.Activation {
    internal sealed class AutomaticUpdate : System.IDisposable {
        private readonly Selnevan.Bridge.Updates.IAuthority authority;
        private readonly Selnevan.Bridge.Updates.IUpdateFeed feed;
        private readonly ActivationJournal journal;
        private readonly SlotStager stager;
        private readonly IWorker worker;
        private readonly IApplicationHealth health;
        private readonly IUpdateSafeWindow safe;
        private readonly Selnevan.Bridge.Updates.IOperationGuard permit;
        /// <summary>
        /// Live refuses once 270000 ms (4.5 minutes) have passed since construction, so any later
        /// cycle fails at its first Check.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch lifetime = System.Diagnostics.Stopwatch.StartNew();
        private byte[] wire;
        private byte[] signature;
        /// <summary>
        /// Stays null until both the manifest and its signature have been fetched; once set, Live
        /// adds the manifest binding and signature checks.
        /// </summary>
        private Selnevan.Bridge.Updates.Manifest manifest;
        private SlotStager.SealedSlot receipt;
        /// <summary>
        /// Held only inside TryActivate and cleared in its finally; QuiescedAuthority reads it from
        /// the transaction's side.
        /// </summary>
        private IOperationLease window;
        /// <summary>
        /// Kept after activation so RequestStop, possibly on another thread, can stop a running
        /// Apply.
        /// </summary>
        private Transaction transaction;
        private int stopped;
        private int busy;
        /// <summary>
        /// Set before any work, so each instance fetches at most once, even after a RetryLater
        /// outcome.
        /// </summary>
        private bool attempted;
        private bool closed;
        private AutomaticUpdateState state;
        /// <summary>
        /// Caches the Live() result for GuardReuseMs, so feed and stager calls that poll often do
        /// not reread the authority each time. For example, checks at 0, 400 and 800 ms evaluate
        /// Live at 0 and 800 only. The initial lastMs of -1 forces a real evaluation on the first
        /// call, and any exception reads as false. Because of the cache, a stop can go unseen for
        /// up to GuardReuseMs.
        /// </summary>
        private sealed class Guard : Selnevan.Bridge.Updates.IOperationGuard {
            private readonly AutomaticUpdate owner;
            private bool last;
            private long lastMs = -1;
            private readonly System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            internal Guard(AutomaticUpdate o) { owner = o; }
            public bool Check() {
                try {
                    long now = sw.ElapsedMilliseconds;
                    if (lastMs >= 0 && now - lastMs < GuardReuseMs) return last; // bounds re-evaluation work only
                    last = owner.Live(); lastMs = now; return last;
                } catch { return false; }
            }
        }
        /// <summary>
        /// Handed to the transaction instead of the raw authority. It returns the authority's view
        /// only while the instance is live and the safe window still passes Check, tested both
        /// before and after the underlying read; otherwise it returns null.
        /// </summary>
        private sealed class QuiescedAuthority : Selnevan.Bridge.Updates.IAuthority {
            private readonly AutomaticUpdate owner;
            internal QuiescedAuthority(AutomaticUpdate o) { owner = o; }
            public Selnevan.Bridge.Updates.Authority Read() {
                if (!owner.Live() || owner.window == null || !owner.window.Check()) return null;
                var live = owner.authority.Read();
                return owner.Live() && owner.window != null && owner.window.Check() ? live : null;
            }
        }
        /// <summary>
        /// If any dependency is null, state stays at its default value. Live treats that as not
        /// live, and FetchAndStage returns at once because the state is not Idle.
        /// </summary>
        internal AutomaticUpdate(Selnevan.Bridge.Updates.IAuthority a, Selnevan.Bridge.Updates.IUpdateFeed f, ActivationJournal j, SlotStager s, IWorker w, IApplicationHealth h, IUpdateSafeWindow q, Selnevan.Bridge.Updates.IOperationGuard p) {
            authority = a; feed = f; journal = j; stager = s; worker = w; health = h; safe = q; permit = p;
            state = a == null || f == null || j == null || s == null || w == null || h == null || q == null || p == null ? default(AutomaticUpdateState) : AutomaticUpdateState.Idle;
        }
        internal AutomaticUpdateState Status { get { return state; } }
        /// <summary>
        /// Static and shared by all instances: the last OnTrace call wins, and null turns tracing
        /// off.
        /// </summary>
        private static System.Action<string, string> trace;
        internal static void OnTrace(System.Action<string, string> sink) { trace = sink; }
        internal static void Report(string site, string text) {
            // Copies the sink to a local so that a concurrent OnTrace(null) cannot cause a null
            // call; sink exceptions are swallowed so tracing never changes an update outcome.
            var t = trace; if (t != null) { try { t(site, text); } catch { } }
        }
        private static void Note(string site, string text) { Report(site, text); }
        /// <summary>
        /// Cheap local checks run first; the authority is read only if they all pass.
        /// </summary>
        private bool Live() {
            if (closed || System.Threading.Interlocked.CompareExchange(ref stopped, 0, 0) != 0
                || lifetime.ElapsedMilliseconds >= 270000 || state == AutomaticUpdateState.Hold
                || state == default(AutomaticUpdateState) || permit == null || !permit.Check()) return false;
            // The authority is reread on every call and must name a release, allow updates, not be
            // revoked, and have Now before ValidUntil.
            var current = authority.Read();
            if (current == null || current.Release == null || current.Release.Id == string.Empty ||
                !current.UpdateAllowed || current.ReleaseRevoked || current.Now >= current.ValidUntil)
                return false;
            // Once a manifest is known, the authority must still match it exactly: same binding,
            // consent, OS, arch and channel; Now inside [Issued, Expires); Floor not above the
            // manifest's; and a passing signature check. For example, if the authority's Floor
            // rises to manifest.Floor + 1, every later guard poll returns false.
            if (manifest != null) {
                if (current.Binding != manifest.Binding || current.Consent != manifest.Consent ||
                    current.OS != manifest.OS || current.Arch != manifest.Arch ||
                    current.Channel != manifest.Channel || current.Now < manifest.Issued ||
                    current.Now >= manifest.Expires || current.Floor > manifest.Floor ||
                    !current.Release.Verify(manifest, signature)) return false;
            }
            // Stop, close and permit are checked again because they can change while the authority
            // read is in progress.
            return !closed && System.Threading.Interlocked.CompareExchange(ref stopped, 0, 0) == 0 && permit.Check();
        }
        /// <summary>
        /// Turns a failed Live into an exception, so each phase's catch block decides between Hold
        /// and RetryLater.
        /// </summary>
        private void Check() { if (!Live()) throw new System.IO.IOException("AUTOUPDATE_CURRENT_HOLD"); }
        internal void FetchAndStage() {
            // TryActivate and Dispose use the same busy flag, so at most one of them runs at a
            // time and a colliding call leaves the state unchanged.
            if (System.Threading.Interlocked.CompareExchange(ref busy, 1, 0) != 0) return; // busy: successor cycle, not Hold
            bool staged = false;
            try {
                if (attempted || state != AutomaticUpdateState.Idle) return;
                attempted = true;
                Check();
                state = AutomaticUpdateState.Fetching;
                var guard = new Guard(this);
                wire = feed.Manifest(guard);
                Check();
                // The manifest is parsed before the signature is requested, and the signature is
                // fetched over Digest(wire).
                var current = Selnevan.Bridge.Updates.Manifest.Parse(wire);
                signature = feed.Signature(Selnevan.Bridge.Updates.Manifest.Digest(wire), guard);
                // Assigned only after both fetches succeed, so the Check that follows is the first
                // to verify the signature and binding.
                manifest = current;
                Check();
                var durable = journal.Read();
                // A non-terminal journal record means an earlier activation has not finished.
                // Because nothing is staged yet, this ends in RetryLater, or in Hold if the
                // instance is no longer live.
                if (durable == null || !durable.Terminal) throw new System.IO.IOException("AUTOUPDATE_PENDING_HOLD");
                // Both sequence and version must rise. For example, journal 5/3 with manifest 6/3
                // fails on the version and ends in RetryLater NOT_NEWER.
                if (manifest.Sequence <= durable.Sequence || manifest.Version <= durable.Current.Version) {
                    state = AutomaticUpdateState.RetryLater;
                    Note("fetch-stage", "RetryLater NOT_NEWER manifest=" + manifest.Sequence + "/" + manifest.Version + " journal=" + durable.Sequence + "/" + durable.Current.Version);
                    return;
                }
                // The package is requested by the manifest's hash and size, and the image is
                // disposed as soon as staging returns.
                using (var image = feed.Package(manifest.Hash, manifest.Size, guard)) {
                    Check();
                    // Set before Stage, so any failure from staging onward, including a null
                    // receipt, ends in Hold rather than RetryLater.
                    staged = true;
                    receipt = stager.Stage(wire, signature, image, guard);
                }
                if (receipt == null) throw new System.IO.IOException("AUTOUPDATE_STAGE_HOLD");
                Check();
                state = AutomaticUpdateState.WaitingForSafeWindow;
            } catch (System.Exception ex) {
                // Failures before staging can be retried later, but a lost Live always wins and
                // forces Hold.
                state = staged ? AutomaticUpdateState.Hold : AutomaticUpdateState.RetryLater;
                if (!Live()) state = AutomaticUpdateState.Hold;
                Note("fetch-stage", state + " " + ex.GetType().Name + " " + ex.Message);
            }
            finally { System.Threading.Interlocked.Exchange(ref busy, 0); }
        }
        internal void TryActivate() {
            if (System.Threading.Interlocked.CompareExchange(ref busy, 1, 0) != 0) return; // busy: a later cycle, not Hold
            try {
                // Runs only after a successful stage; any other state returns silently.
                if (state != AutomaticUpdateState.WaitingForSafeWindow) return;
                Check();
                // The sealed receipt must still be within its lifetime at activation time.
                if (receipt == null || !receipt.CheckLifetime()) throw new System.IO.IOException("AUTOUPDATE_RECEIPT_HOLD");
                window = safe.TryAcquire();
                Check();
                // If no safe window is available yet, the method returns and stays in
                // WaitingForSafeWindow, so a later call tries again.
                if (window == null) return;
                if (!window.Check()) throw new System.IO.IOException("AUTOUPDATE_NOT_QUIESCENT");
                transaction = journal.NewTransaction(new QuiescedAuthority(this), receipt, worker, health);
                if (!transaction.Apply(wire, signature)) throw new System.IO.IOException("AUTOUPDATE_ACTIVATION_HOLD");
                Check();
                // After Apply the window must still be held; the journal's durable step, not the
                // return value of Apply, decides between Complete and RolledBack, and any other
                // step means Hold.
                if (!window.Check()) throw new System.IO.IOException("AUTOUPDATE_WINDOW_LOST");
                var durable = journal.Read();
                if (durable == null) throw new System.IO.IOException("AUTOUPDATE_RECEIPT_UNKNOWN");
                if (durable.Step == Step.Complete) state = AutomaticUpdateState.Complete;
                else if (durable.Step == Step.RolledBack) state = AutomaticUpdateState.RolledBack;
                else throw new System.IO.IOException("AUTOUPDATE_NOT_TERMINAL");
                Note("cycle", state.ToString() + " " + Selnevan.Bridge.Updates.UpdateDiag.Snapshot());
            } catch (System.Exception ex) { state = AutomaticUpdateState.Hold;
                Note("activate", "Hold " + ex.GetType().Name + " " + ex.Message + " " + Selnevan.Bridge.Updates.UpdateDiag.Snapshot()); }
            finally {
                // The lease is released on every path. The field is cleared before Dispose so
                // QuiescedAuthority stops using it, and a failed release forces Hold even after
                // Complete.
                if (window != null) {
                    var w = window;
                    window = null;
                    try { w.Dispose(); } catch {
                        state = AutomaticUpdateState.Hold;
                    }
                }
                System.Threading.Interlocked.Exchange(ref busy, 0);
            }
        }
        /// <summary>
        /// Safe to call while a cycle runs. Setting stopped makes Live false, so guards fail at
        /// their next evaluation (up to GuardReuseMs late because of the cache), and the stager and
        /// any transaction are stopped directly.
        /// </summary>
        internal void RequestStop() {
            System.Threading.Interlocked.Exchange(ref stopped, 1);
            if (stager != null) stager.Stop();
            var current = transaction;
            if (current != null) current.Stop();
        }
        /// <summary>
        /// Starts at 60 seconds and doubles per failure, with the shift capped at 6 and the result
        /// capped at 3600: 0 gives 60, 3 gives 480, 5 gives 1920, and 6 or more gives 3840, clamped
        /// to 3600. A negative count throws.
        /// </summary>
        internal static int RetryDelaySeconds(int failures) {
            if (failures < 0) throw new System.ArgumentOutOfRangeException("failures");
            return (int)System.Math.Min(3600, 60L << System.Math.Min(failures, 6));
        }
        /// <summary>
        /// Stops first so that a running cycle aborts. If that cycle still holds busy, Dispose
        /// throws instead of closing resources beneath it, and the caller must call again. Every
        /// resource is closed even if an earlier close fails; any failure sets Hold and throws once
        /// all have been tried. Because closed is set first, a repeated call returns without
        /// retrying.
        /// </summary>
        public void Dispose() {
            RequestStop();
            if (System.Threading.Interlocked.CompareExchange(ref busy, 1, 0) != 0) throw new System.IO.IOException("AUTOUPDATE_BUSY_CLEANUP");
            try {
                if (closed) return;
                closed = true;
                bool closeFailed = false;
                try { if (stager != null) { stager.Dispose(); if (stager.CloseFailed) closeFailed = true; } } catch { closeFailed = true; }
                try { if (worker != null) worker.Dispose(); } catch { closeFailed = true; }
                try { if (journal != null) { journal.Dispose(); if (journal.CloseFailed) closeFailed = true; } } catch { closeFailed = true; }
                if (!Selnevan.Bridge.Updates.CloseOnly.Try(authority as System.IDisposable)) closeFailed = true;
                if (!Selnevan.Bridge.Updates.CloseOnly.Try(feed as System.IDisposable)) closeFailed = true;
                state = closeFailed ? AutomaticUpdateState.Hold : AutomaticUpdateState.Closed;
                if (closeFailed) throw new System.IO.IOException("AUTOUPDATE_CLOSE_HOLD");
            } finally { System.Threading.Interlocked.Exchange(ref busy, 0); }
        }
        /// <summary>
        /// Static and shared by every Guard, so changing it alters the cache window for all
        /// instances.
        /// </summary>
        internal static long GuardReuseMs = 750;
    }
    /// <summary>
    /// Copies the nonce so that later changes to the caller's array cannot alter it. Matches
    /// requires 32 bytes on both sides and ORs every byte difference without exiting early, so the
    /// timing does not reveal where a mismatch occurs.
    /// </summary>
    internal sealed class HealthReply {
        internal readonly Image Image;
        private readonly byte[] challenge;
        internal readonly Selnevan.Bridge.Updates.Health Result;
        internal HealthReply(Image image, byte[] nonce, Selnevan.Bridge.Updates.Health result) {
            Image = image; challenge = nonce == null ? null : (byte[])nonce.Clone(); Result = result;
        }
        internal bool Matches(byte[] expected) {
            if (challenge == null || challenge.Length != 32 || expected == null ||
                expected.Length != 32) return false;
            int d = 0;
            for (int i = 0; i < 32; i++) d |= challenge[i] ^ expected[i];
            return d == 0;
        }
    }
    internal sealed class BoundApplicationHealth : IApplicationHealth {
        private readonly IHealthChannel channel;
        private int busy;
        internal BoundApplicationHealth(IHealthChannel value) { channel = value; }
        public Selnevan.Bridge.Updates.Health Probe(Image expected, Selnevan.Bridge.Updates.IOperationGuard guard) {
            // A concurrent probe returns Unknown at once instead of waiting.
            if (System.Threading.Interlocked.CompareExchange(ref busy, 1, 0) != 0) return Selnevan.Bridge.Updates.Health.Unknown;
            IHealthConnection connection = null;
            var result = Selnevan.Bridge.Updates.Health.Unknown;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try {
                if (channel == null || expected == null || guard == null) throw new System.InvalidOperationException("HEALTH_UNCONFIGURED");
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                // Each probe uses a fresh random 32-byte challenge; only a clone is sent, so the
                // connection cannot alter the copy that Matches compares against.
                var challenge = new byte[32];
                using (var gen = System.Security.Cryptography.RandomNumberGenerator.Create()) gen.GetBytes(challenge);
                connection = channel.Open(expected, guard);
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                if (connection != null && connection.Current(expected, guard)) {
                    Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                    // Whatever remains of the 30-second budget is passed to Exchange. For example,
                    // 12500 ms elapsed leaves 17500 ms; at 30000 ms or more the exchange is
                    // skipped and the result stays Unknown.
                    int remaining = 30000 -
                        (int)System.Math.Min(30000L, watch.ElapsedMilliseconds);
                    if (remaining > 0) {
                        var reply = connection.Exchange((byte[])challenge.Clone(), remaining, guard);
                        Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                        // A reply counts only if it arrives within the budget, names the same
                        // image, echoes the challenge, carries the default Health value or Failed,
                        // and the connection is still current; otherwise the result stays Unknown.
                        if (watch.ElapsedMilliseconds < 30000 && reply != null && reply.Image != null &&
                            reply.Image.Same(expected) && reply.Matches(challenge) &&
                            (reply.Result == default(Selnevan.Bridge.Updates.Health) || reply.Result == Selnevan.Bridge.Updates.Health.Failed) &&
                            connection.Current(expected, guard)) {
                            Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                            result = reply.Result;
                        }
                    }
                }
            } catch { result = Selnevan.Bridge.Updates.Health.Unknown; }
            finally {
                if (connection != null) {
                    try { connection.Dispose(); } catch { result = Selnevan.Bridge.Updates.Health.Unknown; }
                }
            }
            // The guard and the clock are checked once more after the connection is disposed, so a
            // slow close still yields Unknown.
            try {
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                return watch.ElapsedMilliseconds < 30000 ? result : Selnevan.Bridge.Updates.Health.Unknown;
            } catch { return Selnevan.Bridge.Updates.Health.Unknown; }
            finally { System.Threading.Interlocked.Exchange(ref busy, 0); }
        }
    }
    /// <summary>
    /// Rejects a missing image or a challenge that is not 32 bytes; it stores a copy, and Challenge
    /// returns a fresh copy each time.
    /// </summary>
    internal sealed class DrainRequest {
        internal readonly Image Image;
        private readonly byte[] nonce;
        internal DrainRequest(Image image, byte[] challenge) {
            if (image == null || challenge == null || challenge.Length != 32) throw new System.IO.IOException("DRAIN_REQUEST");
            Image = image; nonce = (byte[])challenge.Clone();
        }
        internal byte[] Challenge { get { return (byte[])nonce.Clone(); } }
    }
    /// <summary>
    /// Holds a copy of the echoed nonce; Matches compares it the same way HealthReply does.
    /// </summary>
    internal sealed class DrainReply {
        internal readonly Image Image;
        private readonly byte[] challenge;
        internal readonly DrainState State;
        internal DrainReply(Image image, byte[] nonce, DrainState state) {
            Image = image; challenge = nonce == null ? null : (byte[])nonce.Clone(); State = state;
        }
        internal bool Matches(byte[] expected) {
            if (challenge == null || challenge.Length != 32 || expected == null ||
                expected.Length != 32) return false;
            int d = 0; for (int i = 0; i < 32; i++) d |= challenge[i] ^ expected[i];
            return d == 0;
        }
    }
    internal static class DrainProtocol {
        /// <summary>
        /// A request is 92 bytes: 4 magic, 4 profile (always 1), 4 slot, 32 hash, 8 version, 8
        /// security and 32 challenge. A reply adds a 4-byte state for 96. BinaryWriter writes
        /// little-endian integers.
        /// </summary>
        internal const int RequestSize = 92;
        internal const int ReplySize = RequestSize + 4;
        private const int RequestMagic = 0x31445142;
        private const int ReplyMagic = 0x31445242;
        private static void Write(System.IO.BinaryWriter w, int magic, Image image, byte[] challenge) {
            w.Write(magic); w.Write(1); w.Write((int)image.Slot);
            // The hex hash is converted two characters per byte, so it needs at least 64 hex
            // digits. Read turns it back into lowercase hex, so a round trip always yields
            // lowercase.
            for (int i = 0; i < 32; i++) w.Write(System.Convert.ToByte(image.Hash.Substring(i * 2, 2), 16));
            w.Write(image.Version); w.Write(image.Security); w.Write(challenge);
        }
        private static DrainRequest Read(System.IO.BinaryReader r, int magic) {
            // The magic keeps requests and replies apart; a profile other than 1 is rejected.
            if (r.ReadInt32() != magic || r.ReadInt32() != 1) throw new System.IO.IOException("DRAIN_PROFILE");
            var slot = (Slot)r.ReadInt32(); var hash = r.ReadBytes(32); if (hash.Length != 32) throw new System.IO.IOException("DRAIN_SHORT");
            long version = r.ReadInt64(), security = r.ReadInt64(); var nonce = r.ReadBytes(32);
            return new DrainRequest(new Image(slot, System.BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant(), version, security), nonce);
        }
        internal static byte[] EncodeRequest(DrainRequest request) {
            if (request == null) throw new System.IO.IOException("DRAIN_REQUEST");
            using (var stream = new System.IO.MemoryStream()) using (var w = new System.IO.BinaryWriter(stream)) {
                Write(w, RequestMagic, request.Image, request.Challenge); w.Flush(); return stream.ToArray();
            }
        }
        internal static DrainRequest DecodeRequest(byte[] bytes) {
            if (bytes == null || bytes.Length != RequestSize) throw new System.IO.IOException("DRAIN_SIZE");
            using (var stream = new System.IO.MemoryStream(bytes, false)) using (var r = new System.IO.BinaryReader(stream)) return Read(r, RequestMagic);
        }
        /// <summary>
        /// Echoes the request's image and challenge so that the client can confirm, with Same and
        /// Matches, that the reply answers its own request.
        /// </summary>
        internal static byte[] EncodeReply(DrainRequest request, DrainState state) {
            if (request == null || (state != DrainState.Drained && state != DrainState.NotDrained)) throw new System.IO.IOException("DRAIN_STATUS");
            using (var stream = new System.IO.MemoryStream()) using (var w = new System.IO.BinaryWriter(stream)) {
                Write(w, ReplyMagic, request.Image, request.Challenge); w.Write((int)state); w.Flush(); return stream.ToArray();
            }
        }
        internal static DrainReply DecodeReply(byte[] bytes) {
            if (bytes == null || bytes.Length != ReplySize) throw new System.IO.IOException("DRAIN_SIZE");
            using (var stream = new System.IO.MemoryStream(bytes, false)) using (var r = new System.IO.BinaryReader(stream)) {
                // Reuses Read with the reply magic; only Drained and NotDrained are accepted as
                // the trailing state.
                var request = Read(r, ReplyMagic); var state = (DrainState)r.ReadInt32();
                if (state != DrainState.Drained && state != DrainState.NotDrained) throw new System.IO.IOException("DRAIN_STATUS");
                return new DrainReply(request.Image, request.Challenge, state);
            }
        }
    }
    internal sealed class WorkerDrainPublisher {
        private readonly IWorkerDrainSource source;
        internal WorkerDrainPublisher(IWorkerDrainSource value) { source = value; }
        /// <summary>
        /// Decodes the request and requires the source's current image to equal the requested one.
        /// It then attempts the drain and rechecks the image, admitting the guard between steps;
        /// any mismatch throws instead of replying.
        /// </summary>
        internal byte[] Reply(byte[] bytes, Selnevan.Bridge.Updates.IOperationGuard guard) {
            var request = DrainProtocol.DecodeRequest(bytes);
            Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
            if (source == null) throw new System.IO.IOException("DRAIN_SOURCE_MISSING");
            var actual = source.Image;
            Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
            if (actual == null || !actual.Same(request.Image)) throw new System.IO.IOException("DRAIN_CUSTODY");
            Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
            var state = source.Attempt();
            Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
            if (state != DrainState.Drained && state != DrainState.NotDrained) throw new System.IO.IOException("DRAIN_STATUS");
            // A stop/event/custody race must not echo a status as current.
            var after = source.Image;
            if (after == null || !after.Same(request.Image)) throw new System.IO.IOException("DRAIN_CHANGED");
            Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
            return DrainProtocol.EncodeReply(request, state);
        }
    }
    internal sealed class DrainServerDispatcher {
        private readonly WorkerDrainPublisher publisher;
        private int busy;
        internal DrainServerDispatcher(WorkerDrainPublisher source) { publisher = source; }
        /// <summary>
        /// A concurrent call throws before the try, so that caller keeps ownership of its
        /// connection. Otherwise the connection is checked as current before reading, after reading
        /// and after the reply is built, and it is always disposed. The result is true only if it
        /// is still current after the write and disposal succeeds.
        /// </summary>
        internal bool Serve(IDrainServerConnection connection, Selnevan.Bridge.Updates.IOperationGuard guard) {
            if (System.Threading.Interlocked.CompareExchange(ref busy, 1, 0) != 0) throw new System.IO.IOException("DRAIN_SERVER_BUSY");
            bool ok = false;
            try {
                if (connection == null || publisher == null) throw new System.IO.IOException("DRAIN_SERVER_UNCONFIGURED");
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                if (!connection.Current(guard)) throw new System.IO.IOException("DRAIN_CLIENT");
                var request = connection.ReadRequest(guard);
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                if (!connection.Current(guard)) throw new System.IO.IOException("DRAIN_CLIENT_CHANGED");
                var response = publisher.Reply(request, guard);
                if (!connection.Current(guard)) throw new System.IO.IOException("DRAIN_CLIENT_CHANGED");
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                connection.WriteReply(response, guard);
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                ok = connection.Current(guard);
            } catch { ok = false; }
            finally {
                try { if (connection != null) connection.Dispose(); } catch { ok = false; }
                System.Threading.Interlocked.Exchange(ref busy, 0);
            }
            return ok;
        }
    }
}
