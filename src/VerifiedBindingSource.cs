/*
 * Wraps local evidence into verified bindings, and holds small service-side value types: a
 * monotonic clock, a status snapshot and a size-checked staging offer. EvidenceBindingSource gets
 * a lease from its evidence source and hands it to VerifiedBinding. The binding claims the lease
 * and builds an AdmittedAuthority from it and the provisioning trust. Later reads and attempt
 * matching go through that authority.
 */
using System;
using Selnevan.Bridge.Updates;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge
{
    // Verifies every acquisition/transition against the exact pinned trust
    // authoritative bytes and fail-closes generation mismatch.
    internal sealed class VerifiedBinding : IDisposable
    {
        private readonly AdmittedAuthority authority;
        /// <summary>
        /// Claims the lease before building the authority. If construction throws, the lease is
        /// disposed here, since no binding exists to own it.
        /// </summary>
        internal VerifiedBinding(EvidenceLease lease, ProvisioningTrust trust)
        {
            if (lease == null) throw new ArgumentNullException("lease");
            lease.Claim();
            try { authority = new AdmittedAuthority(lease, trust); }
            catch { lease.Dispose(); throw; }
        }
        internal Authority Read() { return authority.Read(); }
        internal bool Matches(AdmissionAttempt attempt) { return attempt.Matches(authority); }
        public void Dispose() { authority.Dispose(); }
    }
    internal sealed class EvidenceBindingSource : IBindingSource
    {
        private readonly ILocalEvidenceSource source;
        private readonly ProvisioningTrust trust;
        internal EvidenceBindingSource(ILocalEvidenceSource s, ProvisioningTrust t)
        {
            if (s == null || t == null) throw new ArgumentNullException();
            source = s; trust = t;
        }
        /// <summary>
        /// Returns null, not a binding, when the trust Id is empty or the source yields no lease;
        /// the trust check comes first, so no lease is acquired in that case.
        /// </summary>
        public VerifiedBinding Acquire()
        {
            if (trust.Id == String.Empty) return null;
            EvidenceLease lease = source.Acquire();
            if (lease == null) return null;
            return new VerifiedBinding(lease, trust);
        }
    }
    internal sealed class ServiceClock : IMonotonicClock
    {
        /// <summary>
        /// Started at construction, so Milliseconds counts elapsed time since this clock was
        /// created and never goes backwards.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        public long Milliseconds { get { return watch.ElapsedMilliseconds; } }
    }
    internal sealed class ServiceSnapshot
    {
        internal readonly string Operational, Update, LastDataSync;
        internal readonly long Heartbeats;
        internal ServiceSnapshot(string operational, string update, long heartbeats, string dataSync)
        { Operational = operational; Update = update; Heartbeats = heartbeats; LastDataSync = dataSync; }
        /// <summary>
        /// Heartbeats is left out of the serialized diagnostics; only the three status strings are
        /// written.
        /// </summary>
        internal byte[] DiagnosticBytes()
        {
            return StrictJson.Serialize(new System.Collections.Generic.Dictionary<string, object>
            {
                { "operational", Operational }, { "update", Update },
                { "last_data_sync", LastDataSync }
            }, false);
        }
    }
    internal sealed class StagingOffer : IDisposable
    {
        internal readonly AdmissionFactory Factory;
        internal readonly byte[] Wire;
        internal readonly byte[] Signature;
        internal readonly System.IO.Stream Package;
        /// <summary>
        /// Wire is capped at 16384 bytes and the signature must be exactly 256 bytes. Both arrays
        /// are cloned so later caller changes cannot alter the offer. The package stream is kept as
        /// given and closed when the offer is disposed.
        /// </summary>
        internal StagingOffer(AdmissionFactory factory, byte[] wire, byte[] signature, System.IO.Stream package)
        {
            if (factory == null || wire == null || wire.Length > 16384 || signature == null || signature.Length != 256
                || package == null) throw new ArgumentException("bounded local offer");
            Factory = factory; Wire = (byte[])wire.Clone(); Signature = (byte[])signature.Clone(); Package = package;
        }
        public void Dispose() { Package.Dispose(); }
    }
}
