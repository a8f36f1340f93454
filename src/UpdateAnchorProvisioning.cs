/*
 * Two-phase anchor provisioning. While the update policy is on, Capture stores the latest verified
 * binding details under a lock. AfterPairing, called once a pairing bind commits, takes and clears
 * that capture. It then checks the consent and the genesis inputs, ensures the issuer key exists,
 * provisions a fresh authority owner and disposes it. Failures in either phase are swallowed or
 * logged, never thrown, so pairing itself is never interrupted. NoIssuer and Gate keep
 * provisioning from issuing leases and from running once the policy is turned off.
 */
using System;
using System.Threading;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
    // Captures verified bindable control state, then provisions the local
    // genesis only after a pairing bind commits.
    internal static class UpdateAnchorProvisioning {
        /// <summary>
        /// Guards every read and write of pending.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Holds at most one capture; each Capture replaces it wholesale.
        /// </summary>
        private static Pending pending;

        private sealed class Pending {
            internal EnrollmentContext Context;
            internal string Binding;
            internal Selnevan.Bridge.ControlClient.E3Response200 Bound;
            internal int Consent;
            internal string Installation;
        }

        // Provisioning-time issuer key check: opens and validates the existing
        // key, provisioning it once when the key set is missing.
        private static void RequireIssuerKey() {
            WindowsIssuerCng cng = new WindowsIssuerCng();
            try {
                using (IKeyHandle held = cng.OpenExisting()) { held.Validate(); return; }
            } catch (InvalidOperationException open) {
                // Only this one error suffix falls through to provisioning; any other message, or
                // any other exception type, propagates.
                if (!open.Message.EndsWith("80090016", StringComparison.Ordinal)) throw;
            }
            new KeyProvisioner(new WindowsIssuerCng(), new IssuerIntent()).Provision();
            // Reopens and validates the new key; a failure here reaches AfterPairing's catch.
            using (IKeyHandle created = new WindowsIssuerCng().OpenExisting()) created.Validate();
        }

        internal static void Capture(EnrollmentContext context, string canonicalBinding,
                                     Selnevan.Bridge.ControlClient.E3Response200 bound, int consent, string installation) {
            if (!UpdatePolicy.Enabled) return;
            try {
                // Null inputs are ignored silently, which keeps any earlier capture; the empty
                // catch keeps capture from disturbing the pairing flow.
                if (context == null || canonicalBinding == null || bound == null || installation == null) return;
                Pending next = new Pending();
                next.Context = context;
                next.Binding = canonicalBinding;
                next.Bound = bound;
                next.Consent = consent;
                next.Installation = installation;
                lock (gate) pending = next;
            } catch {
            }
        }

        // Runs once the pairing bind has committed; failures are reported,
        // never thrown.
        internal static void AfterPairing(Func<long> clock) {
            if (!UpdatePolicy.Enabled) return;
            Pending captured;
            // Take-and-clear under the lock lets each capture provision at most once, even when
            // calls race.
            lock (gate) {
                captured = pending;
                pending = null;
            }
            if (captured == null) return;
            try {
                // Consent must be exactly 1.
                if (captured.Consent != 1) throw new System.IO.IOException("UPDATE_CONSENT_SCOPE");
                string tag = captured.Bound.Tenant == null ? null : captured.Bound.Tenant.TerminalId;
                int generation = captured.Bound.BindingGeneration;
                // For example, a missing tenant or a generation of 0 is rejected as
                // UPDATE_GENESIS_INPUT.
                if (string.IsNullOrEmpty(tag) || generation < 1) {
                    throw new System.IO.IOException("UPDATE_GENESIS_INPUT");
                }
                // Keeps every context field except the binding, which becomes the captured
                // canonical binding.
                EnrollmentContext context = new EnrollmentContext(captured.Context.OperationId, captured.Context.Origin,
                                                                 captured.Context.Enrollment, captured.Binding,
                                                                 captured.Context.ConfigurationFingerprint);
                RequireIssuerKey();
                HelperAuthorityOwner owner = UpdateActivationComposition.ProvisionFreshWindows(
                    UpdatePins.Config(), context, captured.Installation, tag, generation, clock(), new NoIssuer(), clock, new Gate());
                // The owner is only needed for provisioning and is not kept.
                owner.Dispose();
                HelperDiagnostic.Update("UPDATE_ANCHOR_PROVISIONED", true, "rev1");
            } catch (Exception provisioning) {
                // Because the capture was already cleared, a failed provisioning is not retried by
                // a later call.
                HelperDiagnostic.Update("UPDATE_ANCHOR_GENESIS_FAILED", provisioning);
            }
        }

        private sealed class NoIssuer : ILocalLeaseIssuer {
            /// <summary>
            /// Any lease request during genesis fails, so provisioning never issues a lease.
            /// </summary>
            public EvidenceLease Issue(LocalAnchorJournal journal, IOperationGuard guard) {
                throw new System.IO.IOException("UPDATE_GENESIS_NO_ISSUANCE");
            }
        }

        private sealed class Gate : IOperationGuard {
            public bool Check() {
                // Re-read on every check, so turning the policy off stops the guarded work.
                return UpdatePolicy.Enabled;
            }
        }

        // One-shot consent for genesis issuer-key provisioning.
        private sealed class IssuerIntent : IProvisionIntent {
            private int claimed;
            /// <summary>
            /// The first Claim consumes the flag even while the policy is off; for example, a first
            /// call with the policy disabled sets claimed to 1 and returns false, and every later
            /// call then returns false.
            /// </summary>
            public bool Claim() { return Interlocked.CompareExchange(ref claimed, 1, 0) == 0 && UpdatePolicy.Enabled; }
            public bool Current() { return UpdatePolicy.Enabled; }
            /// <summary>
            /// The public key and thumbprint are not recorded.
            /// </summary>
            public void Commit(string publicJwk, string thumbprint) {}
        }
    }
}
