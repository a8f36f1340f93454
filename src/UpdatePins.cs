/*
 * Holds the update subsystem's compiled trust pins and the Windows pieces that build one bounded
 * update attempt. UpdatePins produces the channel config, OS token, pinned release key, machine
 * issuer key and image measurements. WindowsUpdateProviders.Open takes that config and those keys
 * and images, checks the persisted startup context and anchored head against the config, and then
 * hands out providers. UpdateAttemptFactory.Open draws authority, journal, worker, feed, safe
 * window and stager from those providers in that order, and closes whatever it already opened if a
 * later step fails. A safe-window lease is granted only after the worker returns a nonce-matched
 * Drained reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;
using IKeyHandle = Selnevan.Bridge.ControlLifecycle.IKeyHandle;
namespace Selnevan.Bridge {
/// <summary>Compiled production pins. These constants, together with the
/// machine-bound key scope and elevated install proof, are the trust base alongside the
/// platform runtime.</summary>
internal static class UpdatePins {
    internal static readonly Uri FeedRoot = new Uri("https://api.updates.example/api/bridge/v1/updates/");
    /// <summary>
    /// Becomes the first path segment under the feed root in WindowsUpdateProviders.Segment.
    /// </summary>
    internal const string Channel = "pilot";
    /// <summary>
    /// Must equal both the startup context's binding and the anchored head's binding in
    /// RequireScope, or staging is refused.
    /// </summary>
    internal const string ChannelBinding = "3f1c9a7e5b2d4068c1e7a9f3b5d2048e6c0a1f7b9d3e5c2a8f4b6d1e0c9a7b35";
    /// <summary>
    /// Release() compares the built key's Id with this value, and Config() passes it to the channel
    /// config, so both checks rest on the same pin.
    /// </summary>
    internal const string ReleaseKeyPin = "988f73712ab6d94897685ca06193958104e169a51093dfbb898f03c4f471c900";
    /// <summary>
    /// Compared for exact equality in RequireScope and stamped into every Image that Measure
    /// produces.
    /// </summary>
    internal const long Consent = 1;
    /// <summary>
    /// The lowest head floor that RequireScope accepts: a head floor of 0 is rejected and 1 or
    /// higher passes.
    /// </summary>
    internal const long Floor = 1;

    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
    private static extern int RtlGetVersion(ref OsVersionInfo info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfo {
        /// <summary>
        /// Must be set to the marshalled struct size before RtlGetVersion is called. The API reads
        /// this field to decide which structure layout it is filling.
        /// </summary>
        internal uint size;
        internal uint major;
        internal uint minor;
        internal uint build;
        internal uint platform;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        internal string pack;
        internal ushort spmajor;
        internal ushort spminor;
        internal ushort suite;
        internal byte product;
        internal byte reserved;
    }

    /// <summary>
    /// Returns whole seconds by removing a fixed tick offset from the current UTC ticks and
    /// dividing by 10,000,000 ticks per second. Integer division drops any fractional second.
    /// </summary>
    internal static long Clock() {
        return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L;
    }

    /// <summary>Hard-pinned: a compiled release-signing key independent of the issuer
    /// anchor. Never absent or configurable; a wrong key rejects every publication.</summary>
    internal static ReleaseAuthority Release() {
        // The modulus comes from a compiled constant, and the exponent bytes 1,0,1 give 65537. The
        // key is accepted only if the Id that ReleaseAuthority derives matches ReleaseKeyPin, so
        // changing either the modulus or the pin alone makes this method throw.
        RSAParameters key = new RSAParameters();
        key.Modulus = Convert.FromBase64String(
            "1HCuCRlRbCBkAGGRlGrH/2S/9J+duj4+ywyHobVaGsNrjkNmaGFyeirlqQ7SEzkjDF"
            + "dAISO00FF1G6BGTDaZwxuYKrwtKQcWZsLidm+idUw0cDP8Qy5eAPj9ThdJGjYLKRDn"
            + "KTyaKL7G3bWewXLbVLwyEJWy2F+yonMrVGlR5wtZeR9kstSDIc+rXFTJWHN6fiogIR"
            + "OaEvNOm8NVY7Tv4WgCHwU9Po/3d+R6Vz7aYuTXkJLgCRFPwi0RNyUwHlyTe4+WPxCx"
            + "lDgUQLZHVgJCO8fRKzo5f86V2eeM/PhFMXROASIbOCH39NYyPGgBuxOQO30+nUfnrV"
            + "TD3xme5TPkcw==");
        key.Exponent = new byte[] { 1, 0, 1 };
        ReleaseAuthority a = new ReleaseAuthority(key);
        if (a.Id != ReleaseKeyPin) { throw new IOException("UPDATE_RELEASE_PIN"); }
        return a;
    }

    internal static string OsToken() {
        if (!WindowsAcl.IsWindows) { throw new IOException("UPDATE_OS_UNSUPPORTED"); }
        // A nonzero return is a failure status, so the version is never guessed.
        OsVersionInfo i = new OsVersionInfo();
        i.size = (uint)Marshal.SizeOf(typeof(OsVersionInfo));
        if (RtlGetVersion(ref i) != 0) { throw new IOException("UPDATE_OS_UNKNOWN"); }
        // Branch order decides the token. 6.1 with service pack 1 or later gives win7sp1, while
        // 6.1 with no service pack falls through and throws. Major 10 with build 22631 gives
        // win11, and major 10 with build 19045 gives win10. Any other major/minor pair, such as
        // 6.3, is unsupported.
        if (i.major == 6 && i.minor == 1 && i.spmajor >= 1) { return "win7sp1"; }
        if (i.major == 10 && i.build >= 22000) { return "win11"; }
        if (i.major == 10) { return "win10"; }
        throw new IOException("UPDATE_OS_UNSUPPORTED");
    }

    /// <summary>The runtime scope, built only from compiled pins and the machine/this OS.</summary>
    internal static UpdateChannelConfig Config() {
        // OsToken() runs here, so building the config throws on any OS that OsToken rejects.
        return new UpdateChannelConfig(ReleaseKeyPin, ChannelBinding, Consent, Floor, Channel,
            OsToken(), Platform.Current().Architecture);
    }

    /// <summary>Installer provisioning trust: the machine issuer key from the scoped CNG key.</summary>
    internal static ProvisioningTrust IssuerTrust() {
        // Identity is checked before the existing key is opened, and the handle is validated
        // before its public blob is read.
        IKeyOs os = new WindowsIssuerCng();
        os.RequireIdentity(false);
        using (IKeyHandle handle = os.OpenExisting()) {
            handle.Validate();
            byte[] blob = handle.PublicBlob();
            KeyPublic.Parse(blob);
            // The blob is read at fixed offsets: a 3-byte exponent at bytes 24–26 and a 256-byte
            // modulus at bytes 27–282. The blob must therefore hold at least 283 bytes, or
            // BlockCopy throws.
            RSAParameters p = new RSAParameters();
            p.Exponent = new byte[3];
            p.Modulus = new byte[256];
            Buffer.BlockCopy(blob, 24, p.Exponent, 0, 3);
            Buffer.BlockCopy(blob, 27, p.Modulus, 0, 256);
            return new ProvisioningTrust(p);
        }
    }

    internal static Image Measure(Slot slot, string path) {
        // The digest covers the whole file as read. The version comes from the file's version
        // resource, so an image stamped 0.x is rejected before any Image is built.
        byte[] bytes = File.ReadAllBytes(path);
        System.Diagnostics.FileVersionInfo v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        if (v.FileMajorPart < 1) { throw new IOException("UPDATE_IMAGE_VERSION_UNSTAMPED"); }
        return new Image(slot, Manifest.Digest(bytes), v.FileMajorPart, Consent);
    }

    /// <summary>The running service's own staged image, measured from the fixed path.</summary>
    internal static Image InstalledWorkerImage() {
        return Measure(Slot.Installed, FixedImages.PathFor(PermanentRoot.Resolve(), Slot.Installed));
    }

    internal static Image HelperImage() {
        return Measure(Slot.Installed, PermanentRoot.Resolve() + "\\BridgeStage.exe");
    }

    /// <summary>The worker image this process was actually launched as.</summary>
    internal static Image RunningWorkerImage() {
        // Each known slot path is compared case-insensitively in the order Installed, A, B, C, and
        // the first match fixes the slot. A process started from any other path is refused, not
        // measured.
        string own = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        string root = PermanentRoot.Resolve();
        foreach (Slot s in new Slot[] { Slot.Installed, Slot.A, Slot.B, Slot.C }) {
            if (string.Equals(own, FixedImages.PathFor(root, s), StringComparison.OrdinalIgnoreCase)) {
                return Measure(s, own);
            }
        }
        throw new IOException("UPDATE_WORKER_PATH_FOREIGN");
    }

    /// <summary>Consent gate for worker/helper build calls: the build runs only while the
    /// update policy is enabled.</summary>
    internal static IOperationGuard ConsentGate() {
        return new Gate();
    }

    private sealed class Gate : IOperationGuard {
        public bool Check() {
            // Read on every Check call, not once when the gate is created, so a policy change
            // affects guards that already exist.
            return UpdatePolicy.Enabled;
        }
    }
}

/// <summary>Drain via the control channel; confirmation is a fresh one-shot reply
/// matching a random nonce bound to the worker image.</summary>
internal sealed class RemoteWorkerDrain : IWorkerLoop {
    internal const int ExchangeDeadlineMilliseconds = 2000;
    private readonly IDrainChannel channel;
    private readonly Image worker;
    private readonly IOperationGuard permit;
    /// <summary>
    /// Sticky: once a drain is confirmed, later calls return true without opening the channel
    /// again. Nothing here resets it.
    /// </summary>
    private bool confirmed;
    private readonly object gate = new object();

    internal RemoteWorkerDrain(IDrainChannel channel, Image worker, IOperationGuard permit) {
        if (channel == null || worker == null || permit == null) { throw new ArgumentNullException(); }
        this.channel = channel;
        this.worker = worker;
        this.permit = permit;
    }

    public void Run() { }
    public void RequestStop() { }

    public bool TryCompleteDrain() {
        // This lock only covers reading the flag. The exchange itself runs outside the lock, so
        // two callers can probe at the same time.
        lock (gate) { if (confirmed) { return true; } }
        bool drained = false;
        try {
            // A fresh 32-byte random nonce is made for each probe, so a reply to an earlier probe
            // cannot match.
            byte[] nonce = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(nonce); }
            using (IDrainConnection conn = channel.Open(worker, permit)) {
                if (conn == null || !conn.Current(worker, permit)) { return false; }
                // A copy of the nonce is sent, so the array compared by reply.Matches stays
                // exactly what was generated whatever the exchange does with its argument.
                DrainReply reply = conn.Exchange((byte[])nonce.Clone(), ExchangeDeadlineMilliseconds, permit);
                // Every condition must hold: same worker image, matching nonce, Drained state, and
                // the connection still current after the exchange as well as before it.
                drained = reply != null && reply.Image != null && reply.Image.Same(worker)
                    && reply.Matches(nonce) && reply.State == DrainState.Drained
                    && conn.Current(worker, permit);
            }
        } catch { return false; }
        if (!drained) { return false; }
        lock (gate) { confirmed = true; }
        return true;
    }
}

/// <summary>Automatic safe window: no commands, no stop/start/recover free window, only the
/// remote drain. One at a time; the lease closes it.</summary>
internal sealed class WorkerDrainSafeWindow : IUpdateSafeWindow {
    internal const int MaxAcquireMilliseconds = 5000;
    internal const int ProbeMilliseconds = 50;
    private readonly IWorkerLoop control;
    private readonly int budget;
    private Lease current;
    private readonly object gate = new object();

    internal WorkerDrainSafeWindow(IWorkerLoop control, int acquireMilliseconds) {
        if (control == null) { throw new ArgumentNullException("control"); }
        // The budget must be between 1 and 5000 ms. Values outside that range are rejected before
        // any drain is tried.
        if (acquireMilliseconds < 1 || acquireMilliseconds > MaxAcquireMilliseconds) {
            throw new ArgumentException("SAFE_WINDOW_BUDGET");
        }
        this.control = control;
        this.budget = acquireMilliseconds;
    }

    private bool Drained() {
        try { return control.TryCompleteDrain(); } catch { return false; }
    }

    public IOperationLease TryAcquire() {
        // This is a quick refusal while a lease is held. It is checked again under the lock below
        // because another caller can win during the unlocked polling.
        lock (gate) { if (current != null) { return null; } }
        Stopwatch w = Stopwatch.StartNew();
        bool drained = Drained();
        // The first probe runs at once, then one probe every 50 ms while time remains. With a 200
        // ms budget that is about five probes. The last sleep can run past the budget by up to one
        // interval plus the probe's own time.
        while (!drained && w.ElapsedMilliseconds < budget) {
            System.Threading.Thread.Sleep(ProbeMilliseconds);
            drained = Drained();
        }
        if (!drained) { return null; }
        lock (gate) {
            if (current != null) { return null; }
            current = new Lease(this);
            return current;
        }
    }

    private void Release(Lease lease) {
        // Compared by reference, so disposing a stale lease cannot clear a newer one.
        lock (gate) { if (object.ReferenceEquals(current, lease)) { current = null; } }
    }

    private sealed class Lease : IOperationLease, IOperationGuard, IDisposable {
        private readonly WorkerDrainSafeWindow owner;
        private volatile bool closed;

        internal Lease(WorkerDrainSafeWindow owner) { this.owner = owner; }

        /// <summary>
        /// closed is checked both before and after the possibly slow drain probe, so a lease
        /// disposed during the probe still reports false.
        /// </summary>
        public bool Check() { return !closed && owner.Drained() && !closed; }

        public void Dispose() {
            if (closed) { return; }
            // The flag is set before Release, so a repeated Dispose returns early and does not
            // call Release again.
            closed = true;
            owner.Release(this);
        }
    }
}

/// <summary>Opens one bounded update attempt; every cleanup failure holds the factory.
/// Recovery stops and starts only pointer-verified workers during terminal states.</summary>
internal sealed class UpdateAttemptFactory : IAutomaticUpdateFactory {
    private readonly IUpdateAttemptProviders providers;
    private readonly IOperationGuard permit;
    private readonly bool recover;
    /// <summary>
    /// Set under the lock for the length of one Open, so a concurrent Open throws
    /// UPDATE_FACTORY_BUSY instead of running a second attempt.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Once set, every later Open throws. Nothing in this class clears it.
    /// </summary>
    private bool cleanupFailed;
    /// <summary>
    /// Static, so one sink receives refusals from every factory instance.
    /// </summary>
    private static Action<string, Exception> report;

    internal UpdateAttemptFactory(IUpdateAttemptProviders providers, IOperationGuard permit,
            bool recover) {
        this.providers = providers;
        this.permit = permit;
        this.recover = recover;
    }

    internal static void OnRefused(Action<string, Exception> sink) { report = sink; }

    private bool Gate() {
        // A missing permit or a throwing Check counts as closed, so Open returns null.
        try { return permit != null && permit.Check(); } catch { return false; }
    }

    public AutomaticUpdate Open() {
        lock (this) {
            if (busy) { throw new IOException("UPDATE_FACTORY_BUSY"); }
            if (cleanupFailed) { throw new IOException("UPDATE_FACTORY_CLEANUP_HOLD"); }
            // A missing provider set, a missing health provider or a closed gate returns null
            // without marking the factory busy. Only an attempt that actually starts can throw.
            if (providers == null || providers.Health == null) { return null; }
            if (!Gate()) { return null; }
            busy = true;
        }
        IAuthority authority = null;
        ActivationJournal journal = null;
        SlotStager stager = null;
        IWorker worker = null;
        IUpdateFeed feed = null;
        bool ok = false;
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        try {
            authority = providers.AcquireAuthority();
            if (authority == null) { throw new IOException("UPDATE_AUTHORITY_UNAVAILABLE"); }
            long tAuthority = timer.ElapsedMilliseconds;
            journal = providers.OpenJournal(authority);
            if (journal == null) { throw new IOException("UPDATE_JOURNAL_UNAVAILABLE"); }
            long tJournal = timer.ElapsedMilliseconds;
            // The journal state is read before any worker is opened, because the recovery decision
            // and the safe window both depend on observed.Current.
            Selnevan.Bridge.Activation.State observed = journal.Read();
            if (observed == null) { throw new IOException("UPDATE_STATE_UNAVAILABLE"); }
            long tRead = timer.ElapsedMilliseconds;
            // Recovery runs only when the factory was built with recover set and the journal
            // reports a terminal state. Its failures are swallowed, so it never stops the attempt.
            if (recover && observed.Terminal) { Recover(observed); }
            long tRecover = timer.ElapsedMilliseconds;
            worker = providers.OpenWorker();
            if (worker == null) { throw new IOException("UPDATE_WORKER_UNAVAILABLE"); }
            feed = providers.OpenFeed();
            if (feed == null) { throw new IOException("UPDATE_FEED_UNAVAILABLE"); }
            IUpdateSafeWindow window = providers.OpenWindow(observed.Current);
            if (window == null) { throw new IOException("UPDATE_WINDOW_UNAVAILABLE"); }
            stager = providers.OpenStager(authority, journal);
            if (stager == null) { throw new IOException("UPDATE_STAGER_UNAVAILABLE"); }
            long tRest = timer.ElapsedMilliseconds;
            AutomaticUpdate result = new AutomaticUpdate(authority, feed, journal, stager,
                worker, providers.Health, window, permit);
            // Each figure is the time taken by one stage, found as the difference between
            // neighbouring stopwatch readings. An example is authority=12 journal=5 read=3
            // recover=0 rest=8.
            AutomaticUpdate.Report("open", "authority=" + tAuthority + " journal="
                + (tJournal - tAuthority) + " read=" + (tRead - tJournal) + " recover="
                + (tRecover - tRead) + " rest=" + (tRest - tRecover)
                + " | " + UpdateDiag.Snapshot());
            ok = true;
            return result;
        } catch (Exception ex) {
            Action<string, Exception> sink = report;
            // An exception from the sink is swallowed so the original exception is the one
            // rethrown.
            if (sink != null) { try { sink("update-attempt", ex); } catch { } }
            throw;
        } finally {
            if (!ok) {
                // On failure every resource is closed, even if an earlier close fails. Any close
                // failure puts the factory on permanent hold.
                bool closedStager = CloseOnly.Try(stager);
                bool closedWorker = CloseOnly.Try(worker);
                bool closedJournal = CloseOnly.Try(journal);
                bool closedAuthority = CloseOnly.Try(authority as IDisposable);
                bool closedFeed = CloseOnly.Try(feed as IDisposable);
                if (!closedStager || !closedWorker || !closedJournal || !closedAuthority || !closedFeed) {
                    lock (this) { cleanupFailed = true; }
                }
            }
            // Cleared whether Open succeeded, returned null or threw, so a single failure never
            // leaves the factory busy.
            lock (this) { busy = false; }
        }
    }

    private void Recover(Selnevan.Bridge.Activation.State state) {
        IWorker worker = null;
        try {
            // Recovery uses its own worker connection, separate from the one Open later opens, and
            // closes it in finally.
            worker = providers.OpenWorker();
            if (worker == null) { return; }
            // Only the worker whose pointer matches the journal's current slot is touched, and a
            // healthy probe means there is nothing to do.
            if (worker.Pointer() != state.Current.Slot) { return; }
            if (providers.Health.Probe(state.Current, permit) == Health.Healthy) { return; }
            // If Stop fails, the connection is replaced and Start is still attempted on the same
            // slot.
            try { worker.Stop(state.Current.Slot, permit); } catch {
                CloseOnly.Try(worker);
                worker = providers.OpenWorker();
                if (worker == null) { return; }
            }
            try { worker.Start(state.Current.Slot, permit); } catch { }
        } catch {
        } finally {
            CloseOnly.Try(worker);
        }
    }
}

/// <summary>Production composition: local anchor journal, per-image app evidence and a
/// locally signed receipt.</summary>
internal sealed class LocalUpdateAuthoritySource {
    private readonly LocalAnchorJournal journal;
    private readonly ILocalReceiptSigner signer;
    private readonly ProvisioningTrust issuer;
    private readonly ReleaseAuthority release;
    private readonly UpdateChannelConfig config;
    private readonly IUpdateImages images;
    private readonly Func<Image, IReadOnlyAppEvidence> evidence;
    private readonly Func<long> clock;
    private readonly IOperationGuard live;
    private bool closeFailed;

    internal LocalUpdateAuthoritySource(LocalAnchorJournal journal, ILocalReceiptSigner signer,
            ProvisioningTrust issuer, ReleaseAuthority release, UpdateChannelConfig config,
            IUpdateImages images, Func<Image, IReadOnlyAppEvidence> evidence,
            Func<long> clock, IOperationGuard live) {
        // An issuer with an empty Id is refused along with any missing dependency.
        if (journal == null || signer == null || issuer == null || issuer.Id == string.Empty
                || release == null || config == null || images == null || evidence == null
                || clock == null || live == null) { throw new IOException("UPDATE_AUTHORITY_CONFIG"); }
        // The release key must match the key id the config was built with, so a key from another
        // channel config cannot be used to issue receipts.
        if (release.Id != config.ReleaseKeyId) { throw new IOException("UPDATE_RELEASE_PIN_MISMATCH"); }
        this.journal = journal;
        this.signer = signer;
        this.issuer = issuer;
        this.release = release;
        this.config = config;
        this.images = images;
        this.evidence = evidence;
        this.clock = clock;
        this.live = live;
    }

    internal IAuthority Acquire() {
        // Sticky: a failed cleanup in an earlier Acquire blocks every later one.
        if (closeFailed) { throw new IOException("UPDATE_AUTHORITY_CLEANUP_HOLD"); }
        Image current = images.Current;
        Image good = images.Good;
        if (current == null || good == null) { throw new IOException("UPDATE_IMAGES_UNAVAILABLE"); }
        IReadOnlyAppEvidence currentEvidence = null;
        IReadOnlyAppEvidence goodEvidence = null;
        LocalEvidenceLease lease = null;
        AdmittedAuthority admitted = null;
        try {
            currentEvidence = evidence(current);
            goodEvidence = evidence(good);
            // Two evidence objects must exist and be distinct. One object standing in for both
            // current and good is refused.
            if (currentEvidence == null || goodEvidence == null
                    || object.ReferenceEquals(currentEvidence, goodEvidence)) {
                throw new IOException("UPDATE_EVIDENCE_UNAVAILABLE");
            }
            byte[] receipt = LocalReceiptPublisher.Issue(journal, currentEvidence, goodEvidence,
                current, good, config.OS, config.Arch, config.Channel, clock, signer, issuer,
                release, live);
            lease = new LocalEvidenceLease(journal, receipt, issuer, release,
                currentEvidence, goodEvidence, clock, live);
            // After each handoff the local is set to null, because the new owner is now
            // responsible for closing it. Finally then closes only what was never handed on.
            goodEvidence = null;
            currentEvidence = null;
            admitted = new AdmittedAuthority(lease, issuer);
            lease = null;
            // If Claim throws, admitted is still set and finally closes it, which also releases
            // the lease it owns.
            admitted.Claim();
            AdmittedAuthority result = admitted;
            admitted = null;
            return result;
        } finally {
            bool releaseAdmitted = CloseOnly.Try(admitted);
            bool releaseLease = CloseOnly.Try(lease);
            bool closedCurrent = CloseOnly.Try(currentEvidence);
            bool closedGood = CloseOnly.Try(goodEvidence);
            if (!releaseAdmitted || !releaseLease || !closedCurrent || !closedGood) {
                // Any close failure here holds this source permanently.
                closeFailed = true;
            }
        }
    }
}

/// <summary>Production provider set for the helper entrypoints.</summary>
internal sealed class WindowsUpdateProviders : IUpdateAttemptProviders, IDisposable {
    /// <summary>
    /// Passed to every BootstrapJournalSource that the provider methods create.
    /// </summary>
    internal const long TrustedMinimumRevision = 0;
    private readonly InstallationBootstrapLease bootstrap;
    private readonly PersistedStartupContext startup;
    private readonly PublishedAnchor anchor;
    private readonly LocalUpdateAuthoritySource authority;
    private readonly JournalImages images;
    private readonly Uri segment;
    private readonly string ownership;
    private readonly IOperationGuard live;
    private readonly int acquireMilliseconds;
    private readonly IHealthPeerAuthority peers;
    private readonly IApplicationHealth health;
    private bool closed;

    private WindowsUpdateProviders(InstallationBootstrapLease bootstrap, PersistedStartupContext startup,
            PublishedAnchor anchor, LocalUpdateAuthoritySource authority, JournalImages images,
            Uri segment, string ownership, IOperationGuard live, int acquireMilliseconds) {
        this.bootstrap = bootstrap;
        this.startup = startup;
        this.anchor = anchor;
        this.authority = authority;
        this.images = images;
        this.segment = segment;
        this.ownership = ownership;
        this.live = live;
        this.acquireMilliseconds = acquireMilliseconds;
        this.peers = new WindowsWorkerHealthAuthority();
        this.health = new BoundApplicationHealth(new WindowsHealthChannel(peers));
    }

    internal static Uri Segment(Uri root, UpdateChannelConfig config) {
        // The root needs a trailing slash because relative URI resolution replaces the last
        // segment otherwise. A root ending in /updates/ with channel pilot and OS win10 resolves
        // to /updates/pilot/win10/<arch>/, while a root ending in /updates would lose "updates".
        if (root == null || config == null || !root.IsAbsoluteUri
                || !root.AbsolutePath.EndsWith("/", StringComparison.Ordinal)) {
            throw new IOException("UPDATE_FEED_ROOT");
        }
        return new Uri(root, config.Channel + "/" + config.OS + "/" + config.Arch + "/");
    }

    /// <summary>Binding/consent must match the startup context and the anchored evidence
    /// head; a policy other than this compiled release key or a lower floor is rejected
    /// before staging.</summary>
    internal static void RequireScope(string contextBinding, long contextConsent,
            EvidenceAnchor head, UpdateChannelConfig config) {
        // A missing context arrives here as a null binding and consent 0. Against the compiled
        // binding and a consent of 1, both fail. The head's policy must equal the release key id,
        // and its floor may exceed the config floor but not fall below it.
        if (config == null || head == null || !head.Valid()
                || contextBinding != config.ChannelBinding || contextConsent != config.Consent
                || head.Binding != config.ChannelBinding || head.Consent != config.Consent
                || head.Policy != config.ReleaseKeyId || head.Floor < config.Floor) {
            throw new IOException("UPDATE_CHANNEL_SCOPE");
        }
    }

    internal static WindowsUpdateProviders Open(UpdateChannelConfig config,
            ReleaseAuthority release, ProvisioningTrust issuer, ILocalReceiptSigner signer,
            Image installedCurrent, Image installedGood, Uri feedRoot,
            Func<long> clock, int acquireMilliseconds, IOperationGuard live) {
        InstallationBootstrapLease bootstrap = null;
        PersistedStartupContext startup = null;
        PublishedAnchor anchor = null;
        try {
            if (config == null || release == null || issuer == null || signer == null
                    || feedRoot == null || clock == null || live == null) {
                throw new IOException("UPDATE_PROVIDERS_CONFIG");
            }
            Uri segment = Segment(feedRoot, config);
            UpdateStorage.Admit(live);
            bootstrap = InstallationBootstrapLease.Windows();
            startup = PersistedStartupContext.Open(WindowsJournalOs.StartupContext(), bootstrap, live);
            anchor = PublishedAnchor.Open(WindowsJournalOs.LocalAnchor(),
                WindowsJournalOs.HeadPublication(), bootstrap, live);
            // The scope is checked after all three stores are open and before any authority source
            // is built, so a scope mismatch stages nothing.
            StartupContext context = startup.Read();
            EvidenceAnchor head = anchor.Journal.Read();
            RequireScope(context == null ? null : context.Binding,
                context == null ? 0 : context.Consent, head, config);
            UpdateStorage.Admit(live);
            JournalImages images = new JournalImages(installedCurrent, installedGood);
            LocalUpdateAuthoritySource authority = new LocalUpdateAuthoritySource(
                anchor.Journal, signer, issuer, release, config, images,
                delegate(Image image) { return new WindowsAppEvidence(image); }, clock, live);
            WindowsUpdateProviders result = new WindowsUpdateProviders(bootstrap, startup, anchor,
                authority, images, segment, bootstrap.Facts.Transaction, live, acquireMilliseconds);
            // Ownership of the three stores passes to the result, so finally closes them only when
            // construction failed.
            bootstrap = null;
            startup = null;
            anchor = null;
            return result;
        } finally {
            bool releaseAnchor = CloseOnly.Try(anchor);
            bool releaseStartup = CloseOnly.Try(startup);
            bool releaseBootstrap = CloseOnly.Try(bootstrap);
            // An exception thrown here replaces any exception already propagating from the try
            // block.
            if (!releaseAnchor || !releaseStartup || !releaseBootstrap) {
                throw new IOException("UPDATE_PROVIDERS_CLOSE");
            }
        }
    }

    private void Require() {
        // Every provider method calls this first, so a disposed provider set, a closed live gate
        // or a bootstrap that is no longer current refuses new resources.
        if (closed || !live.Check() || !bootstrap.Current()) { throw new IOException("UPDATE_PROVIDERS_HOLD"); }
    }

    public IAuthority AcquireAuthority() {
        Require();
        return authority.Acquire();
    }

    public ActivationJournal OpenJournal(IAuthority authority) {
        Require();
        ActivationJournal result = ActivationJournal.Open(new WindowsJournalOs(),
            new BootstrapJournalSource(bootstrap, anchor.Journal, authority,
                TrustedMinimumRevision, live), live);
        // The tracked images follow the journal's state. If the read fails, the previous pair is
        // kept.
        try { images.Observe(result.Read()); } catch { }
        return result;
    }

    /// <summary>Background bootstrap: explicit, idempotent seed. The journal is created
    /// only when opening it fails and the bootstrap policy can be read.</summary>
    internal bool EnsureJournal(Func<long> clock) {
        Require();
        IAuthority ensureAuthority = null;
        ActivationJournal result = null;
        bool created = false;
        try {
            // This authority is used only for seeding and is closed in finally whether or not a
            // journal was created.
            ensureAuthority = authority.Acquire();
            if (ensureAuthority == null) { throw new IOException("UPDATE_SEED_AUTHORITY"); }
            BootstrapJournalSource source = new BootstrapJournalSource(bootstrap,
                anchor.Journal, ensureAuthority, TrustedMinimumRevision, live);
            try {
                result = ActivationJournal.Open(new WindowsJournalOs(), source, live);
            } catch (Exception) {
                JournalPolicy policy = source.Read();
                if (policy == null) { throw new IOException("UPDATE_SEED_POLICY"); }
                result = ActivationJournal.Create(new WindowsJournalOs(), new UpdateJournalGenesis.Source(
                    source, UpdateJournalGenesis.InstalledSeed(policy, images.Current)), live);
                created = true;
            }
            // True only when this call created the journal. A later call finds it, opens it and
            // returns false.
            return created;
        } finally {
            // The journal is closed here as well as on failure, because EnsureJournal only seeds.
            // The close results are not checked.
            CloseOnly.Try(result);
            CloseOnly.Try(ensureAuthority as IDisposable);
        }
    }

    public SlotStager OpenStager(IAuthority authority, ActivationJournal journal) {
        Require();
        return new SlotStager(authority, journal, new BootstrapJournalSource(bootstrap,
            anchor.Journal, authority, TrustedMinimumRevision, live), new WindowsSlotOs());
    }

    public IWorker OpenWorker() {
        Require();
        return new RestrictedWorker(new WindowsServices.ActivationScm(ownership), ownership);
    }

    public IUpdateFeed OpenFeed() {
        Require();
        return new HttpsUpdateFeed(segment);
    }

    public IUpdateSafeWindow OpenWindow(Image current) {
        Require();
        IDrainChannel drain = new WindowsDrainChannel(peers);
        // Each window gets a new drain channel, but it shares the peer authority with health, and
        // the worker image is the journal's current image.
        return new WorkerDrainSafeWindow(new RemoteWorkerDrain(drain, current, live), acquireMilliseconds);
    }

    public IApplicationHealth Health {
        get { return health; }
    }

    public void Dispose() {
        if (closed) { return; }
        // Set before closing, so a second Dispose returns even if the first one threw.
        closed = true;
        bool releaseAnchor = CloseOnly.Try(anchor);
        bool releaseStartup = CloseOnly.Try(startup);
        bool releaseBootstrap = CloseOnly.Try(bootstrap);
        if (!releaseAnchor || !releaseStartup || !releaseBootstrap) {
            throw new IOException("UPDATE_PROVIDERS_CLOSE");
        }
    }

    /// <summary>Journal images as tracked across attempts, not frozen at host launch.</summary>
    internal sealed class JournalImages : IUpdateImages {
        /// <summary>
        /// Starts as the installed pair and is replaced only as a complete pair by Observe. The
        /// lock keeps readers from seeing current from one state and good from another.
        /// </summary>
        private Image current;
        private Image good;
        private readonly object gate = new object();

        internal JournalImages(Image installedCurrent, Image installedGood) {
            if (installedCurrent == null || installedGood == null) {
                throw new IOException("UPDATE_INSTALLED_IMAGES");
            }
            this.current = installedCurrent;
            this.good = installedGood;
        }

        public Image Current { get { lock (gate) { return current; } } }
        public Image Good { get { lock (gate) { return good; } } }

        internal void Observe(Selnevan.Bridge.Activation.State state) {
            // A state missing either image is ignored, so the pair is never half updated.
            if (state == null || state.Current == null || state.Good == null) { return; }
            lock (gate) { current = state.Current; good = state.Good; }
        }
    }
}

internal sealed class UpdateActivationRuntime : IDisposable {
    internal readonly HelperServiceRuntime Runtime;
    private readonly IDisposable custody;
    private readonly IDisposable signer;
    private bool closed;

    internal UpdateActivationRuntime(HelperServiceRuntime runtime, IDisposable custody, IDisposable signer) {
        this.Runtime = runtime;
        this.custody = custody;
        this.signer = signer;
    }

    public void Dispose() {
        if (closed) { return; }
        closed = true;
        // Both are closed even if the first close fails. Runtime is not disposed here.
        bool a = CloseOnly.Try(custody);
        bool s = CloseOnly.Try(signer);
        if (!a || !s) { throw new IOException("UPDATE_ACTIVATION_CLOSE"); }
    }
}
}
