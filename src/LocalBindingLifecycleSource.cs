using System;
using System.IO;
using System.Security.Cryptography;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Hands out at most one evidence lease at a time and refreshes the binding by compare-and-swap
    /// on the journal anchor. Any failure sets held, after which every entry point refuses work
    /// until a new instance is built.
    /// </summary>
    internal sealed class LocalBindingLifecycleSource : IBindingLifecycleSource, IDisposable
    {
        private readonly Selnevan.Bridge.Activation.LocalAnchorJournal journal;
        private readonly ILocalLeaseIssuer issuer;
        private readonly Func<long> clock;
        private readonly IOperationGuard live;
        /// <summary>
        /// When false, Dispose leaves the journal open for whoever else owns it.
        /// </summary>
        private readonly bool ownsJournal;
        private readonly object gate = new object();
        private EvidenceAnchor last;
        private Tracked active;
        private bool enrolled;
        private bool held;
        private bool closed;
        private bool busy;
        private long issued;
        private long expires;

        internal LocalBindingLifecycleSource(Selnevan.Bridge.Activation.LocalAnchorJournal journal, ILocalLeaseIssuer issuer, Func<long> clock, IOperationGuard live) : this(journal, issuer, clock, live, true)
        {
        }

        internal LocalBindingLifecycleSource(Selnevan.Bridge.Activation.LocalAnchorJournal journal, ILocalLeaseIssuer issuer, Func<long> clock, IOperationGuard live, bool ownsJournal)
        {
            // Stored before the null check, so a throwing constructor still records ownership.
            this.ownsJournal = ownsJournal;
            if (journal == null || issuer == null || clock == null || live == null)
            {
                throw new ArgumentNullException();
            }
            this.journal = journal;
            this.issuer = issuer;
            this.clock = clock;
            this.live = live;
        }

        internal bool Held
        {
            get { lock (gate) { return held; } }
        }

        /// <summary>
        /// Called with gate held. The new lease is accepted only if its claimed anchor and its
        /// receipt both match the journal head read after the claim.
        /// </summary>
        private EvidenceLease Issue(IOperationGuard guard)
        {
            EvidenceLease candidate = null;
            try
            {
                UpdateStorage.Admit(guard);
                candidate = issuer.Issue(journal, guard);
                if (candidate == null)
                {
                    throw new IOException("LOCAL_ISSUER_EMPTY");
                }
                candidate.Claim();
                EvidenceAnchor claim = candidate.ReadAnchor();
                LocalReceipt receipt = candidate.ReadReceipt();
                EvidenceAnchor head = journal.Read();
                // The guard is checked again after the journal read, so a cancellation or hold
                // that arrived during issuance is noticed before any state changes.
                UpdateStorage.Admit(guard);
                if (claim == null || head == null || receipt == null || !claim.Same(head) || !receipt.Anchor.Same(head))
                {
                    throw new IOException("LOCAL_ISSUER_HEAD");
                }
                // After the first issue, receipt times must strictly increase. A receipt equal to
                // or older than the last one is refused.
                if (last != null && receipt.Issued <= issued)
                {
                    throw new IOException("LOCAL_REFRESH_TIME");
                }
                last = head.Copy();
                issued = receipt.Issued;
                expires = receipt.Expires;
                active = new Tracked(this, candidate);
                // Clearing candidate transfers ownership to the Tracked wrapper so the finally
                // block does not close it.
                candidate = null;
                return active;
            }
            finally
            {
                // A candidate left here was never handed out. If closing it also fails, the source
                // cannot vouch for its state and locks itself.
                if (candidate != null && !CloseOnly.Try(candidate))
                {
                    held = true;
                }
            }
        }

        /// <summary>
        /// Enrollment can happen only once per instance, even when it fails. Any failure leaves the
        /// source held, and the method returns null.
        /// </summary>
        public EvidenceLease Enroll()
        {
            lock (gate)
            {
                if (closed || held || enrolled || busy)
                {
                    return null;
                }
                // busy blocks re-entry through Replace while Issue runs under the same lock.
                enrolled = busy = true;
                try
                {
                    return Issue(new Permit(this, null));
                }
                catch
                {
                    held = true;
                    return null;
                }
                finally
                {
                    busy = false;
                }
            }
        }

        /// <summary>
        /// Replacement requires that the previous lease was already disposed (active is null) and
        /// that the caller shows the exact anchor it last saw. Any failure afterward reports
        /// Unknown and holds the source, because the journal may or may not have moved.
        /// </summary>
        public BindingReplacement Replace(EvidenceAnchor previous, IControlPermit cancellation)
        {
            lock (gate)
            {
                if (closed || held || busy || !enrolled || active != null || last == null)
                {
                    return new BindingReplacement(ReplacementStatus.Unknown, null);
                }
                busy = true;
                try
                {
                    Permit admission = new Permit(this, cancellation);
                    // The Permit is built before this check so the same guard object serves every
                    // later admission.
                    if (cancellation == null)
                    {
                        throw new IOException("REFRESH_CANCEL_REQUIRED");
                    }
                    UpdateStorage.Admit(admission);
                    if (previous == null || !last.Same(previous))
                    {
                        throw new IOException("REFRESH_PREVIOUS");
                    }
                    EvidenceAnchor next = last.Copy();
                    // The revision is checked for long.MaxValue before incrementing, so it never
                    // wraps to a negative number.
                    if (next.Revision == long.MaxValue)
                    {
                        throw new IOException("REFRESH_REVISION");
                    }
                    next.Revision++;
                    byte[] nonce = new byte[32];
                    using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                    {
                        generator.GetBytes(nonce);
                    }
                    // The 32 random bytes become a 64-character lowercase hex nonce.
                    next.Nonce = BitConverter.ToString(nonce).Replace("-", string.Empty).ToLowerInvariant();
                    long now = clock();
                    // The clock must not be earlier than the anchor's floor, must be later than
                    // the last receipt, and must fall before the current lease expires. For
                    // example, with issued=100 and expires=200, only now values from 101 to 199
                    // pass.
                    if (now < next.TimeFloor || now <= issued || now >= expires)
                    {
                        throw new IOException("REFRESH_CLOCK");
                    }
                    next.TimeFloor = now;
                    // A false result means the swap outcome is not known, so the source treats it
                    // as a failure and holds.
                    if (!journal.Replace(last, next, admission))
                    {
                        throw new IOException("REFRESH_CAS_UNKNOWN");
                    }
                    UpdateStorage.Admit(admission);
                    return new BindingReplacement(ReplacementStatus.Replaced, Issue(admission));
                }
                catch
                {
                    held = true;
                    return new BindingReplacement(ReplacementStatus.Unknown, null);
                }
                finally
                {
                    busy = false;
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (closed)
                {
                    return;
                }
                closed = true;
                // The lease is closed before the journal, because the lease reads through it.
                bool leaseClosed = CloseOnly.Try(active);
                active = null;
                if (ownsJournal)
                {
                    journal.Dispose();
                }
                // The source is marked held before throwing so late callers see a retired source.
                if (!leaseClosed || journal.CloseFailed)
                {
                    held = true;
                    throw new IOException("LOCAL_SOURCE_CLOSE");
                }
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
            public bool Check()
            {
                try
                {
                    // The held and closed flags are read both before and after the external
                    // checks, so a state change during live.Check or cancellation.Valid still
                    // fails the check. Any exception counts as failure.
                    return !owner.held && !owner.closed && owner.live.Check() && (cancellation == null || cancellation.Valid()) && !owner.held && !owner.closed;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Wraps the issued lease so every read fails once the source closes or holds, or once this
        /// wrapper is disposed.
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
                if (inner == null || owner.closed || owner.held)
                {
                    throw new IOException("LOCAL_LEASE_RETIRED");
                }
                return inner;
            }
            internal override EvidenceAnchor ReadAnchor() { return Get().ReadAnchor(); }
            internal override LocalReceipt ReadReceipt() { return Get().ReadReceipt(); }
            internal override long Now { get { return Get().Now; } }
            internal override IReadOnlyAppEvidence Current { get { return Get().Current; } }
            internal override IReadOnlyAppEvidence Good { get { return Get().Good; } }
            public override void Dispose()
            {
                lock (owner.gate)
                {
                    EvidenceLease item = inner;
                    inner = null;
                    // Only clears active when it still points here, so disposing a stale wrapper
                    // cannot release a newer lease.
                    if (object.ReferenceEquals(owner.active, this))
                    {
                        owner.active = null;
                    }
                    if (item != null && !CloseOnly.Try(item))
                    {
                        owner.held = true;
                        throw new IOException("LOCAL_LEASE_CLOSE");
                    }
                }
            }
        }
    }
}
