using System;
using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// The worker service as the SCM sees it: an own-process LocalService service with the worker
    /// SID, an image pointer and a state (1 stopped, 4 running). The health and drain channels
    /// answer through the real protocol codecs and publishers, for the image in the slot that is
    /// running; Reports decides what a running image reports.
    /// </summary>
    internal sealed class MemoryScm : IScm
    {
        /// <summary>
        /// The service's fixed ownership value; Inspect reports it, so tests can compare against
        /// the same constant.
        /// </summary>
        internal const string Ownership = "0123456789abcdef0123456789abcdef";
        internal Slot Pointer = Slot.Installed;
        internal uint State = 4;
        internal Func<Image, Health> Reports = image => Health.Healthy;
        /// <summary>
        /// Indexed by the slot's integer value; a slot that Runs never named reads as null, even
        /// while running.
        /// </summary>
        private Image[] images = new Image[4];

        /// <summary>Names the image each slot runs, so the worker can answer for it.</summary>
        internal void Runs(Image image) { images[(int)image.Slot] = image; }

        public ServiceFacts Inspect()
        {
            return new ServiceFacts { Slot = Pointer, Type = 16, State = State, Account = "NT AUTHORITY\\LocalService",
                Ownership = Ownership, Sid = StageIdentity.WorkerSid, Policy = true };
        }
        /// <summary>
        /// Stop accepts only a running service (4) and Switch and Start only a stopped one (1).
        /// Each also checks the caller's expected pointer, so the order is Stop, Switch, Start, and
        /// a call against a stale slot throws SCM_STATE.
        /// </summary>
        public void Stop(Slot expected, IOperationGuard guard) { Require(expected, 4); State = 1; }
        public void Switch(Slot expected, Slot target, IOperationGuard guard) { Require(expected, 1); Pointer = target; }
        public void Start(Slot expected, IOperationGuard guard) { Require(expected, 1); State = 4; }
        public void Pause() { }
        public void Dispose() { }
        private void Require(Slot slot, uint state) { if (Pointer != slot || State != state) throw new IOException("SCM_STATE"); }

        /// <summary>The image the running worker reports, or null when stopped.</summary>
        private Image Running { get { return State == 4 ? images[(int)Pointer] : null; } }

        internal IHealthChannel HealthChannel() { return new Channel(this); }
        internal IDrainChannel DrainChannel() { return new Channel(this); }

        private sealed class Channel : IHealthChannel, IDrainChannel, IWorkerHealthSource, IWorkerDrainSource
        {
            private readonly MemoryScm scm;
            private WorkerHealthObservation issued;
            internal Channel(MemoryScm scm) { this.scm = scm; }
            public Image Image { get { return scm.Running; } }
            public DrainState Attempt() { return DrainState.Drained; }
            public WorkerHealthObservation Read()
            {
                Image running = scm.Running;
                if (running == null) throw new IOException("WORKER_NOT_RUNNING");
                // Each Read replaces the issued observation, so Current accepts only the latest
                // one and an earlier observation turns stale.
                return issued = new WorkerHealthObservation(running, scm.Reports(running));
            }
            public bool Current(WorkerHealthObservation observation) { return ReferenceEquals(issued, observation); }
            /// <summary>
            /// The guard is admitted before a connection exists, so a refused guard opens nothing.
            /// </summary>
            IHealthConnection IHealthChannel.Open(Image expected, IOperationGuard guard) { UpdateStorage.Admit(guard); return new Connection(this, expected); }
            IDrainConnection IDrainChannel.Open(Image expected, IOperationGuard guard) { UpdateStorage.Admit(guard); return new Connection(this, expected); }

            private sealed class Connection : IHealthConnection, IDrainConnection
            {
                private readonly Channel owner;
                private readonly Image image;
                internal Connection(Channel owner, Image image) { this.owner = owner; this.image = image; }
                /// <summary>
                /// A connection stays bound to the image it was opened for; it is current only
                /// while that image matches the expected one and the guard still passes.
                /// </summary>
                public bool Current(Image expected, IOperationGuard guard) { return image.Same(expected) && guard.Check(); }
                HealthReply IHealthConnection.Exchange(byte[] challenge, int deadlineMilliseconds, IOperationGuard guard)
                {
                    byte[] request = HealthProtocol.EncodeRequest(new HealthRequest(image, challenge));
                    // The request goes through the real codec and publisher, so the reply carries
                    // whatever Reports gives for the running image.
                    return HealthProtocol.DecodeReply(new WorkerHealthPublisher(owner).Reply(request, guard));
                }
                DrainReply IDrainConnection.Exchange(byte[] challenge, int deadlineMilliseconds, IOperationGuard guard)
                {
                    byte[] request = DrainProtocol.EncodeRequest(new DrainRequest(image, challenge));
                    return DrainProtocol.DecodeReply(new WorkerDrainPublisher(owner).Reply(request, guard));
                }
                public void Dispose() { }
            }
        }
    }
}
