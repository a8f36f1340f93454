/*
 * Ties pairing and source-data signing to revocable authority. SourceSigningAuthority holds one
 * key grant and one source grant behind a lock. WindowsSourceDataSigner checks that authority, the
 * permit and its own stop and poison flags around every step of opening the OS key, hashing,
 * signing and verifying, and signs only while holding the authority's lock.
 * ExistingOwnerPairingLink builds the approval link an owner opens.
 * CoordinatorInstallerPairingSession drives an EnrollmentCoordinator for the installer: it
 * re-checks helper authority and peer presence around each coordinator call and turns the
 * coordinator phase into InstallerPairingView values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge
{
    // Holds one key grant and its matching source grant until revoked.
    internal sealed class SourceSigningAuthority : IKeyAuthority, ISourceAuthority
    {
        readonly KeyGrant key;
        readonly SourceGrant source;
        /// <summary>
        /// Once Revoke sets this, nothing clears it, so both Read methods return null from then on.
        /// </summary>
        bool revoked;
        /// <summary>
        /// Shared with WindowsSourceDataSigner. The signer holds it across the authority check and
        /// the signing call, so Revoke cannot take effect between them.
        /// </summary>
        internal readonly object Gate = new object();
        internal SourceSigningAuthority(KeyGrant key, SourceGrant source)
        {
            // Both grants must be present and agree on origin, device and generation, or
            // construction fails.
            if (key == null || source == null || key.Origin != source.Origin ||
                key.Device != source.Device || key.Generation != source.Generation)
                throw new IOException("SIGNING_AUTHORITY_SCOPE");
            this.key = key;
            this.source = source;
        }

        public KeyGrant Read() { lock (Gate) return revoked ? null : key; }
        SourceGrant ISourceAuthority.Read() { lock (Gate) return revoked ? null : source; }
        internal bool Current(KeyGrant expectedKey, SourceGrant expectedSource)
        {
            // Compares by reference, so an equal but separately built grant does not count as
            // current.
            lock (Gate) { return !revoked && object.ReferenceEquals(key, expectedKey) && object.ReferenceEquals(source, expectedSource); }
        }

        internal void Revoke() { lock (Gate) revoked = true; }
    }

    /// <summary>
    /// Signs source-data purposes with the existing OS key. Any exception from KeyId or
    /// SignSourceData sets poison. After that every later call fails with S1_KEY_HOLD, and nothing
    /// in this class clears it.
    /// </summary>
    internal sealed class WindowsSourceDataSigner : ISourceDataSigner
    {
        readonly IKeyOs os;
        readonly SourceSigningAuthority coherent;
        readonly KeyGrant keyGrant;
        readonly SourceGrant sourceGrant;
        /// <summary>
        /// Int flags used through Interlocked. busy allows one signature at a time. poison and
        /// stopped are only ever set to 1, never back to 0.
        /// </summary>
        int busy, poison, stopped;

        internal WindowsSourceDataSigner(IKeyAuthority keys, KeyGrant key,
            ISourceAuthority sources, SourceGrant source) : this(new WindowsCng(), keys, key, sources, source) { }

        internal WindowsSourceDataSigner(IKeyOs os, IKeyAuthority keys, KeyGrant key,
            ISourceAuthority sources, SourceGrant source)
        {
            // Generation must be at least 1, and the key and source grant must share origin,
            // device and generation.
            if (os == null || keys == null || key == null || sources == null || source == null ||
                key.Generation < 1 || key.Origin != source.Origin || key.Device != source.Device ||
                key.Generation != source.Generation) throw new IOException("S1_KEY_SOURCE_SCOPE");
            this.os = os;
            keyGrant = key;
            sourceGrant = source;
            // Signing needs one SourceSigningAuthority passed as both the key and the source
            // authority. Otherwise coherent stays null, and every Prepare throws
            // COHERENT_SIGNING_AUTHORITY_REQUIRED.
            coherent = keys as SourceSigningAuthority;
            if (!object.ReferenceEquals(keys, sources)) coherent = null;
        }

        void Live()
        {
            // CompareExchange with equal comparand and value serves as an atomic read of each
            // flag.
            if (Interlocked.CompareExchange(ref stopped, 0, 0) != 0 ||
                Interlocked.CompareExchange(ref poison, 0, 0) != 0)
                throw new IOException("S1_KEY_HOLD");
        }
        /// <summary>
        /// Liveness is checked before and after the permit check, so a stop or poison that lands
        /// while Valid runs is still caught. A null permit skips the permit check, as KeyId does.
        /// </summary>
        void Prepare(IControlPermit permit)
        {
            Live();
            if (coherent == null) throw new IOException("COHERENT_SIGNING_AUTHORITY_REQUIRED");
            if (permit != null && !permit.Valid()) throw new IOException("S1_PERMIT_LOST");
            Live();
        }
        void Current()
        {
            Live();
            if (!coherent.Current(keyGrant, sourceGrant)) throw new IOException("S1_KEY_AUTHORITY_LOST");
        }
        /// <summary>
        /// Full check: flags and permit first, then the reference comparison under the authority
        /// lock.
        /// </summary>
        void Check(IControlPermit permit)
        {
            Prepare(permit);
            lock (coherent.Gate) Current();
        }
        public string KeyId { get {
            // Even reading the key id runs the full check, and a failed check poisons the signer.
            try { Check(null); return keyGrant.Kid; }
            catch { Interlocked.Exchange(ref poison, 1); throw; } } }

        internal void RequestStop() { Interlocked.Exchange(ref stopped, 1); }
        /// <summary>
        /// The body must parse as a JSON object with a string batch_id, a string cursor and an
        /// orders array. Those values and the order count then go to
        /// SourceDataCodec.ValidateEnvelope.
        /// </summary>
        static void Body(SourceDataPurpose p)
        {
            Dictionary<string, object> body = StrictJson.Parse(p.Body, false) as Dictionary<string, object>;
            object batch, cursor, orders;
            if (body == null || !body.TryGetValue("batch_id", out batch) || !(batch is string) ||
                !body.TryGetValue("cursor", out cursor) || !(cursor is string) ||
                !body.TryGetValue("orders", out orders) || !(orders is List<object>))
                throw new FormatException("S1_PURPOSE_BODY");
            SourceDataCodec.ValidateEnvelope(p.Body, (string)batch, (string)cursor,
                ((List<object>)orders).Count);
        }
        public byte[] SignSourceData(SourceDataPurpose purpose, IControlPermit permit)
        {
            // Concurrent calls are refused rather than queued. The finally clause clears busy on
            // every exit, including after a failure.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) throw new IOException("S1_KEY_BUSY");
            try
            {
                if (permit == null || purpose == null) throw new IOException("S1_PURPOSE_REQUIRED");
                Check(permit);
                // The purpose must name exactly this grant and the orders endpoint of its device.
                // For example, device d7 needs Target
                // /api/bridge/v1/devices/d7/source-data/orders.
                if (purpose.Origin != keyGrant.Origin || purpose.Device != keyGrant.Device ||
                    purpose.Generation != keyGrant.Generation || purpose.KeyId != keyGrant.Kid ||
                    purpose.Target != "/api/bridge/v1/devices/" + keyGrant.Device + "/source-data/orders")
                    throw new IOException("S1_PURPOSE_SCOPE");
                Body(purpose);
                byte[] canonical;
                canonical = purpose.Canonical();
                // The OS identity requirement is checked before the key is opened, and authority
                // is checked again after it.
                os.RequireIdentity(false);
                Check(permit);
                byte[] raw;
                using (IKeyHandle handle = os.OpenExisting())
                {
                    Check(permit);
                    handle.Validate();
                    string[] parts = KeyPublic.Parse(handle.PublicBlob());
                    // The opened key's public blob must carry the granted key id as its second
                    // part, so a different key under the same name is refused.
                    if (parts[1] != keyGrant.Kid) throw new IOException("S1_KEY_SUBSTITUTION");
                    byte[] digest;
                    using (SHA256 hash = SHA256.Create()) digest = hash.ComputeHash(canonical);
                    // Prepare runs outside the lock. Only the reference check and the signing call
                    // share the lock with Revoke.
                    Prepare(permit);
                    lock (coherent.Gate)
                    {
                        Current();
                        raw = handle.SignSha256(digest);
                    }
                    Check(permit);
                    // The signature must be 256 bytes and must verify over the canonical bytes
                    // against the modulus from the public blob and a fixed exponent. A malformed
                    // signature never leaves this method.
                    if (raw == null || raw.Length != 256 ||
                        !PopCodec.VerifyRsa(parts[2], "AQAB", canonical, raw))
                        throw new IOException("S1_SIGNATURE_INVALID");
                }
                // Final check: a revoke, stop or permit loss that lands during verification still
                // discards the signature.
                Check(permit);
                return raw;
            }
            catch { Interlocked.Exchange(ref poison, 1); throw; }
            finally { Interlocked.Exchange(ref busy, 0); }
        }
    }

    /// <summary>
    /// Builds the link an existing owner opens to approve pairing. The origin is normalized once
    /// through Policy.
    /// </summary>
    internal sealed class ExistingOwnerPairingLink : IApprovedPairingLink
    {
        internal const string PanelOrigin = "https://app.panel-host.example";
        internal const string RoutePath = "/kasa/bagla";
        internal const string CodeParameter = "kod";
        readonly string origin;
        internal ExistingOwnerPairingLink(string origin) { this.origin = new Policy(origin).Origin; }
        internal static ExistingOwnerPairingLink Panel() { return new ExistingOwnerPairingLink(PanelOrigin); }
        public string Origin { get { return origin; } }
        public string Resolve(string matchingCode)
        {
            // The code is appended only when it is exactly six ASCII digits. For example, "012345"
            // gives origin + /kasa/bagla?kod=012345, while "12a456" or null gives the bare route.
            return IsMatchingCode(matchingCode) ? origin + RoutePath + "?" + CodeParameter + "=" + matchingCode : origin + RoutePath;
        }
        internal static bool IsMatchingCode(string code)
        {
            if (code == null || code.Length != 6) return false;
            foreach (char c in code) if (c < '0' || c > '9') return false;
            return true;
        }
    }

    // Thrown when the installer peer is no longer present.
    internal sealed class PairingPeerLost : OperationCanceledException
    {
        internal const string Code = "PAIRING_PEER_LOST";
        internal PairingPeerLost() : base(PairingPeerLost.Code) { }
    }

    /// <summary>
    /// Installer-facing wrapper around an EnrollmentCoordinator. Its fields (due, lastFull, the
    /// counters, the captions) are plain fields updated without locks.
    /// </summary>
    internal sealed class CoordinatorInstallerPairingSession : IInstallerPairingSession, IDisposable
    {
        readonly EnrollmentCoordinator coordinator;
        readonly IInitialBindingHandoff handoff;
        readonly IApprovedPairingLink links;
        readonly Selnevan.Bridge.Updates.IOperationGuard peer;
        /// <summary>
        /// closed is set by Dispose, and hold is set when Cancel ends without cancellation or
        /// deferral; either makes every later authority check throw. reconciled records whether the
        /// latest Advance ended with a binding observed.
        /// </summary>
        bool closed, cancelled, hold, reconciled;
        // A full authority check is repeated at most once per FullAuthorityMs on a monotonic
        // clock, unless a journal commit or engine stage makes it due earlier.
        internal const long FullAuthorityMs = 1000;
        /// <summary>
        /// When set, replaces the stopwatch as the millisecond source for the freshness window.
        /// </summary>
        internal Func<long> AuthorityClock;
        readonly Stopwatch authorityClock = Stopwatch.StartNew();

        IPairingProgress progress;
        /// <summary>
        /// MinValue means no full check has run yet, so the first Guarded call always runs one.
        /// </summary>
        long lastFull = long.MinValue;
        bool due = true;
        // Number of guard calls and of the full checks among them.
        internal int FullChecks;
        internal int GuardChecks;
        /// <summary>
        /// Set through OnProvisioned. Commit calls it with the binding, its parsed body and the
        /// consent revision once the handoff confirms the commit.
        /// </summary>
        Action<string, Selnevan.Bridge.ControlClient.E3Response200, int> Provisioned;
        // A missing pairing presentation is read back a bounded number of times.
        internal const int MaxPresentationReads = 3;
        int presentationReads;
        /// <summary>
        /// Deferral left by the latest failed presentation recovery. Read appends it to the
        /// RESUMED_NO_NEW_QR status.
        /// </summary>
        string presentationRefusal;
        internal int PresentationReads { get { return presentationReads; } }

        // Tenant captions are optional: at most two reads, the second only after a new status
        // observation. A failed read leaves the captions empty.
        internal const int MaxDisplayReads = 2;
        string businessName, branchName, terminalLabel;
        int displayReads;
        bool displayAfterStatus;

        internal CoordinatorInstallerPairingSession(EnrollmentCoordinator coordinator,
            IInitialBindingHandoff handoff, IApprovedPairingLink links) : this(coordinator, handoff, links, null) { }

        internal CoordinatorInstallerPairingSession(EnrollmentCoordinator coordinator,
            IInitialBindingHandoff handoff, IApprovedPairingLink links,
            Selnevan.Bridge.Updates.IOperationGuard peer)
        {
            if (coordinator == null || handoff == null || links == null) throw new ArgumentNullException();
            this.coordinator = coordinator;
            this.handoff = handoff;
            this.links = links;
            this.peer = peer;
            // The coordinator reports its stages through Mark, which feeds both the progress sink
            // and the due flag.
            coordinator.Marker = Mark;
        }

        internal IPairingProgress Progress { get { return progress; } set { progress = value; } }

        long Ms() { Func<long> clock = AuthorityClock; return clock != null ? clock() : authorityClock.ElapsedMilliseconds; }
        void Mark(string stage)
        {
            // Stages named journal-commit-* or engine-* force the next Guarded call to run a full
            // check. Progress errors are swallowed so that reporting cannot break a step.
            if (stage != null && (stage.StartsWith("journal-commit-", StringComparison.Ordinal) ||
                stage.StartsWith("engine-", StringComparison.Ordinal))) due = true;
            IPairingProgress progress = this.progress;
            if (progress != null) try { progress.Stage(stage); } catch { }
        }
        void Timed(bool full, long started)
        { IPairingProgress progress = this.progress; if (progress != null) try { progress.Authority(full, Ms() - started); } catch { } }
        /// <summary>
        /// Passed to coordinator operations as their guard. Closure, hold and peer presence are
        /// checked on every call. The handoff check runs only when a full check is due or the last
        /// one is at least FullAuthorityMs old.
        /// </summary>
        internal void Guarded()
        {
            long started = Ms();
            GuardChecks++;
            if (closed || hold) throw new IOException("PAIRING_HELPER_AUTHORITY_LOST");
            if (!PeerPresent()) throw new PairingPeerLost();
            // Example with lastFull 5000: started 5600 counts as fresh, and 6000 or later runs a
            // full check. 4900 also runs one, because it lies before lastFull.
            bool fresh = !due && lastFull != long.MinValue && started - lastFull < FullAuthorityMs && started >= lastFull;
            if (fresh) { Timed(false, started); return; }
            Current(); lastFull = Ms(); due = false; FullChecks++; Timed(true, started);
        }

        // The link may carry no fragment, no QR reference and no query but the matching code.
        internal static bool LinkCarriesOnlyCode(Uri approved, string link, string matching, string qrRef)
        {
            // A QR reference appearing anywhere in the link text rejects it, even inside an
            // otherwise allowed query.
            if (!string.IsNullOrEmpty(qrRef) && link.IndexOf(qrRef, StringComparison.Ordinal) >= 0) return false;
            if (approved.Fragment != string.Empty || link.IndexOf('#') >= 0) return false;
            string query = approved.Query;
            if (query == string.Empty) return true;
            // Only the exact query ?kod= followed by a valid six-digit code passes; any extra
            // parameter fails.
            return ExistingOwnerPairingLink.IsMatchingCode(matching) && query == "?" + ExistingOwnerPairingLink.CodeParameter + "=" + matching;
        }

        /// <summary>
        /// Unconditional full check that restarts the freshness window. Used at the edges of each
        /// public operation.
        /// </summary>
        void Full() { Current(); lastFull = Ms(); due = false; }
        internal void OnProvisioned(Action<string, Selnevan.Bridge.ControlClient.E3Response200, int> capture) { Provisioned = capture; }
        bool PeerPresent()
        {
            if (peer == null) return true;
            // A peer check that throws counts as the peer being gone.
            try { return peer.Check(); } catch { return false; }
        }
        /// <summary>
        /// When the handoff is no longer current, peer presence is checked again. A vanished
        /// installer is then reported as PairingPeerLost rather than as lost authority.
        /// </summary>
        void Current()
        { if (closed || hold) throw new IOException("PAIRING_HELPER_AUTHORITY_LOST"); if (!PeerPresent()) throw new PairingPeerLost(); if (!handoff.Current()) { if (!PeerPresent()) throw new PairingPeerLost(); throw new IOException("PAIRING_HELPER_AUTHORITY_LOST"); } }
        /// <summary>
        /// Builds the view from the coordinator's current state without advancing it. Besides the
        /// authority check, it only parses the stored presentation or binding.
        /// </summary>
        public InstallerPairingView Read(long now)
        {
            // A cancelled session reports Cancelled whatever the phase.
            Current(); EnrollmentPhase phase = coordinator.Phase; if (cancelled) return InstallerPairingView.Status(InstallerPairingPhase.Cancelled, "CANCELLED");
            string deferral = coordinator.LastDeferral;
            if (phase == EnrollmentPhase.Prepared) return InstallerPairingView.Status(InstallerPairingPhase.Ready, deferral == null ? "PREPARED_EXISTING_INTENT" : "PREPARED_EXISTING_INTENT:" + deferral);
            if (phase == EnrollmentPhase.Opening) return InstallerPairingView.Status(InstallerPairingPhase.Ready, deferral == null ? "RESUME_OPENING" : "RESUME_OPENING:" + deferral);
            if (phase == EnrollmentPhase.Pending || phase == EnrollmentPhase.Approved || phase == EnrollmentPhase.Retrieving)
            {
                // Past PairingExpires, Retrieving becomes Hold rather than Expired because the
                // retrieval outcome is unknown. Retrieving is otherwise shown as Approved.
                if (now >= coordinator.PairingExpires) return phase == EnrollmentPhase.Retrieving
                    ? InstallerPairingView.Status(InstallerPairingPhase.Hold, "RETRIEVAL_OUTCOME_UNKNOWN_AFTER_EXPIRY")
                    : InstallerPairingView.Status(InstallerPairingPhase.Expired, "EXPIRED");
                string resolved = null, matching = null; string presentation = coordinator.PairingPresentation;
                if (presentation != null)
                {
                    // Without a presentation no link and no matching code are shown.
                    E1Response201 body = (E1Response201)Selnevan.Bridge.ControlClient.TypedCodec.Parse("E1_response_201",
                        System.Text.Encoding.UTF8.GetBytes(presentation));
                    resolved = links.Resolve(body.MatchingCode);
                    Uri link;
                    // The resolved link must be at most 2048 characters, an absolute https URI
                    // without user info, on the normalized links.Origin, and carry only the
                    // matching code. Anything else makes Read throw.
                    if (resolved == null || resolved.Length > 2048 || !Uri.TryCreate(resolved, UriKind.Absolute, out link) ||
                        link.Scheme != "https" || link.UserInfo != string.Empty || link.GetLeftPart(UriPartial.Authority) != new Policy(links.Origin).Origin ||
                        !LinkCarriesOnlyCode(link, resolved, body.MatchingCode, body.QrRef)) throw new IOException("PAIRING_APPROVAL_LINK_SCOPE");
                    matching = body.MatchingCode;
                }
                return new InstallerPairingView(phase == EnrollmentPhase.Pending ? InstallerPairingPhase.Pending : InstallerPairingPhase.Approved, presentation != null ? "WAITING_OWNER" : (presentationRefusal == null ? "RESUMED_NO_NEW_QR" : "RESUMED_NO_NEW_QR:" + presentationRefusal), resolved, matching, null, null, null, coordinator.PairingExpires, coordinator.PairingNextPollAt(now), 0);
            }
            if (phase == EnrollmentPhase.BoundObserved)
            {
                string binding = coordinator.BindingJson;
                E3Response200 body = (E3Response200)Selnevan.Bridge.ControlClient.TypedCodec.Parse("E3_response_200", System.Text.Encoding.UTF8.GetBytes(binding));
                if (body.Tenant == null || coordinator.ConsentRevision < 1) throw new IOException("PAIRING_SCOPE_MISSING");
                // Completed is shown only when the latest Advance ended bound and the handoff
                // reports this binding and consent committed. Authority is rechecked after that
                // call.
                bool committed = reconciled && handoff.IsCommitted(binding, coordinator.ConsentRevision); Current();
                return new InstallerPairingView(committed ? InstallerPairingPhase.Completed : InstallerPairingPhase.Bound, committed ? "HELPER_COMMITTED" : "SERVER_BINDING_OBSERVED", null, null, body.Tenant.BusinessId, body.Tenant.BranchId, body.Tenant.TerminalId, 0, 0, coordinator.ConsentRevision, businessName, branchName, terminalLabel);
            }
            // A Hold deferral is shown only if it is a valid diagnostic code; otherwise the phase
            // enum name is shown.
            return InstallerPairingView.Status(phase == EnrollmentPhase.Expired ? InstallerPairingPhase.Expired : InstallerPairingPhase.Hold,
                phase == EnrollmentPhase.Hold && deferral != null && DiagnosticCode.Is(deferral) ? deferral : phase.ToString());
        }

        void Presentation(long now, System.Threading.CancellationToken cancel)
        {
            // Recovery runs only while Pending with no presentation and not cancelled, at most
            // MaxPresentationReads times. The counter rises before each attempt, so failed
            // attempts use up the budget.
            if (coordinator.Phase != EnrollmentPhase.Pending || coordinator.PairingPresentation != null || presentationReads >= MaxPresentationReads || cancelled) return;
            presentationReads++; Mark("advance-presentation");
            bool recovered = coordinator.RecoverPresentation(now, cancel, Guarded);
            presentationRefusal = recovered ? null : coordinator.LastDeferral; Full();
        }

        public void Advance(long now, System.Threading.CancellationToken cancel)
        {
            Mark("advance-authority"); Full(); Presentation(now, cancel);
            // reconciled is recomputed on every Advance, so it reflects only the latest step.
            // Captions are read only once the phase is BoundObserved.
            long before = coordinator.StatusObservations; Mark("advance-step"); coordinator.Step(now, cancel, Guarded); Mark("advance-authority-final"); Full(); reconciled = coordinator.Phase == EnrollmentPhase.BoundObserved;
            if (reconciled) Display(cancel, coordinator.StatusObservations != before);
        }

        internal int DisplayReads { get { return displayReads; } }

        void Display(System.Threading.CancellationToken cancel, bool afterStatus)
        {
            // Once any caption is set, no further reads happen.
            if (businessName != null || branchName != null || terminalLabel != null) return;
            // The first read is always allowed. A second read needs afterStatus and no earlier
            // read that had it. For example: read one without a new status, read two after one. If
            // read one already followed a status change, there is no second read.
            if (displayReads >= MaxDisplayReads || (displayReads == 1 && (!afterStatus || displayAfterStatus))) return;
            displayReads++; if (afterStatus) displayAfterStatus = true;
            try
            {
                D3Response200 body = coordinator.ReadDisplay(cancel, Guarded);
                if (body == null) return;
                string business = PairingDisplayText.Clean(body.BusinessName, 120);
                string branch = PairingDisplayText.Clean(body.BranchName, 120);
                string terminal = PairingDisplayText.Clean(body.TerminalLabel, 60);
                businessName = business; branchName = branch; terminalLabel = terminal;
            }
            catch (Exception)
            {
                // A failed read leaves all three captions null, so a later allowed read can still
                // retry.
                businessName = null; branchName = null; terminalLabel = null;
            }
        }
        internal string ResetRefusal(long now, System.Threading.CancellationToken cancel)
        {
            // Returns BOUND once a binding exists, and null when there is no pairing challenge.
            Full(); if (coordinator.BindingJson != null) return "BOUND"; if (coordinator.PairingChallenge == null) return null;
            bool challengeClosed = coordinator.ChallengeClosed(now, cancel, Guarded); Full();
            // An unconfirmed close reports the coordinator's deferral if it is a valid diagnostic
            // code, else CHALLENGE_UNCONFIRMED.
            if (!challengeClosed) { string diagnostic = coordinator.LastDeferral; return diagnostic != null && DiagnosticCode.Is(diagnostic) ? diagnostic : "CHALLENGE_UNCONFIRMED"; }
            // The binding is read again because it may have arrived while the challenge was being
            // closed.
            return coordinator.BindingJson != null ? "BOUND" : null;
        }
        public void Cancel(long now, System.Threading.CancellationToken cancel)
        {
            Full();
            coordinator.CancelPairing(now, cancel, Guarded);
            cancelled = coordinator.PairingCancelled;
            // If the coordinator neither cancelled nor left a deferral, hold is set and every
            // later authority check throws.
            hold = !cancelled && coordinator.LastDeferral == null;
        }
        public void Commit(InstallerPairingView scope, long now, System.Threading.CancellationToken cancel)
        {
            // The confirmed view must come from a Bound read whose consent matches the
            // coordinator's current revision.
            Current(); string binding = coordinator.BindingJson; int consent = coordinator.ConsentRevision; if (coordinator.Phase != EnrollmentPhase.BoundObserved || binding == null || scope == null || scope.Phase != InstallerPairingPhase.Bound || scope.Consent != consent) throw new IOException("PAIRING_CONFIRMATION_REQUIRED");
            // Every confirmation rechecks the server's current pairing status; a new status
            // observation may also read the tenant captions.
            due = true; long statusBefore = coordinator.StatusObservations; coordinator.Step(now, cancel, Guarded); Full();
            // The fresh step must leave the binding text and the consent revision unchanged.
            if (coordinator.Phase != EnrollmentPhase.BoundObserved || coordinator.BindingJson != binding || coordinator.ConsentRevision != consent) throw new IOException("PAIRING_SCOPE_CHANGED");
            E3Response200 body = (E3Response200)Selnevan.Bridge.ControlClient.TypedCodec.Parse("E3_response_200", System.Text.Encoding.UTF8.GetBytes(binding)); if (body.Tenant.BusinessId != scope.Business || body.Tenant.BranchId != scope.Branch || body.Tenant.TerminalId != scope.Terminal) throw new IOException("PAIRING_TENANT_CHANGED");
            handoff.CommitConfirmedBinding(binding, consent, cancel);
            // After the handoff commit, authority is checked again. IsCommitted must then confirm
            // the exact binding and consent before the Provisioned callback runs.
            Current();
            bool committed = handoff.IsCommitted(binding, consent);
            if (!committed) throw new IOException("PAIRING_COMMIT_UNKNOWN");
            Action<string, Selnevan.Bridge.ControlClient.E3Response200, int> provisioned = Provisioned; if (provisioned != null) provisioned(binding, body, consent);
            if (coordinator.StatusObservations != statusBefore) Display(cancel, true);
        }
        /// <summary>
        /// Repeat calls do nothing. After closing, every authority check throws, and the
        /// coordinator is closed for restart once.
        /// </summary>
        public void Dispose() { if (closed) return; closed = true; coordinator.CloseForRestart(); }
    }
}
