using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;

namespace Selnevan.Bridge.ControlLifecycle {
    /// <summary>
    /// What a device key may sign for: the control origin, the E1 enrollment body that names the
    /// key, and the binding scope (generation 0 and no device before binding). Kid is the RFC 7638
    /// thumbprint of the enrolled public key.
    /// </summary>
    internal sealed class KeyGrant {
        internal readonly string Origin, Enrollment, Device;
        internal readonly int Generation;
        private string kid;

        internal KeyGrant(string origin, string enrollment, int generation, string device) {
            if (origin == null || enrollment == null) throw new ArgumentNullException();
            Origin = origin;
            Enrollment = enrollment;
            Generation = generation;
            Device = device;
        }

        /// <summary>Read from the enrollment body when first asked for.</summary>
        internal string Kid {
            get {
                if (kid == null) kid = PublicKeyProfile.Validate((E1Request)TypedCodec.Parse("E1_request", Encoding.UTF8.GetBytes(Enrollment)));
                return kid;
            }
        }

        internal bool Same(KeyGrant other) {
            return other != null && other.Origin == Origin && other.Enrollment == Enrollment
                && other.Generation == Generation && other.Device == Device && other.Kid == Kid;
        }
    }

    /// <summary>
    /// The device key as the control engine sees it. Every use reads the grant afresh, opens the
    /// stored key through IKeyOs and refuses a key whose thumbprint is not the granted kid.
    /// </summary>
    internal sealed class DeviceKey : IOwnedDeviceKey, IPurposeDeviceKey {
        private readonly IKeyOs os;
        private readonly IKeyAuthority authority;
        private int stopped;

        internal DeviceKey(IKeyOs os, IKeyAuthority authority) {
            if (os == null || authority == null) throw new ArgumentNullException();
            this.os = os;
            this.authority = authority;
        }

        /// <summary>After Stop every later read or signature is refused.</summary>
        internal void Stop() { Interlocked.Exchange(ref stopped, 1); }

        private KeyGrant Grant() {
            if (Interlocked.CompareExchange(ref stopped, 0, 0) != 0) throw new OperationCanceledException("KEY_STOPPED");
            KeyGrant grant = authority.Read();
            if (grant == null) throw new InvalidOperationException("KEY_AUTHORITY_LOST");
            return grant;
        }

        // Stop and the grant are checked again around each blocking step, so a revocation during
        // the wait stops the signature.
        private void Current(KeyGrant grant, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            if (!grant.Same(Grant())) throw new InvalidOperationException("KEY_AUTHORITY_LOST");
        }

        private IKeyHandle Open(KeyGrant grant, out string[] parts) {
            os.RequireIdentity(false);
            IKeyHandle handle = os.OpenExisting();
            try {
                handle.Validate();
                parts = KeyPublic.Parse(handle.PublicBlob());
                // The key under the name must be the enrolled one, or another key could sign in its place.
                if (parts[1] != grant.Kid) throw new InvalidOperationException("KEY_SUBSTITUTION");
                return handle;
            } catch {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>The journaled E1 body, once the stored key is found to be the one it enrolls.</summary>
        public string PublicEnrollmentJson {
            get {
                KeyGrant grant = Grant();
                string[] parts;
                using (Open(grant, out parts)) { }
                Current(grant, CancellationToken.None);
                return grant.Enrollment;
            }
        }

        public byte[] Sign(byte[] canonical, CancellationToken cancel) {
            return Sign(Grant(), canonical, cancel);
        }

        /// <summary>
        /// The request must be in the granted scope, and the canonical text must be exactly the one
        /// for this operation, date and nonce under the granted origin and kid.
        /// </summary>
        public byte[] SignRequest(Operation op, string date, string nonce, byte[] canonical, CancellationToken cancel) {
            KeyGrant grant = Grant();
            if (op == null || op.Generation != grant.Generation || op.Device != grant.Device)
                throw new InvalidOperationException("KEY_PURPOSE_SCOPE");
            byte[] expected = PopCodec.Canonical(grant.Origin, op.Method, op.Target, date, nonce, op.Body,
                op.Generation, op.Device, grant.Kid);
            if (!KeyPublic.Equal(expected, canonical)) throw new InvalidOperationException("KEY_PURPOSE_SCOPE");
            return Sign(grant, canonical, cancel);
        }

        private byte[] Sign(KeyGrant grant, byte[] canonical, CancellationToken cancel) {
            if (canonical == null) throw new ArgumentNullException();
            cancel.ThrowIfCancellationRequested();
            string[] parts;
            using (IKeyHandle handle = Open(grant, out parts)) {
                byte[] digest;
                using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(canonical);
                Current(grant, cancel);
                byte[] signature = handle.SignSha256(digest);
                Current(grant, cancel);
                return signature;
            }
        }
    }

    /// <summary>
    /// The key authority of a local initialize: the genesis enrollment under the admitted origin,
    /// unbound until the attached coordinator holds a binding, then scoped to that binding.
    /// </summary>
    internal sealed class GenesisKeyAuthority : IKeyAuthority {
        private readonly KeyGrant unbound;
        private readonly object gate = new object();
        private volatile EnrollmentCoordinator coordinator;
        private string boundJson;
        private KeyGrant bound;
        private int stopped;

        internal GenesisKeyAuthority(string origin, string enrollment) {
            unbound = new KeyGrant(origin, enrollment, 0, null);
        }

        internal EnrollmentCoordinator Coordinator {
            set { coordinator = value; }
        }

        internal void Stop() { Interlocked.Exchange(ref stopped, 1); }

        public KeyGrant Read() {
            if (Interlocked.CompareExchange(ref stopped, 0, 0) != 0) return null;
            EnrollmentCoordinator c = coordinator;
            string binding = c == null ? null : c.BindingJson;
            if (binding == null) return unbound;
            lock (gate) {
                if (binding != boundJson) {
                    E3Response200 e3 = (E3Response200)TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(binding));
                    bound = new KeyGrant(unbound.Origin, unbound.Enrollment, e3.BindingGeneration, e3.DeviceId);
                    boundJson = binding;
                }
                return bound;
            }
        }
    }
}
