using System;
using System.IO;
using Selnevan.Bridge.Activation;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// An installed, unconfigured product root in memory behind IRootStore, for
    /// InstallationBootstrapLease.Open: fixed bootstrap facts, a trust that accepts every file.
    /// Lease() opens a bootstrap lease over it.
    /// </summary>
    internal sealed class MemoryInstallationRoot : IRootStore, IRootLease, IInstallationBootstrapRoot, ITrust
    {
        internal readonly string Transaction = "0123456789abcdef0123456789abcdef";
        internal string State = "DUAL_INSTALLED_UNCONFIGURED";
        /// <summary>
        /// Only named: WriteNew discards its bytes, so nothing is written under this path.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "SelnevanBridge.MemoryRoot");

        /// <summary>
        /// Passes itself as both the root store and the trust.
        /// </summary>
        internal InstallationBootstrapLease Lease() { return InstallationBootstrapLease.Open(this, path, this); }

        /// <summary>
        /// Root and lease are this one object, so a state set through the lease shows in State and
        /// ReadState.
        /// </summary>
        public IRootLease Acquire(string at) { return this; }
        public IRootLease Open(string at) { return this; }
        string IRootLease.Path { get { return path; } }
        string IRootLease.Transaction { get { return Transaction; } }
        public void WriteNew(string name, byte[] bytes) { }
        public void Seal() { }
        public void Validate() { }
        void IRootLease.State(string state) { State = state; }
        public string ReadState() { return State; }
        public void RemovePayloads() { }
        public void Dispose() { }

        public InstallationBootstrap ReadBootstrap()
        {
            return new InstallationBootstrap("root-1", Transaction, "worker-1", "helper-1", new string('a', 64), new string('b', 64), new string('c', 64));
        }
        public string SignatureCustodyProof() { return "custody-1"; }
        public byte[] ReadPackageSet() { return new byte[0]; }
        public void Verify(string file) { }
    }
}
