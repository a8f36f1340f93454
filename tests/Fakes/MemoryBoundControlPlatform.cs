using System;
using System.Security.Cryptography;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// The worker's bound control platform over in-memory seams, in place of
    /// WindowsBoundControlPlatform: Open reopens the enrollment store the helper's pairing bound and
    /// hands it to BoundEnrollment.Open with the device key and the fake control server. The
    /// binding marker is present, and the clock is the server's.
    /// </summary>
    internal sealed class MemoryBoundControlPlatform : IBoundControlPlatform
    {
        private readonly MemoryEnrollmentStore bound;
        private readonly RSA key;
        private readonly ControlServer server;
        /// <summary>The store instance the last Open handed over.</summary>
        internal MemoryEnrollmentStore Opened;

        internal MemoryBoundControlPlatform(MemoryEnrollmentStore bound, RSA key, ControlServer server)
        {
            if (bound == null || key == null || server == null) throw new ArgumentNullException();
            this.bound = bound;
            this.key = key;
            this.server = server;
        }

        public BindingPresence InitialBinding(out string detail) { detail = string.Empty; return BindingPresence.Present; }

        public long UtcSeconds { get { return server.Now; } }

        public IBoundEnrollment Open(out string code)
        {
            Opened = new MemoryEnrollmentStore(bound);
            return BoundEnrollment.Open(Opened, new MemoryKeyOs(key), new HttpsBoundary(server), new Freshness(), out code);
        }
    }
}
