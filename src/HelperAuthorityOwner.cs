using System;
using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Owns the helper's local update authority once genesis has run: the installation lease, the
    /// persisted startup context and the published anchor (journal plus protected head). The
    /// authority broker borrows one session at a time; a session issues leases from the owner's
    /// journal and never closes it. Any failure holds the owner for good.
    /// </summary>
    internal sealed class HelperAuthorityOwner : IDisposable
    {
        private readonly InstallationBootstrapLease bootstrap;
        private readonly PersistedStartupContext startup;
        private readonly PublishedAnchor anchor;
        private readonly ILocalLeaseIssuer issuer;
        private readonly Func<long> clock;
        private readonly IOperationGuard live;
        private readonly object gate = new object();
        private Session active;
        private bool held, closed;

        private HelperAuthorityOwner(InstallationBootstrapLease bootstrap, PersistedStartupContext startup, PublishedAnchor anchor,
            ILocalLeaseIssuer issuer, Func<long> clock, IOperationGuard live)
        {
            this.bootstrap = bootstrap; this.startup = startup; this.anchor = anchor;
            this.issuer = issuer; this.clock = clock; this.live = live;
        }

        /// <summary>
        /// Genesis on the installed Windows stores %ProgramFiles(x86)%\SelnevanBridge{StartupContext,
        /// LocalAnchor,PublishedHead}; off Windows the bootstrap lease and the stores refuse.
        /// </summary>
        internal static HelperAuthorityOwner ProvisionFreshWindows(StartupContext context, EvidenceAnchor genesis,
            ILocalLeaseIssuer issuer, Func<long> clock, IOperationGuard admission)
        {
            if (context == null || genesis == null || issuer == null || clock == null || admission == null) throw new IOException("AUTHORITY_GENESIS_INPUT");
            UpdateStorage.Admit(admission);
            InstallationBootstrapLease bootstrap = InstallationBootstrapLease.Windows();
            IJournalOs startupOs = null, anchorOs = null, publicationOs = null;
            try
            {
                startupOs = WindowsJournalOs.StartupContext(); anchorOs = WindowsJournalOs.LocalAnchor(); publicationOs = WindowsJournalOs.HeadPublication();
            }
            catch
            {
                CloseOnly.Try(startupOs); CloseOnly.Try(anchorOs); CloseOnly.Try(bootstrap);
                throw;
            }
            return ProvisionFresh(bootstrap, startupOs, anchorOs, publicationOs, context, genesis, issuer, clock, admission);
        }

        /// <summary>
        /// Takes ownership of the lease and the three stores: the startup context is written first,
        /// then the anchor journal is seeded with genesis and published. On failure everything
        /// handed in is closed.
        /// </summary>
        internal static HelperAuthorityOwner ProvisionFresh(InstallationBootstrapLease bootstrap, IJournalOs startupOs, IJournalOs anchorOs,
            IJournalOs publicationOs, StartupContext context, EvidenceAnchor genesis, ILocalLeaseIssuer issuer, Func<long> clock, IOperationGuard admission)
        {
            PersistedStartupContext startup = null; PublishedAnchor anchor = null;
            try
            {
                if (bootstrap == null || startupOs == null || anchorOs == null || publicationOs == null || context == null || genesis == null
                    || issuer == null || clock == null || admission == null) throw new IOException("AUTHORITY_GENESIS_INPUT");
                UpdateStorage.Admit(admission);
                IJournalOs ownedStartup = startupOs; startupOs = null;
                startup = PersistedStartupContext.Fresh(ownedStartup, bootstrap, context, admission);
                IJournalOs ownedAnchor = anchorOs, ownedPublication = publicationOs; anchorOs = null; publicationOs = null;
                anchor = PublishedAnchor.Fresh(ownedAnchor, ownedPublication, bootstrap, genesis, admission);
                UpdateStorage.Admit(admission);
                HelperAuthorityOwner result = new HelperAuthorityOwner(bootstrap, startup, anchor, issuer, clock, admission);
                bootstrap = null; startup = null; anchor = null;
                return result;
            }
            finally
            {
                bool a = CloseOnly.Try(anchor), s = CloseOnly.Try(startup);
                bool os = CloseOnly.Try(startupOs) & CloseOnly.Try(anchorOs) & CloseOnly.Try(publicationOs);
                bool b = CloseOnly.Try(bootstrap);
                if (!a || !s || !os || !b) throw new IOException("AUTHORITY_GENESIS_CLOSE");
            }
        }

        /// <summary>
        /// The owner is current while it is open, its guard passes, the installation is unchanged and
        /// the startup context and anchor head still read.
        /// </summary>
        internal bool Current()
        {
            lock (gate)
            {
                if (closed || held) return false;
                try
                {
                    if (live.Check() && bootstrap.Current() && startup.Read() != null && anchor.Journal.Read() != null && live.Check()) return true;
                }
                catch { }
                held = true;
                return false;
            }
        }

        /// <summary>
        /// Lends one session at a time; the caller disposes it before asking for the next.
        /// </summary>
        internal IBindingLifecycleSource OpenSession()
        {
            if (!Current()) throw new IOException("AUTHORITY_OWNER_HOLD");
            lock (gate)
            {
                if (active != null) throw new IOException("AUTHORITY_SESSION_BUSY");
                active = new Session(this, new LocalBindingLifecycleSource(anchor.Journal, issuer, clock, live, false));
                return active;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (closed) return;
                closed = held = true;
                bool session = CloseOnly.Try(active); active = null;
                bool a = CloseOnly.Try(anchor), s = CloseOnly.Try(startup), b = CloseOnly.Try(bootstrap);
                if (!session || !a || !s || !b) throw new IOException("AUTHORITY_OWNER_CLOSE");
            }
        }

        /// <summary>
        /// A broker session: the lifecycle source over the owner's journal, plus the startup context
        /// bytes the worker restores from.
        /// </summary>
        private sealed class Session : IBindingLifecycleSource, IStartupContextSource, IDisposable
        {
            private readonly HelperAuthorityOwner owner;
            private readonly LocalBindingLifecycleSource inner;
            private bool closed;

            internal Session(HelperAuthorityOwner owner, LocalBindingLifecycleSource inner) { this.owner = owner; this.inner = inner; }

            private void Check() { if (closed || !owner.Current()) throw new IOException("AUTHORITY_SESSION_HOLD"); }

            public EvidenceLease Enroll() { Check(); return inner.Enroll(); }

            public BindingReplacement Replace(EvidenceAnchor previous, IControlPermit cancellation) { Check(); return inner.Replace(previous, cancellation); }

            public byte[] ReadStartupBytes() { Check(); return owner.startup.Read().Encode(); }

            public void Dispose()
            {
                lock (owner.gate)
                {
                    if (closed) return;
                    closed = true;
                    if (ReferenceEquals(owner.active, this)) owner.active = null;
                    if (!CloseOnly.Try(inner)) { owner.held = true; throw new IOException("AUTHORITY_SESSION_CLOSE"); }
                }
            }
        }
    }
}
