/*
 * Acts as the host behind the installer pairing frame loop, which calls Now for timestamps, Probe
 * for a read-only status check, and Open to build the live session on Hello. Probe and Open both
 * verify the carrier against the authority and then open an installation lease over the product
 * payloads for this architecture. Open goes on to build the genesis, device key, engine, journal,
 * coordinator and binding handoff, tracking the current step in a site name so that a failure is
 * wrapped with that step. On success the hosted session takes the handoff, genesis and lease; on
 * failure they are closed here.
 */
using System;
using System.IO;
using System.Threading;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    // Production host over the local-initialize machinery. Acceptance, ordering,
    // idempotency and shutdown are the shared InstallerPairingServerSession's; this host
    // only builds the bound engine, the Windows stores, and the approved link.
    internal sealed class LocalInitializePairingHost : IInstallerPairingHost,
        IInstallerPairingProbeHost
    {
        /// <summary>
        /// Reason prefix for a lease that fails to open; the server session answers a
        /// LocalInitializeRefused with a held NotConfigured reply carrying this reason.
        /// </summary>
        internal const string InstallationNotVerified = "LOCAL_INITIALIZE_INSTALLATION_NOT_VERIFIED";

        private readonly ILocalInitializePlatform platform;
        private readonly LocalInitializeAuthority authority;
        private readonly Func<long> clock;
        private readonly IRootStore roots;
        private readonly string root;
        private readonly IHttpBoundary http;
        private readonly IFreshness fresh;

        // The forget implementation handed to each hosted session; the production host
        // supplies the Windows one.
        internal Func<ILocalPairingForgetOs> Forget;

        internal LocalInitializePairingHost(Selnevan.Bridge.ILocalInitializePlatform platform,
            LocalInitializeAuthority authority, Func<long> clock,
            IRootStore roots, string root,
            IHttpBoundary http, IFreshness fresh)
        {
            // Every constructor dependency is required, but Forget is not checked here and stays
            // null unless the creator sets it.
            if (platform == null || authority == null || clock == null || roots == null
                || root == null || http == null || fresh == null)
                throw new ArgumentNullException();
            this.platform = platform;
            this.authority = authority;
            this.clock = clock;
            this.roots = roots;
            this.root = root;
            this.http = http;
            this.fresh = fresh;
        }

        internal static LocalInitializePairingHost Production()
        {
            // The clock yields whole seconds since the Unix epoch: 621355968000000000 ticks is
            // 1970-01-01 UTC, and ten million 100 ns ticks make one second.
            return new LocalInitializePairingHost(
                new Selnevan.Bridge.WindowsLocalInitializePlatform(),
                LocalInitializeAuthority.Production(),
                () => (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L,
                new WindowsRootStore(), PermanentRoot.Resolve(),
                new HttpsBoundary(), new Freshness())
            { Forget = () => new WindowsLocalPairingForgetOs() };
        }

        public long Now() { return clock(); }

        // The recovery installer's read-only status probe. It verifies the carrier and the
        // installation and never opens the live journal or an engine.
        public void Probe(byte[] wire, IOperationGuard peer, CancellationToken cancel)
        {
            // The carrier is verified before the peer is admitted, so an unverified wire never
            // reaches the installation check.
            var carrier = LocalInitializeCarrier.Verify(wire, authority);
            cancel.ThrowIfCancellationRequested();
            UpdateStorage.Admit(peer);
            InstallationBootstrapLease lease;
            try
            {
                lease = InstallationBootstrapLease.Open(roots, root,
                    ProductTrust.Payloads(carrier.PackageSet, platform.Architecture));
            }
            catch (LocalInitializeRefused) { throw; }
            catch (Exception failure)
            {
                throw new LocalInitializeRefused(
                    InstallationNotVerified + ":" + DiagnosticCode.Token(failure), failure);
            }
            // The verified installation lease is released once the check is done.
            if (!CloseOnly.Try(lease))
                throw new System.IO.IOException("PAIRING_PROBE_CLOSE");
            UpdateStorage.Admit(peer);
        }

        // Opens one helper pairing connection: carrier and peer first, then the
        // installation, then the local durable state.
        public IInstallerPairingSession Open(byte[] wire, IOperationGuard peer, CancellationToken cancel)
        {
            // If Verify throws, site is still HELLO_CARRIER; if Admit throws, it is HELLO_ADMIT;
            // the catch wraps the failure with that name.
            var site = "HELLO_CARRIER";
            LocalInitializeCarrier carrier;
            try
            {
                carrier = LocalInitializeCarrier.Verify(wire, authority);
                cancel.ThrowIfCancellationRequested();

                site = "HELLO_ADMIT";
                UpdateStorage.Admit(peer);
            }
            catch (Exception failure)
            {
                throw Site(site, failure);
            }
            return Create(carrier, peer, cancel, site);
        }

        private IInstallerPairingSession Create(LocalInitializeCarrier carrier, IOperationGuard peer,
            CancellationToken cancel, string site)
        {
            InstallationBootstrapLease lease;
            try
            {
                lease = InstallationBootstrapLease.Open(roots, root,
                    ProductTrust.Payloads(carrier.PackageSet, platform.Architecture));
            }
            catch (LocalInitializeRefused) { throw; }
            catch (Exception failure)
            {
                // Unlike Probe, this refusal carries only the bare prefix, and it is thrown
                // outside the site-tracked block, so it reaches the server unwrapped.
                throw new LocalInitializeRefused(InstallationNotVerified, failure);
            }

            // These start null so that the cleanup below can tell which pieces were built before
            // the failure.
            LocalInitializeGenesis genesis = null;
            EnrollmentCoordinator coordinator = null;
            InitialBindingHandoff handoff = null;
            try
            {
                site = "HELLO_GENESIS";
                genesis = LocalInitializeGenesis.Open(platform, carrier, authority, lease,
                    clock(), peer);
                cancel.ThrowIfCancellationRequested();

                site = "HELLO_DEVICE_KEY";
                var deviceKey = new DeviceKey(new TracedKeyOs(platform.Keys()), genesis.Keys);
                site = "HELLO_ENGINE";
                var engine = new ControlLifecycle.Engine(new Policy(genesis.Policy.Origin), deviceKey, fresh,
                    new TracedHttpBoundary(http));

                site = "HELLO_STORE_OPEN";
                var store = platform.OpenEnrollmentStore();
                site = "HELLO_JOURNAL_LOAD";
                // The journal is loaded against the context built from the approved genesis.
                var journal = new DurableEnrollmentJournal(store, genesis.Context);
                site = "HELLO_COORDINATOR";
                try
                {
                    // A failed coordinator leaves the journal without an owner, and the outer
                    // cleanup does not know the journal, so it is closed here first.
                    coordinator = new EnrollmentCoordinator(engine, deviceKey, journal);
                }
                catch
                {
                    CloseOnly.Try(journal);
                    throw;
                }
                genesis.Keys.Coordinator = coordinator;

                site = "HELLO_PROBE_BINDING";
                var pendingBinding = platform.InitialBindingExists();
                site = "HELLO_HANDOFF";
                handoff = new InitialBindingHandoff(platform.InitialBindingJournal(), lease,
                    coordinator, genesis.Context, peer,
                    pendingBinding);

                site = "HELLO_SESSION";
                var inner = new CoordinatorInstallerPairingSession(coordinator, handoff,
                    ExistingOwnerPairingLink.Panel(), peer);
                inner.Progress = new PairingTrace.Progress();
                // Once provisioned, the update anchor is captured against the approved context
                // and the verified installation.
                var capturedContext = genesis.Context;
                var installed = lease.Facts.Installation;
                inner.OnProvisioned((canonical, committed, revision) =>
                    UpdateAnchorProvisioning.Capture(capturedContext, canonical, committed, revision,
                        installed));
                
                // From here the hosted session owns the handoff, genesis and lease, and the catch
                // below no longer closes them.
                return new HostedPairingSession(inner,
                    new IDisposable[] { handoff, genesis, lease })
                { Forget = Forget };
            }
            catch (Exception failure)
            {
                // Cleanup runs from the last piece built back to the lease; CloseForRestart errors
                // are swallowed so the other pieces still close and the original failure is what
                // gets thrown.
                if (handoff != null) CloseOnly.Try(handoff);
                if (coordinator != null)
                {
                    try { coordinator.CloseForRestart(); } catch { }
                }
                CloseOnly.Try(genesis);
                CloseOnly.Try(lease);
                throw Site(site, failure);
            }
        }

        // An opaque name for whichever step failed, without leaking an absolute path.
        private static Exception Site(string site, Exception inner)
        {
            // For a Hello, the server session's UncertainReason unwraps this to report the site
            // plus the token and status of the inner failure.
            return PairingSiteFault.Wrap(site, inner);
        }
    }
}
