using System.Collections.Generic;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// One Windows service in memory behind IServiceOps: created with the install's transaction,
    /// opened only with the same transaction, and a helper-style one-shot run that answers
    /// OneShotExit. Calls lists what the installer did, in order.
    /// </summary>
    internal sealed class MemoryService : IServiceOps
    {
        internal readonly List<string> Calls = new List<string>();
        internal bool Installed, Started;
        internal string Transaction;
        internal int OneShotExit = HelperForget.Forgotten;

        public bool Exists() { return Installed; }
        public IServiceLease Create(string executable, string transaction)
        {
            if (Installed) throw new ServiceNotAcquiredException();
            Installed = true; Transaction = transaction; Calls.Add("create");
            return new Lease(this);
        }
        public IServiceLease OpenOwned(string executable, string transaction)
        {
            return Installed && transaction == Transaction ? new Lease(this) : null;
        }

        private sealed class Lease : IServiceLease, IServiceOneShot
        {
            private readonly MemoryService service;
            internal Lease(MemoryService service) { this.service = service; }
            public void Configure() { service.Calls.Add("configure"); }
            public void Start() { service.Calls.Add("start"); service.Started = true; }
            public bool Running() { return service.Installed && service.Started; }
            public void StopDelete() { service.Calls.Add("delete"); service.Started = false; service.Installed = false; }
            public void StopOnly() { service.Calls.Add("stop"); service.Started = false; }
            public int RunOnce(string argument) { service.Calls.Add("once:" + argument); return service.OneShotExit; }
            public void Dispose() { }
        }
    }
}
