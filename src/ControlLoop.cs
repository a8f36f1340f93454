using System;
using System.Threading;

namespace Selnevan.Bridge
{
    /// <summary>
    /// One bound loop of the worker: it takes the one binding snapshot its source hands out, sends
    /// heartbeats on the heartbeat's cadence and, once a heartbeat went through, runs one source-data
    /// session on its own interval. Any fault ends the loop for good; the owning lifecycle then holds
    /// or renews with a new loop.
    /// </summary>
    internal sealed class ControlLoop : IDisposable
    {
        private const int RetryMs = 10000;
        private const int DataIntervalMs = 5000;
        private const int DataRetryMs = 60000;
        private readonly IBindingSource source;
        private readonly IHeartbeat heartbeat;
        private readonly IMonotonicClock clock;
        private readonly IDataSessionFactory dataFactory;
        private readonly LoopPermit permit;
        private VerifiedBinding binding;
        private DataSession session;
        private long next, nextData, heartbeats;
        private int stopped;
        private bool dead, closed, cleanupFailed;
        private string operational = "BOUND_WAITING_HEARTBEAT";
        private string lastData = "UNKNOWN";
        private readonly object gate = new object();

        internal ControlLoop(IBindingSource s, IHeartbeat h, IMonotonicClock c, int startup, IDataSessionFactory dataFactory)
        {
            // As for the lifecycle, the startup delay is 0 to 120000 ms and dataFactory may be null.
            if (s == null || h == null || c == null || startup < 0 || startup > 120000) { throw new ArgumentException(); }
            source = s; heartbeat = h; clock = c; this.dataFactory = dataFactory; permit = new LoopPermit(this);
            next = c.Milliseconds + startup;
        }

        private bool Live()
        {
            return !dead && !closed && Interlocked.CompareExchange(ref stopped, 0, 0) == 0;
        }

        /// <summary>
        /// The heartbeat authority, when the heartbeat has one, must still accept the local binding.
        /// </summary>
        private bool Current(Selnevan.Bridge.Updates.Authority local)
        {
            IHeartbeatAuthority authority = heartbeat as IHeartbeatAuthority;
            return local != null && (authority == null || authority.Current(local));
        }

        /// <summary>True while the loop is alive but has not had its first heartbeat accepted.</summary>
        internal bool WaitingForBinding { get { return Live() && Interlocked.Read(ref heartbeats) == 0; } }

        /// <summary>The due time of the next heartbeat, on the loop's clock.</summary>
        internal long NextDue { get { return Interlocked.Read(ref next); } }

        /// <summary>
        /// Valid once a heartbeat went through and while the loop is alive and its binding still
        /// reads and is current for the heartbeat.
        /// </summary>
        internal bool Valid()
        {
            try
            {
                VerifiedBinding b = binding;
                return Live() && Interlocked.Read(ref heartbeats) > 0 && b != null && Current(b.Read()) && Live();
            }
            catch { return false; }
        }

        /// <summary>Ready when valid and the heartbeat itself is not terminal.</summary>
        internal bool ObserveReady()
        {
            IHeartbeatLifetime lifetime = heartbeat as IHeartbeatLifetime;
            return Valid() && (lifetime == null || !lifetime.Terminal) && Valid();
        }

        /// <summary>The first heartbeat waits at least until the given time; later ones keep their cadence.</summary>
        internal void DeferFirstHeartbeat(long due)
        {
            lock (gate) { if (Interlocked.Read(ref heartbeats) == 0 && due > next) { Interlocked.Exchange(ref next, due); } }
        }

        internal ServiceSnapshot Snapshot
        {
            get
            {
                DataSession s = session;
                string data = s == null || s.LastSync == "UNKNOWN" ? lastData : s.LastSync;
                return new ServiceSnapshot(operational, cleanupFailed ? "HOLD_CLEANUP_FAULT" : "UNCONFIGURED", Interlocked.Read(ref heartbeats), data);
            }
        }

        /// <summary>
        /// The worker loop composes no update stager, so an offer is never taken over; the caller
        /// keeps it.
        /// </summary>
        internal bool Queue(StagingOffer value)
        {
            return false;
        }

