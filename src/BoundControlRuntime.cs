/*
 * Declares the worker-loop, clock and heartbeat contracts for the bound control runtime, plus the
 * automatic-update states and the anchor-publication steps. IWorkerLoop is what
 * WorkerServiceRuntime drives: Run on its worker thread, RequestStop on any stop, and
 * TryCompleteDrain only after every thread has joined.
 */
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal enum BindingPresence
    { Absent=0, Present=1, Unknown=2 }

    internal interface IWorkerLoop
    {
        void Run();
        void RequestStop();
        bool TryCompleteDrain();
    }
    internal interface IMonotonicClock
    {
        long Milliseconds { get; }
    }
    internal interface IHeartbeat
    {
        bool Send(Authority state,IControlPermit permit);
    }
    internal interface IHeartbeatAuthority
    {
        bool Current(Authority local);
    }
    internal interface IHeartbeatCadence
    {
        int NextDelayMilliseconds { get; }
    }
    internal interface IHeartbeatLifetime
    {
        void RequestStop();
        bool Terminal { get; }
        string State { get; }
    }
    internal interface IHeartbeatReportSource
    {
        D1RequestReported Read();
    }
}

namespace Selnevan.Bridge.Activation
{
    /// <summary>
    /// The explicit values fix each member's number, so reordering the list does not change it.
    /// </summary>
    internal enum AutomaticUpdateState
    {
        Unconfigured=0, Idle=1, Fetching=2, WaitingForSafeWindow=3, Complete=4,
        RolledBack=5, RetryLater=6, Hold=7, Closed=8
    }

    internal interface IAutomaticUpdateFactory
    {
        AutomaticUpdate Open();
    }
    internal interface IAnchorPublication
    {
        EvidenceAnchor Ready();
        bool Pending(EvidenceAnchor next);
        /// <summary>
        /// Begin takes both the outgoing and the incoming anchor, while Complete takes only the
        /// incoming one.
        /// </summary>
        void Begin(EvidenceAnchor previous,EvidenceAnchor next,IOperationGuard guard);
        void Complete(EvidenceAnchor next,IOperationGuard guard);
    }
}
