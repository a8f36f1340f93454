/*
 * Builds the live update activation and provisions a fresh authority owner from genesis inputs.
 * Activation requires every input, opens a receipt signer and the update providers, ensures the
 * journal, and then hands both to an UpdateActivationRuntime, which owns them from then on. The
 * locals are cleared after that hand-off, so the finally block closes them only when composition
 * failed.
 */
using System;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
    internal static class UpdateActivationComposition {
        internal static UpdateActivationRuntime Activation(UpdateChannelConfig config, ReleaseAuthority release,
                                                          ProvisioningTrust issuer, Image installedCurrent, Image installedGood,
                                                          Uri feedRoot, Func<long> clock, IOperationGuard consent) {
            // All eight inputs are required; a missing one surfaces as an IOException rather than
            // an argument exception.
            if (config == null || release == null || issuer == null || installedCurrent == null || installedGood == null
                || feedRoot == null || clock == null || consent == null) {
                throw new System.IO.IOException("UPDATE_ACTIVATION_CONFIG");
            }
            WindowsLocalReceiptSigner signer = null;
            WindowsUpdateProviders providers = null;
            try {
                signer = new WindowsLocalReceiptSigner(issuer, consent);
                providers = WindowsUpdateProviders.Open(config, release, issuer, signer, installedCurrent, installedGood,
                                                        feedRoot, clock, 5000, consent);
                // The journal is ensured before any runtime exists, so the attempt factory never
                // sees a missing journal.
                providers.EnsureJournal(clock);
                HelperServiceRuntime runtime = HelperServiceRuntime.Activation(new UpdateAttemptFactory(providers, consent, true));
                UpdateActivationRuntime result = new UpdateActivationRuntime(runtime, providers, signer);
                // Clearing the locals transfers ownership to the result, so the finally block has
                // nothing left to close on success.
                providers = null;
                signer = null;
                return result;
            } finally {
                // Both closes run even if the first fails; a failed close throws
                // UPDATE_ACTIVATION_CLOSE, which replaces any exception already propagating.
                bool providerClosed = CloseOnly.Try(providers);
                bool signerClosed = CloseOnly.Try(signer);
                if (!providerClosed || !signerClosed) throw new System.IO.IOException("UPDATE_ACTIVATION_CLOSE");
            }
        }

        internal static HelperAuthorityOwner ProvisionFreshWindows(UpdateChannelConfig config, EnrollmentContext enrollment,
                                                                  string installation, string mapping, long epoch, long now,
                                                                  ILocalLeaseIssuer issuer, Func<long> clock, IOperationGuard admission) {
            // Builds the startup context and genesis anchor, which the owner is then provisioned
            // from.
            UpdateAnchorGenesis.Build(config, enrollment, installation, mapping, epoch, now,
                                     out StartupContext startup, out EvidenceAnchor genesis);
            return HelperAuthorityOwner.ProvisionFreshWindows(startup, genesis, issuer, clock, admission);
        }
    }
}