        private void Fail(string reason)
        {
            if (!dead) { operational = Interlocked.CompareExchange(ref stopped, 0, 0) != 0 ? "STOPPED" : reason; }
            dead = true;
        }

        private int Cadence()
        {
            IHeartbeatCadence cadence = heartbeat as IHeartbeatCadence;
            int ms = cadence == null ? 60000 : cadence.NextDelayMilliseconds;
            // A cadence outside 10 s to 1 h is taken as the nearest bound.
            return Math.Min(3600000, Math.Max(RetryMs, ms));
        }

        internal void Tick()
        {
            if (!Monitor.TryEnter(gate)) { return; }
            try
            {
                if (!Live()) { return; }
                long n = clock.Milliseconds;
                if (binding == null)
                {
                    binding = source.Acquire();
                    if (binding == null) { Fail("HOLD_BINDING_UNAVAILABLE"); return; }
                }
                Selnevan.Bridge.Updates.Authority local = binding.Read();
                if (!Current(local)) { Fail("REVOKED_OR_STALE"); return; }
                if (n >= next)
                {
                    if (heartbeat.Send(local, permit))
                    {
                        Interlocked.Increment(ref heartbeats); operational = "BOUND_OK";
                        Interlocked.Exchange(ref next, n + Cadence());
                    }
                    else
                    {
                        IHeartbeatLifetime lifetime = heartbeat as IHeartbeatLifetime;
                        if (lifetime != null && lifetime.Terminal) { Fail(lifetime.State == null ? "HOLD_HEARTBEAT" : lifetime.State); return; }
                        operational = Interlocked.Read(ref heartbeats) == 0 ? "BOUND_WAITING_HEARTBEAT" : "BOUND_HEARTBEAT_RETRY";
                        Interlocked.Exchange(ref next, n + RetryMs);
                    }
                }
                if (dataFactory != null && n >= nextData && Valid()) { Data(local, n); }
            }
            catch { Fail("HOLD_PROVIDER_FAULT"); }
            finally { Monitor.Exit(gate); }
        }

        /// <summary>
        /// A data fault never ends the loop: a session that cannot be opened is retried after a
        /// minute, and the pump keeps its own retry and hold states.
        /// </summary>
        private void Data(Selnevan.Bridge.Updates.Authority local, long n)
        {
            if (session == null)
            {
                try { session = dataFactory.Open(local, permit); }
                catch { session = null; }
                if (session == null) { lastData = "HOLD_DATA_SESSION"; nextData = n + DataRetryMs; return; }
            }
            session.Run();
            nextData = n + DataIntervalMs;
        }

        internal void RequestStop()
        {
            Interlocked.Exchange(ref stopped, 1);
            IHeartbeatLifetime lifetime = heartbeat as IHeartbeatLifetime;
            if (lifetime != null) { try { lifetime.RequestStop(); } catch { cleanupFailed = true; } }
        }

        internal bool TryCompleteDrain()
        {
            RequestStop();
            if (!Monitor.TryEnter(gate)) { return false; }
            try { Dispose(); return !cleanupFailed; }
            finally { Monitor.Exit(gate); }
        }

        /// <summary>
        /// Closes the data session and then the acquired binding. A failed close is reported through the
        /// snapshot's update state and never thrown.
        /// </summary>
        public void Dispose()
        {
            RequestStop();
            lock (gate)
            {
                if (closed) { return; }
                closed = true;
                if (Interlocked.CompareExchange(ref stopped, 0, 0) != 0 && !dead) { operational = "STOPPED"; }
                DataSession s = session; session = null;
                if (s != null) { if (s.LastSync != "UNKNOWN") { lastData = s.LastSync; } try { s.Dispose(); } catch { cleanupFailed = true; } }
                VerifiedBinding b = binding; binding = null;
                // A binding never acquired stays with the source, which its owner closes.
                if (b != null) { try { b.Dispose(); } catch { cleanupFailed = true; } }
            }
        }

        /// <summary>Valid while the loop is alive and holds its binding.</summary>
        private sealed class LoopPermit : IControlPermit
        {
            private readonly ControlLoop owner;
            internal LoopPermit(ControlLoop owner) { this.owner = owner; }
            public bool Valid() { return owner.Live() && owner.binding != null && owner.Live(); }
        }
    }
}
