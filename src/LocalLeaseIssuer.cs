/*
 * Issues evidence leases for one binding and tracks their lifecycle. LocalLeaseIssuer opens the
 * current and known-good app evidence, has LocalReceiptPublisher sign a receipt against the
 * journal, and hands both evidence handles to the returned lease. LocalBindingLifecycleSource
 * drives it: Enroll issues the first lease once, and Replace advances the journal anchor by
 * compare-and-swap before issuing a successor, which needs the earlier lease disposed first. Its
 * state sits behind one gate, and any failure sets a held flag that is never cleared, refusing
 * further work and retiring the outstanding lease.
 */
using System;
using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal sealed class LocalLeaseIssuer : ILocalLeaseIssuer
    {
        private readonly IAppEvidenceSource files;
        private readonly Image current;
        private readonly Image good;
        private readonly string os;
        private readonly string arch;
        private readonly string channel;
        private readonly Func<long> clock;
        private readonly ILocalReceiptSigner signer;
        private readonly ProvisioningTrust trust;
        private readonly ReleaseAuthority release;

        internal LocalLeaseIssuer(IAppEvidenceSource files, Image current, Image good, string os, string arch, string channel,
            Func<long> clock, ILocalReceiptSigner signer, ProvisioningTrust trust, ReleaseAuthority release)
        {
            // Any missing dependency, or a trust whose Id is empty, fails construction with one
            // ArgumentException.
            if (files == null || current == null || good == null || clock == null || signer == null ||
                trust == null || trust.Id == string.Empty || release == null)
            {
                throw new ArgumentException("LOCAL_ISSUER_CONFIG");
            }
            this.files = files;
            this.current = current;
            this.good = good;
            this.os = os;
            this.arch = arch;
            this.channel = channel;
            this.clock = clock;
            this.signer = signer;
            this.trust = trust;
            this.release = release;
        }

        /// <summary>
        /// UpdateStorage.Admit runs before each open and before publishing, so the guard is
        /// consulted again between every step that touches storage.
        /// </summary>
        public EvidenceLease Issue(LocalAnchorJournal journal, IOperationGuard guard)
        {
            IReadOnlyAppEvidence currentEvidence = null;
            IReadOnlyAppEvidence goodEvidence = null;
            try
            {
                UpdateStorage.Admit(guard);
                currentEvidence = files.Open(current);
                UpdateStorage.Admit(guard);
                goodEvidence = files.Open(good);
                UpdateStorage.Admit(guard);
                byte[] receipt = LocalReceiptPublisher.Issue(journal, currentEvidence, goodEvidence, current, good, os, arch,
                    channel, clock, signer, trust, release, guard);
                // Ownership of both handles moves to the lease here: nulling the locals keeps the
                // finally block from closing handles the returned lease now uses.
                IReadOnlyAppEvidence ownedAccess = currentEvidence;
                IReadOnlyAppEvidence ownedGood = goodEvidence;
                goodEvidence = null;
                currentEvidence = null;
                return new LocalEvidenceLease(journal, receipt, trust, release, ownedAccess, ownedGood, clock, guard);
            }
            finally
            {
                // Only handles not yet handed over are non-null here. If current and good are the
                // same object it is closed once. A failed close throws, replacing any exception
                // already leaving the try block.
                bool closedCurrent = CloseOnly.Try(currentEvidence);
                bool closedGood = ReferenceEquals(currentEvidence, goodEvidence) || CloseOnly.Try(goodEvidence);
                if (!closedCurrent || !closedGood) throw new IOException("LOCAL_ISSUER_CLOSE_HOLD");
            }
        }
    }

    internal sealed class LocalBindingLifecycleSource : IBindingLifecycleSource, IDisposable
    {
        private readonly LocalAnchorJournal journal;
        private readonly ILocalLeaseIssuer issuer;
        private readonly Func<long> clock;
        private readonly IOperationGuard live;
        private readonly bool ownsJournal;
        private readonly object gate = new object();
        /// <summary>
        /// last is a copy of the journal head matched by the latest lease; issued and expires are
        /// that lease's receipt times, the window Replace must fall in.
        /// </summary>
        private EvidenceAnchor last;
        private Tracked active;
        /// <summary>
        /// enrolled latches on the first Enroll even if it fails; busy rejects a nested call on the
        /// same thread, which the reentrant lock would otherwise let through.
        /// </summary>
        private bool enrolled, held, closed, busy;
        private long issued, expires;

        internal LocalBindingLifecycleSource(LocalAnchorJournal journal, ILocalLeaseIssuer issuer, Func<long> clock, IOperationGuard live)
            : this(journal, issuer, clock, live, true) { }

        internal LocalBindingLifecycleSource(LocalAnchorJournal journal, ILocalLeaseIssuer issuer, Func<long> clock,
            IOperationGuard live, bool ownsJournal)
        {
            this.ownsJournal = ownsJournal;
            if (journal == null || issuer == null || clock == null || live == null) throw new ArgumentNullException();
            this.journal = journal;
            this.issuer = issuer;
            this.clock = clock;
            this.live = live;
        }

        internal bool Held { get { lock (gate) { return held; } } }

        /// <summary>
        /// Callers hold gate. The lease is claimed, and both its own anchor and its receipt's
        /// anchor must equal the journal head read afterwards. Once a lease exists, a new receipt's
        /// Issued must be strictly later: with issued = 100, a receipt stamped 100 is refused.
        /// </summary>
        private EvidenceLease Issue(IOperationGuard guard)
        {
            EvidenceLease lease = null;
            try
            {
                UpdateStorage.Admit(guard);
                lease = issuer.Issue(journal, guard);
                if (lease == null) throw new IOException("LOCAL_ISSUER_EMPTY");
                lease.Claim();
                EvidenceAnchor receiptAnchor = lease.ReadAnchor();
                LocalReceipt receipt = lease.ReadReceipt();
                EvidenceAnchor head = journal.Read();
                UpdateStorage.Admit(guard);
                if (receiptAnchor == null || head == null || receipt == null || !receiptAnchor.Same(head) || !receipt.Anchor.Same(head)) throw new IOException("LOCAL_ISSUER_HEAD");
                if (last != null && receipt.Issued <= issued) throw new IOException("LOCAL_REFRESH_TIME");
                last = head.Copy();
                issued = receipt.Issued;
                expires = receipt.Expires;
                active = new Tracked(this, lease);
                // Clearing lease hands it to Tracked, so the finally block closes only a lease
                // that failed its checks; if that close fails the source is held.
                lease = null;
                return active;
            }
            finally
            {
                if (lease != null && !CloseOnly.Try(lease)) held = true;
            }
        }

        /// <summary>
        /// The flags refuse any second call, and any exception from the issuer or guard latches
        /// held and returns null. The permit has no cancellation, so only liveness and the source's
        /// own flags bound it.
        /// </summary>
        public EvidenceLease Enroll()
        {
            lock (gate)
            {
                if (closed || held || enrolled || busy) return null;
                enrolled = busy = true;
                try { return Issue(new Permit(this, null)); }
                catch { held = true; return null; }
                finally { busy = false; }
            }
        }

        /// <summary>
        /// Needs an enrolled source whose last lease was disposed, leaving active null. Any failure
        /// latches held and reports Unknown with no lease.
        /// </summary>
        public BindingReplacement Replace(EvidenceAnchor previous, IControlPermit cancellation)
        {
            lock (gate)
            {
                if (closed || held || busy || !enrolled || active != null || last == null) return new BindingReplacement(ReplacementStatus.Unknown, null);
                busy = true;
                try
                {
                    Permit permit = new Permit(this, cancellation);
                    if (cancellation == null) throw new IOException("REFRESH_CANCEL_REQUIRED");
                    UpdateStorage.Admit(permit);
                    if (previous == null || !last.Same(previous)) throw new IOException("REFRESH_PREVIOUS");
                    // The candidate is the last head with revision plus one, a new 32-byte random
                    // nonce as 64 lowercase hex characters, and TimeFloor set to now.
                    EvidenceAnchor candidate = last.Copy();
                    if (candidate.Revision == long.MaxValue) throw new IOException("REFRESH_REVISION");
                    candidate.Revision++;
                    byte[] value = new byte[32];
                    using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(value);
                    candidate.Nonce = BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant();
                    long now = clock();
                    // now must not drop below the stored floor and must fall strictly after the
                    // last Issued and before Expires: with issued = 100 and expires = 200, now =
                    // 150 passes while 100 or 200 fail.
                    if (now < candidate.TimeFloor || now <= issued || now >= expires) throw new IOException("REFRESH_CLOCK");
                    candidate.TimeFloor = now;
                    // A false compare-and-swap is treated as failure. The new lease is issued
                    // under the same permit, and its head check ties it to the candidate just
                    // written.
                    if (!journal.Replace(last, candidate, permit)) throw new IOException("REFRESH_CAS_UNKNOWN");
                    UpdateStorage.Admit(permit);
                    return new BindingReplacement(ReplacementStatus.Replaced, Issue(permit));
                }
                catch { held = true; return new BindingReplacement(ReplacementStatus.Unknown, null); }
                finally { busy = false; }
            }
        }

        /// <summary>
        /// A second call returns at once. Closes any outstanding lease and, when owned, the
        /// journal; a failed close latches held and throws.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (closed) return;
                closed = true;
                bool closedLease = CloseOnly.Try(active);
                active = null;
                if (ownsJournal) journal.Dispose();
                if (!closedLease || journal.CloseFailed) { held = true; throw new IOException("LOCAL_SOURCE_CLOSE"); }
            }
        }

        private sealed class Permit : IOperationGuard
        {
            private readonly LocalBindingLifecycleSource owner;
            private readonly IControlPermit cancellation;

            internal Permit(LocalBindingLifecycleSource owner, IControlPermit cancellation)
            {
                this.owner = owner;
                this.cancellation = cancellation;
            }

            /// <summary>
            /// held and closed are read both before and after the external live and cancellation
            /// checks, so a flag set during those calls still fails; any exception counts as false.
            /// </summary>
            public bool Check()
            {
                try { return !owner.held && !owner.closed && owner.live.Check() &&
                    (cancellation == null || cancellation.Valid()) && !owner.held && !owner.closed; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Every read goes through Get, so the wrapper stops working once disposed or once the
        /// source closes or holds.
        /// </summary>
        private sealed class Tracked : EvidenceLease
        {
            private readonly LocalBindingLifecycleSource owner;
            private EvidenceLease inner;

            internal Tracked(LocalBindingLifecycleSource owner, EvidenceLease inner)
            {
                this.owner = owner;
                this.inner = inner;
            }

            private EvidenceLease Get()
            {
                if (inner == null || owner.closed || owner.held) throw new IOException("LOCAL_LEASE_RETIRED");
                return inner;
            }

            internal override EvidenceAnchor ReadAnchor() { return Get().ReadAnchor(); }
            internal override LocalReceipt ReadReceipt() { return Get().ReadReceipt(); }
            internal override long Now { get { return Get().Now; } }
            internal override IReadOnlyAppEvidence Current { get { return Get().Current; } }
            internal override IReadOnlyAppEvidence Good { get { return Get().Good; } }

            /// <summary>
            /// Under the owner's gate, detaches and closes the inner lease and frees the active
            /// slot so Replace can run; a second Dispose finds inner null and does nothing.
            /// </summary>
            public override void Dispose()
            {
                lock (owner.gate)
                {
                    EvidenceLease value = inner;
                    inner = null;
                    if (ReferenceEquals(owner.active, this)) owner.active = null;
                    if (value != null && !CloseOnly.Try(value)) { owner.held = true; throw new IOException("LOCAL_LEASE_CLOSE"); }
                }
            }
        }
    }
}
