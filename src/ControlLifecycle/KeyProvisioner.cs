using System;
using System.Threading;

namespace Selnevan.Bridge.ControlLifecycle {
    /// <summary>
    /// Creates the key once under a claimed intent and commits its public JWK and thumbprint to
    /// that intent. The key store is reached only through IKeyOs.
    /// </summary>
    internal sealed class KeyProvisioner {
        private readonly IKeyOs os;
        private readonly IProvisionIntent intent;

        internal KeyProvisioner(IKeyOs os, IProvisionIntent intent) {
            if (os == null || intent == null) throw new ArgumentNullException();
            this.os = os;
            this.intent = intent;
        }

        /// <summary>
        /// The intent is claimed before anything is created, and the guard rechecks it between
        /// the key-store steps, so a withdrawn intent stops before the next change.
        /// </summary>
        internal void Provision() {
            if (!intent.Claim()) throw new InvalidOperationException("PROVISION_CLAIM_REFUSED");
            ProvisioningGuard guard = new ProvisioningGuard(intent);
            guard.Check();
            using (IKeyHandle key = os.CreateNew(guard)) {
                guard.Check();
                key.Validate();
                string[] parts = KeyPublic.Parse(key.PublicBlob());
                guard.Check();
                intent.Commit(parts[0], parts[1]);
            }
        }

        /// <summary>The scope a key may be created under: live only while the intent is current.</summary>
        internal sealed class ProvisioningGuard {
            private readonly IProvisionIntent intent;
            internal ProvisioningGuard(IProvisionIntent intent) { this.intent = intent; }
            internal void Check() {
                if (intent == null || !intent.Current()) throw new OperationCanceledException("PROVISION_CANCELLED");
            }
        }
    }
}
