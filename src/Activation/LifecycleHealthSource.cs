using System;
using System.Diagnostics;
using System.IO;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Activation
{
    /// <summary>
    /// Reports readiness only while this process still holds the health pin for the admitted image.
    /// Each observation stays valid only until the next Read.
    /// </summary>
    internal sealed class LifecycleHealthSource : IWorkerHealthSource, IDisposable
    {
        private readonly BindingLifecycle lifecycle;
        private readonly Image image;
        private readonly uint pid;
        private readonly IOperationGuard guard;
        private IHealthPeerPin pin;
        private WorkerHealthObservation issued;

        internal LifecycleHealthSource(BindingLifecycle lifecycle, Image image, uint pid, IOperationGuard guard, IHealthPeerPin pin)
        {
            if (lifecycle == null || image == null || pid == 0 || guard == null || pin == null)
            {
                throw new ArgumentNullException();
            }
            this.lifecycle = lifecycle;
            this.image = image;
            this.pid = pid;
            this.guard = guard;
            this.pin = pin;
        }

        internal static LifecycleHealthSource Open(BindingLifecycle lifecycle, Image admittedImage)
        {
            if (lifecycle == null || admittedImage == null)
            {
                throw new ArgumentNullException();
            }
            // The process id is treated as unsigned, and the constructor rejects 0.
            uint pid = unchecked((uint)Process.GetCurrentProcess().Id);
            IOperationGuard guard = new Lifetime(lifecycle);
            IHealthPeerPin pin = new WindowsWorkerHealthAuthority().Acquire(pid, admittedImage, guard);
            return new LifecycleHealthSource(lifecycle, admittedImage, pid, guard, pin);
        }

        /// <summary>
        /// The guard is checked on both sides of the pin query so a lifecycle change during the
        /// query is caught.
        /// </summary>
        private bool Custody()
        {
            return pin != null && guard.Check() && pin.Current(pid, image, guard) && guard.Check();
        }

        public WorkerHealthObservation Read()
        {
            lock (this)
            {
                // The previous observation is cleared first, so a failed Read leaves nothing that
                // Current would accept.
                issued = null;
                if (!Custody())
                {
                    throw new IOException("WORKER_HEALTH_CUSTODY");
                }
                Health value = lifecycle.ObserveReady() ? Health.Healthy : Health.Failed;
                // Custody is checked again after the readiness probe so a value read across a
                // custody change is not issued.
                if (!Custody())
                {
                    throw new IOException("WORKER_HEALTH_CHANGED");
                }
                issued = new WorkerHealthObservation(image, value);
                return issued;
            }
        }

        public bool Current(WorkerHealthObservation observation)
        {
            lock (this)
            {
                try
                {
                    // Only the most recently issued observation is accepted, and its readiness is
                    // measured again and must still match.
                    if (observation == null || !object.ReferenceEquals(issued, observation) || !Custody())
                    {
                        return false;
                    }
                    Health value = lifecycle.ObserveReady() ? Health.Healthy : Health.Failed;
                    return value == observation.Result && Custody();
                }
                catch
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                issued = null;
                IHealthPeerPin item = pin;
                pin = null;
                if (item != null)
                {
                    item.Dispose();
                }
            }
        }

        private sealed class Lifetime : IOperationGuard
        {
            private readonly BindingLifecycle lifecycle;
            internal Lifetime(BindingLifecycle value) { lifecycle = value; }
            public bool Check() { return lifecycle.Valid(); }
        }
    }
}
